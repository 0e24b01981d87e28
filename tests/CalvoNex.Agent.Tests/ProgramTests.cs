/*
 * Starts the built agent executable under Mono as a separate process and checks it from outside.
 * One test expects a status answer on exactly one port of TrayApp.Ports that was not serving
 * before the launch. The other expects a bad --update-url to show an error window, which xdotool
 * closes, then exit code 2 and an entry in the update log.
 */
using System.Diagnostics;
using System.Net.Http;

namespace CalvoNex.Agent.Tests;

[Collection("tray")]
public sealed class ProgramTests
{
    static Process Launch(string args) => Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "CalvoNex.Agent.exe")}\" {args}") { UseShellExecute = false })!;

    /// <summary>
    /// A port counts only if its status answer contains version 1.2.0; refused connections and
    /// timeouts are skipped.
    /// </summary>
    static async Task<HashSet<int>> Serving()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        var ports = new HashSet<int>();
        foreach (var port in TrayApp.Ports)
            try { if ((await http.GetStringAsync($"http://127.0.0.1:{port}/v1/status")).Contains("\"version\":\"1.2.0\"")) ports.Add(port); }
            catch (Exception) { }
        return ports;
    }

    [Fact]
    public async Task The_agent_starts_and_serves_its_status_on_a_free_port()
    {
        var before = await Serving();
        using var agent = Launch("--background --update-url http://127.0.0.1:9/agent-latest.json");
        try
        {
            HashSet<int> now = before;
            // Polls up to 60 times, 250 ms apart, until the set of serving ports changes, then
            // expects exactly one new port.
            for (int i = 0; i < 60 && now.SetEquals(before); i++, await Task.Delay(250)) now = await Serving();
            Assert.Single(now.Except(before));
        }
        finally { agent.Kill(); }
    }

    [Fact]
    public void A_bad_update_url_shows_an_error_and_ends_with_code_2()
    {
        using var agent = Launch("--update-url nonsense");
        // Waits up to 20 seconds for a window with exactly this title and takes the first match.
        var window = Calls.Run("timeout", "20 xdotool search --sync --name \"^CalvoNex Print Agent$\"").Split('\n')[0];
        // Pressing Return closes the error message so the process can go on to exit.
        Calls.Run("xdotool", $"key --window {window} Return");
        Assert.True(agent.WaitForExit(20000));
        Assert.Equal(2, agent.ExitCode);
        Assert.Contains("\"event\":\"bad_update_url\"", File.ReadAllText(AppPaths.UpdateLog));
    }
}
