/*
 * Runs the agent once without a user interface and writes everything it does to a file. It loads
 * the saved session, starts the bridge, waits for the plugin, then sends the prompt file's text as
 * a single user message. Streamed text, each tool call and each tool result are appended to the
 * log. Every approval request is refused. The exit code is 2 when setup fails, 1 when the run
 * throws and 0 when it completes.
 */
using System.Text;
using System.Text.Json.Nodes;
using Lormenex.Services;

namespace Lormenex;

/// <summary>
/// Banc d'essai headless du pont : pilote l'agent sans interface et consigne le flux dans un fichier.
/// Hors plugin, les outils Studio renvoient une erreur : on observe quand meme quels outils
/// le modele appelle.
/// </summary>
internal static class AgentTest
{
    public static async Task<int> RunAsync(string promptFile, string outFile)
    {
        var log = new StringBuilder();
        // Each call rewrites the whole file from the buffer, so the file stays complete and
        // current even if the process stops mid-run.
        void Flush(string s)
        {
            log.AppendLine(s);
            File.WriteAllText(outFile, log.ToString());
        }
        void Stream(string t)
        {
            log.Append(t);
            File.WriteAllText(outFile, log.ToString());
        }

        var api = new ApiClient(new AuthService());
        if (!api.IsSignedIn)
        {
            Flush("ECHEC : pas de session Cytenex enregistrée.");
            return 2;
        }

        using var bridge = new Bridge();
        if (!bridge.Start())
        {
            Flush("ECHEC : port de liaison occupé.");
            return 2;
        }

        Flush($"Pont sur le port {bridge.Port}, attente du plugin (45 s)…");
        // 90 polls of 500 ms each give the 45 seconds announced above, and the loop stops early
        // once the plugin connects.
        for (var i = 0; !bridge.IsConnected && i < 90; i++)
            await Task.Delay(500);
        Flush(bridge.IsConnected ? "Plugin connecté : " + bridge.Place : "Plugin absent : les outils Studio renverront une erreur.");

        var prompt = File.ReadAllText(promptFile);
        var history = new JsonArray { new JsonObject { ["role"] = "user", ["content"] = prompt } };
        var agent = new Agent(api, bridge);
        try
        {
            // Tool results longer than 300 characters are cut to 300 plus an ellipsis.
            await agent.RunAsync(history,
                onText: t => Stream(t),
                onToolStart: u => Flush("\n[outil] " + u.Name + " " + u.Args.ToJsonString()),
                onToolDone: (u, result, ok) =>
                    Flush("[résultat " + (ok ? "ok" : "ERREUR") + "] " +
                          (result.Length > 300 ? result[..300] + "…" : result)),
                approve: _ => Task.FromResult(false));
            Flush("\nFIN");
            return 0;
        }
        catch (Exception ex)
        {
            Flush("\nECHEC : " + ex.GetType().Name + " : " + ex.Message);
            return 1;
        }
    }
}
