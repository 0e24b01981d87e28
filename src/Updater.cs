namespace CalvoNex.Agent;

/// <summary>업데이트 매니페스트(JSON). 설치기 URL과 SHA256을 담는다.</summary>
public sealed class UpdateManifest {
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string? Date { get; set; }
    /// <summary>
    /// The expected installer size in bytes.
    /// </summary>
    public long Size { get; set; }
    public Dictionary<string, List<string>>? Notes { get; set; }
    /// <summary>
    /// The lowest version still supported; a current version below it is treated as outdated.
    /// </summary>
    public string? MinVersion { get; set; }
}

/// <summary>업데이트 확인 상태.</summary>
public sealed class UpdateState {
    public DateTimeOffset? LastCheck { get; set; }
    /// <summary>
    /// Starts true so that a state that has never checked is not shown as failed.
    /// </summary>
    public bool LastOk { get; set; } = true;
    public string? LastResult { get; set; }
    public string? LatestVersion { get; set; }
    public string? MinVersion { get; set; }
    /// <summary>
    /// Maps keys to the time before which they are not retried.
    /// </summary>
    public Dictionary<string, DateTimeOffset> Backoff { get; set; } = new();
    public string? PendingVersion { get; set; }
    public DateTimeOffset? PendingAt { get; set; }
}
