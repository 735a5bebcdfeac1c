using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Lormenex.Services;
using Lormenex.ViewModels;
using Xunit;

namespace Lormenex.Tests;

/// <summary>Sign-in, account and chat through the cloud service stand-in.</summary>
public class ServiceTests
{
    [AvaloniaFact]
    public async Task Pairing_saves_a_session_the_next_start_loads_with_its_account_and_sign_out_clears_it()
    {
        Setup.FreshDataDir();
        var session = await Setup.PairAsync();
        Assert.False(string.IsNullOrEmpty(session.Access));

        await Task.Delay(2500); // le jeton d'accès a expiré : le compte passe par le rafraîchissement
        // The new view model reads the session saved by the pairing above, so it starts signed in.
        var vm = new MainViewModel();
        try
        {
            Assert.True(vm.IsSignedIn);
            await vm.StartAsync();
            Assert.Equal(Stubs.CloudStub.Email, vm.AccountText);
            Assert.EndsWith(" crédits", vm.CreditsText);

            vm.SignOutCommand.Execute(null);
            // A fresh client reads the stored session, so this checks that sign-out removed it
            // from storage, not just from memory.
            Assert.False(new ApiClient(new AuthService()).IsSignedIn);
        }
        finally { vm.Shutdown(); }
    }

    [Fact]
    public async Task An_unknown_refresh_token_ends_the_session()
    {
        Setup.FreshDataDir();
        new AuthService().Save(new Session { Access = "inconnu", Refresh = "inconnu" });
        var api = new ApiClient(new AuthService());
        var e = await Assert.ThrowsAsync<ApiException>(() => api.GetKnowledgeAsync("/api/lormenex/skill?name=gui-systems", default));
        Assert.StartsWith("Session expirée", e.Message);
    }

    /// <summary>
    /// Each turn gets its own data dir and pairing; tool starts are ignored, and approvals default
    /// to yes.
    /// </summary>
    internal static async Task<(JsonArray History, List<string> Text, List<(ToolUse Use, string Result, bool Ok)> Done)> TurnAsync(
        string prompt, Bridge? bridge = null, Func<ToolUse, Task<bool>>? approve = null)
    {
        Setup.FreshDataDir();
        await Setup.PairAsync();
        var history = new JsonArray { new JsonObject { ["role"] = "user", ["content"] = prompt } };
        var text = new List<string>();
        var done = new List<(ToolUse, string, bool)>();
        // The default Bridge is never started.
        await new Agent(new ApiClient(new AuthService()), bridge ?? new Bridge()).RunAsync(history,
            text.Add, _ => { }, (use, result, ok) => done.Add((use, result, ok)), approve ?? (_ => Task.FromResult(true)));
        return (history, text, done);
    }

    [Fact]
    public async Task One_agent_turn_streams_text_runs_the_streamed_tool_call_and_keeps_its_result()
    {
        // These tests put the tool name and its JSON arguments in the prompt as /name {json}.
        var (history, text, done) = await TurnAsync("/search_docs {\"query\":\"RemoteEvent\"}");

        var (use, result, ok) = Assert.Single(done);
        Assert.Equal("search_docs", use.Name);
        Assert.Equal("RemoteEvent", use.Args["query"]!.GetValue<string>());
        Assert.True(ok);
        Assert.Contains("reference/engine/classes/RemoteEvent", result);
        var tool = history.Single(m => m!["role"]!.GetValue<string>() == "tool")!;
        Assert.Equal(result, tool["content"]!.GetValue<string>());
        // history[1] is the assistant message carrying the call; the tool result must link back to
        // it by id.
        Assert.Equal(history[1]!["tool_calls"]![0]!["id"]!.GetValue<string>(), tool["tool_call_id"]!.GetValue<string>());
        // More than one text chunk shows the reply was streamed, not sent whole.
        Assert.True(text.Count > 1);
        Assert.Contains("search_docs", string.Concat(text));

        // Un argument texte passé comme nombre reste un argument, pas une exception.
        (history, _, done) = await TurnAsync("/search_docs {\"query\":42}");
        Assert.True(Assert.Single(done).Ok);
        Assert.Equal("42", done[0].Use.Describe().Detail);
        Assert.Single(history, m => m!["role"]!.GetValue<string>() == "tool");
    }

    [Fact]
    public async Task An_unknown_tool_goes_back_to_the_model_as_an_error_result()
    {
        var (history, _, done) = await TurnAsync("/launch_rocket {}");
        Assert.False(Assert.Single(done).Ok);
        // The exact error text is what the model receives as the tool result.
        Assert.Equal("Erreur : Outil inconnu : launch_rocket",
            history.Single(m => m!["role"]!.GetValue<string>() == "tool")!["content"]!.GetValue<string>());
    }
}
