using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Lormenex.Services;
using Lormenex.ViewModels;
using Xunit;

namespace Lormenex.Tests;

/// <summary>The jobs that go through the bridge, with the Studio stand-in as the plugin.</summary>
public class StudioTests
{
    /// <summary>
    /// The bridge relays each call to the plugin that polls for it, then returns the plugin's
    /// result, or raises its error as a BridgeException.
    /// </summary>
    [Fact]
    public async Task Bridge_carries_commands_to_the_polling_plugin_and_results_or_errors_back()
    {
        using var bridge = new Bridge();
        Assert.True(bridge.Start());
        var (stop, run) = Setup.StartStudio();
        // Wait for the plugin's first contact before calling, so that CallAsync has a plugin to
        // reach.
        await Setup.Until(() => bridge.IsConnected);

        var roots = await bridge.CallAsync("roots", new JsonObject());
        Assert.Equal("Workspace ServerScriptService ReplicatedStorage StarterGui",
            string.Join(" ", roots!["nodes"]!.AsArray().Select(n => n!["name"])));
        var e = await Assert.ThrowsAsync<BridgeException>(() => bridge.CallAsync("children", new JsonObject { ["path"] = "Workspace/Nope" }));
        Assert.Equal("Objet introuvable : Workspace/Nope", e.Message);

        // Stopping the plugin must leave the bridge disconnected.
        stop.Cancel();
        await run;
        Assert.False(bridge.IsConnected);
    }

    /// <summary>
    /// Only the session returned by /hello may poll, post results or say bye.
    /// </summary>
    [Fact]
    public async Task Bridge_refuses_other_sessions_and_a_bye_from_the_current_one_fails_what_waits()
    {
        using var bridge = new Bridge();
        bridge.Start();
        var url = "http://127.0.0.1:" + bridge.Port;
        var hello = await Setup.Http.PostAsJsonAsync(url + "/hello", new { place = "P" });
        var session = (await hello.Content.ReadFromJsonAsync<JsonNode>())!["session"]!.GetValue<string>();

        // A poll or result from any other session gets 410 Gone.
        Assert.Equal(HttpStatusCode.Gone, (await Setup.Http.GetAsync(url + "/poll?session=autre")).StatusCode);
        Assert.Equal(HttpStatusCode.Gone, (await Setup.Http.PostAsJsonAsync(url + "/result?session=autre", new { id = "x", ok = true })).StatusCode);
        // Started before the bye and not awaited, so the call is still pending when the session
        // ends.
        var waiting = bridge.CallAsync("roots", new JsonObject());
        // A bye from a foreign session must leave the connection as it is.
        await Setup.Http.PostAsync(url + "/bye?session=autre", null);
        Assert.True(bridge.IsConnected);

        // The real session's bye fails the pending call rather than leaving it waiting.
        await Setup.Http.PostAsync(url + "/bye?session=" + session, null);
        await Assert.ThrowsAsync<BridgeException>(() => waiting);
        Assert.False(bridge.IsConnected);
    }

    [AvaloniaFact]
    public async Task Window_model_loads_the_explorer_edits_scripts_runs_chat_tools_and_follows_Studio()
    {
        // A fresh data directory keeps a stored session from an earlier run out of this test.
        Setup.FreshDataDir();
        await Setup.PairAsync();
        var vm = new MainViewModel();
        var (stop, run) = Setup.StartStudio();
        try
        {
            await Setup.Until(() => vm.Roots.Count == 4);
            Assert.Equal("Studio connecté · Obby Lormenex", vm.BridgeText);

            var service = vm.Roots.Single(r => r.Name == "ServerScriptService");
            // An unexpanded node holds a single placeholder child until expanding it loads the
            // real ones.
            Assert.True(Assert.Single(service.Children).IsPlaceholder);
            service.IsExpanded = true;
            await Setup.Until(() => service.Loaded);
            await vm.OpenNodeAsync(service.Children.Single(c => c.Name == "GameLoop"));

            var doc = vm.SelectedDoc!;
            doc.Document.Text = "print('v1')";
            Assert.True(doc.IsDirty);
            await vm.SaveCommand.ExecuteAsync(null);
            Assert.False(doc.IsDirty);

            async Task<string> Send(string text)
            {
                vm.Input = text;
                await vm.SendCommand.ExecuteAsync(null);
                // Flush work the send posted to the UI thread before reading the last assistant
                // item.
                Dispatcher.UIThread.RunJobs();
                return vm.Items.OfType<AssistantItem>().Last().Text;
            }
            Assert.Contains("print('v1')", await Send("/read_script {\"path\":\"ServerScriptService/GameLoop\"}"));
            Assert.Contains("Créé : ServerScriptService/Shop", await Send("/create_instance {\"parent_path\":\"ServerScriptService\",\"class_name\":\"Folder\",\"name\":\"Shop\"}"));
            Assert.Equal("done", vm.Items.OfType<ActivityItem>().Last().Status);
            // A created instance must also show up in the explorer tree.
            await Setup.Until(() => service.Children.Any(c => c.Name == "Shop"));

            await Send("/write_script {\"path\":\"ServerScriptService/GameLoop\",\"source\":\"print('v2')\"}");
            // A script written by a tool must reach the open editor document.
            await Setup.Until(() => doc.Document.Text == "print('v2')");
            await Send("/get_properties {\"path\":\"Workspace/Nope\",\"names\":[\"Name\"]}");
            Assert.Equal("error", vm.Items.OfType<ActivityItem>().Last().Status);

            // Not awaited here: the turn waits for the approval given below, so awaiting first
            // would never finish.
            var sending = Send("/insert_asset {\"asset_id\":2034567,\"name\":\"Wooden Crate\",\"parent_path\":\"Workspace\",\"reason\":\"décor\"}");
            await Setup.Until(() => vm.Items.OfType<ApprovalItem>().Any());
            vm.AllowCommand.Execute(vm.Items.OfType<ApprovalItem>().Single());
            Assert.Contains("Asset inséré : Workspace/Wooden Crate", await sending);

            // Closing the selected document must select the one still open.
            await vm.OpenScriptAsync("ServerScriptService/Modules/DataService");
            vm.SelectedDoc = doc;
            vm.CloseDocCommand.Execute(doc);
            Assert.Equal("DataService", vm.SelectedDoc?.Name);

            stop.Cancel();
            await run;
            // When the plugin goes away, the status text changes and the explorer is emptied.
            await Setup.Until(() => vm.BridgeText == "Studio déconnecté");
            Assert.Empty(vm.Roots);
        }
        finally
        {
            // Cancelling again is harmless, and it stops the plugin if an assertion failed
            // earlier.
            stop.Cancel();
            vm.Shutdown();
        }
    }

