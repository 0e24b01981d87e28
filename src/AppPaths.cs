/*
 * Resolves where the agent keeps its config, print log and update files, all under one data
 * directory chosen once when the class is first used.
 */
namespace CalvoNex.Agent;

using System;
using System.IO;

public static class AppPaths {
    // Override with the CALVONEX_AGENT_DIR variable.
    public static string Dir { get; } =
        Environment.GetEnvironmentVariable("CALVONEX_AGENT_DIR") is { Length: > 0 } d
            ? d
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalvoNex");

    public static string Config => Path.Combine(Dir, "agent.json");
    public static string PrintLog => Path.Combine(Dir, "print-log.jsonl");

    // Downloaded installers live per user.
    public static string UpdatesDir { get; } =
        Environment.GetEnvironmentVariable("CALVONEX_AGENT_DIR") is { Length: > 0 } ad
            ? Path.Combine(ad, "updates")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvoNex", "updates");

    public static string UpdateLog => Path.Combine(Dir, "update-log.jsonl");
    public static string UpdateState => Path.Combine(Dir, "update-state.json");
}
