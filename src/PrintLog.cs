using System.Text;
using System.Text.Json;

namespace CalvoNex.Agent;

public sealed record PrintLogEntry(
    DateTimeOffset Time, string JobId, string Origin, string? Report,
    string JobName, string? Printer, int Copies, int Pages, string? User,
    string Result, string? Error = null);

/// <summary>
/// Single-stream JSONL print log at AppPaths.PrintLog, shared by all origins: a combined,
/// chronological record of every job this PC's printers produced. Writes are serialised;
/// a UTF-8 printer name (한글) is written as-is. Size is capped (~5 MB, one .1 generation)
/// so it cannot fill the disk.
/// </summary>
public static class PrintLog
{
    private static readonly object Gate = new();
    private const long MaxBytes = 5 * 1024 * 1024;

    /// <summary>Raised after an entry lands (any thread) so an open viewer can refresh live.
    /// Subscribers must marshal to their own UI thread.</summary>
    public static event Action? Appended;

    public static void Append(PrintLogEntry e)
    {
        // The lock covers rotation and append together, so two writers never both rename the file
        // or interleave half-lines.
        lock (Gate)
            try
            {
                Directory.CreateDirectory(AppPaths.Dir);
                var fi = new FileInfo(AppPaths.PrintLog);
                // Rotation happens before the write that crosses the cap, so the live file can
                // exceed 5 MB by one entry; an older .1 is overwritten.
                if (fi.Exists && fi.Length > MaxBytes)
                    File.Move(fi.FullName, fi.FullName + ".1", overwrite: true);
                // UTF8Encoding(false) writes no BOM, which would otherwise corrupt the first JSONL
                // line.
                File.AppendAllText(AppPaths.PrintLog, JsonSerializer.Serialize(e, Json.Opts) + "\n",
                    new UTF8Encoding(false));
            }
            catch (IOException) { }
        // Raised outside the lock, and even when the write failed, so a slow subscriber cannot
        // block other writers.
        Appended?.Invoke();
    }

    /// <summary>Most recent entries newest-first. Corrupt lines are skipped; an unreadable file
    /// reads as empty. When <paramref name="origin"/> is non-null only entries with that exact
    /// origin come back.</summary>
    public static List<PrintLogEntry> Recent(int limit, string? origin = null)
    {
        string[] lines;
        lock (Gate)
            try { lines = File.Exists(AppPaths.PrintLog) ? File.ReadAllLines(AppPaths.PrintLog) : Array.Empty<string>(); }
            catch (IOException) { lines = Array.Empty<string>(); }
        var list = new List<PrintLogEntry>();
        // Walks backwards to get newest-first and stops once limit entries match; a limit of zero
        // or less returns an empty list.
        for (int i = lines.Length - 1; i >= 0 && list.Count < limit; i--)
            try
            {
                // A line that deserialises to null (a "null" literal) is skipped just like a
                // corrupt one.
                if (JsonSerializer.Deserialize<PrintLogEntry>(lines[i], Json.Opts) is { } entry)
                    if (origin is null || entry.Origin == origin) list.Add(entry);
            }
            catch (JsonException) { }
        return list;
    }
}