    [Fact]
    public async Task Agent_asks_before_insert_asset_cuts_long_outputs_and_nudges_once_after_an_empty_reply()
    {
        using var bridge = new Bridge();
        bridge.Start();
        var (stop, run) = Setup.StartStudio();
        await Setup.Until(() => bridge.IsConnected);

        var asked = 0;
        var refused = await ServiceTests.TurnAsync("/insert_asset {\"asset_id\":2034567,\"name\":\"Wooden Crate\",\"parent_path\":\"Workspace\",\"reason\":\"décor\"}",
            bridge, _ => { asked++; return Task.FromResult(false); });
        // The approval callback runs exactly once, and a refusal fails the tool call.
        Assert.Equal(1, asked);
        Assert.False(Assert.Single(refused.Done).Ok);
        // Nothing was inserted, because the place has no match for the crate.
        Assert.Empty((await bridge.CallAsync("find", new JsonObject { ["query"] = "Crate" }))!["results"]!.AsArray());

        // 20000 characters are written so that a read result goes over the cut.
        await bridge.CallAsync("write", new JsonObject { ["path"] = "ServerScriptService/Long", ["source"] = new string('x', 20000) });
        var cut = await ServiceTests.TurnAsync("/read_script {\"path\":\"ServerScriptService/Long\"}", bridge);
        // Only the first 14000 of the 20000 characters are kept, followed by the truncation
        // marker.
        Assert.Equal(new string('x', 14000) + "\n[... tronqué ...]", Assert.Single(cut.Done).Result);

        await bridge.CallAsync("write", new JsonObject { ["path"] = "ServerScriptService/Empty", ["source"] = "" });
        // Reading an empty script gets exactly one nudge, and the turn must still end on a
        // non-empty message.
        var nudged = await ServiceTests.TurnAsync("/read_script {\"path\":\"ServerScriptService/Empty\"}", bridge);
        Assert.Single(nudged.History, m => m!["content"]?.ToString().StartsWith("Termine par un court message") == true);
        Assert.NotEmpty(nudged.History.Last()!["content"]!.GetValue<string>());

        stop.Cancel();
        await run;
    }

    [Fact]
    public async Task Bench_fails_without_a_session_and_runs_a_prompt_through_Studio_with_one()
    {
        Setup.FreshDataDir();
        var dir = Directory.CreateTempSubdirectory("bench").FullName;
        string prompt = Path.Combine(dir, "prompt.txt"), output = Path.Combine(dir, "out.txt");
        File.WriteAllText(prompt, "/list_children {\"path\":\"Workspace\"}");
        // Exit code 2 means no stored session; with a paired session, the run ends with 0.
        Assert.Equal(2, await Task.Run(() => Program.Main(["--agent-test", prompt, output])));
        Assert.Equal("ECHEC : pas de session Cytenex enregistrée.", File.ReadAllText(output).Trim());

        await Setup.PairAsync();
        var (stop, run) = Setup.StartStudio();
        Assert.Equal(0, await Task.Run(() => Program.Main(["--agent-test", prompt, output])));
        var log = File.ReadAllText(output);
        Assert.Contains("Plugin connecté : Obby Lormenex", log);
        Assert.Contains("[outil] list_children {\"path\":\"Workspace\"}", log);
        Assert.Contains("[résultat ok] Baseplate (Part) Workspace/Baseplate", log);
        Assert.EndsWith("FIN", log.TrimEnd());
        stop.Cancel();
        await run;
    }
}
