/*
 * Keeps the agent up to date. It fetches a JSON manifest, compares its version with Api.Version,
 * and downloads the installer from a URL resolved against the manifest's. A download is accepted
 * only when size, SHA-256 and Authenticode all pass. Check results and per-version backoff persist
 * in the update state file, and each step is appended as a JSON line to the update log. Start
 * first settles a pending install from the last run, then two timers drive periodic checks and
 * idle-time auto install. ReadyManifest and ReadyInstaller hold a verified download until
 * InstallAsync runs it and asks the host to exit.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalvoNex.Agent;

/// <summary>업데이트 매니페스트(JSON). 설치기 URL과 SHA256을 담는다.</summary>
public sealed class UpdateManifest {
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string? Date { get; set; }
    /// <summary>
    /// Must equal the downloaded file's byte length exactly.
    /// </summary>
    public long Size { get; set; }
    /// <summary>
    /// Keyed by culture name or two-letter language, e.g. "ko-KR" then "ko". The first match
    /// becomes the lines of the ready balloon.
    /// </summary>
    public Dictionary<string, List<string>>? Notes { get; set; }
    /// <summary>
    /// Copied into UpdateState.MinVersion; a running version below it makes Outdated true.
    /// </summary>
    public string? MinVersion { get; set; }
}

/// <summary>업데이트 확인 상태.</summary>
public sealed class UpdateState {
    public DateTimeOffset? LastCheck { get; set; }
    public bool LastOk { get; set; } = true;
    public string? LastResult { get; set; }
    public string? LatestVersion { get; set; }
    public string? MinVersion { get; set; }
    /// <summary>
    /// Maps a version string to the time before which that version is not downloaded again. It is
    /// set after a refused download or an install that did not take effect.
    /// </summary>
    public Dictionary<string, DateTimeOffset> Backoff { get; set; } = new();
    /// <summary>
    /// Set just before the installer starts. Start reads it on the next launch to learn whether the
    /// install worked.
    /// </summary>
    public string? PendingVersion { get; set; }
    public DateTimeOffset? PendingAt { get; set; }
}

/// <summary>업데이트가 사용자에게 알리고 앱을 끝내는 창구 (TrayApp 이 구현).</summary>
public interface IUpdateHost {
    void Balloon(string title, string text);
    /// <summary>Closes the app so the installer can replace it.</summary>
    void ExitForUpdate();
}

/// <summary>
/// 새 버전 확인 → 설치기 내려받기·검증(크기·SHA-256·Authenticode) → 사용자가 누르거나
/// 자동 업데이트가 켜져 있고 인쇄가 없을 때 설치. 기록은 AppPaths.UpdateLog.
/// </summary>
public sealed class Updater : IDisposable {
    public enum OverrideKind { None, CommandLine }

    public const string DefaultManifestUrl = "https://updates.example/download/agent-latest.json";
    static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(1);
    static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);
    static readonly TimeSpan BackoffFor = TimeSpan.FromHours(12);
    static readonly TimeSpan AutoInstallEvery = TimeSpan.FromMinutes(1);
    static readonly TimeSpan QuietBeforeInstall = TimeSpan.FromMinutes(5);
    const string InstallerArgs = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
    static readonly object LogGate = new();

    /// <summary>
    /// Holds the most recently constructed updater.
    /// </summary>
    public static Updater? Instance { get; private set; }

    readonly IUpdateHost _host;
    readonly Uri _manifestUrl;
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };
    readonly object _gate = new();
    System.Threading.Timer? _checkTimer, _autoTimer;

    public UpdateState State { get; }
    public bool Checking { get; private set; }
    public event Action? Changed;
    public UpdateManifest? ReadyManifest { get; private set; }
    public string? ReadyInstaller { get; private set; }

    /// <summary>
    /// Null when LatestVersion is missing, unparsable or not greater than the running version; e.g.
    /// latest "1.4.0" against a running 1.3.2 returns "1.4.0".
    /// </summary>
    public string? UpdateAvailable =>
        SemVer.Parse(State.LatestVersion) is { } latest && latest > SemVer.Parse(Api.Version)! ? State.LatestVersion : null;

    /// <summary>
    /// False whenever no parsable MinVersion is known.
    /// </summary>
    public bool Outdated =>
        SemVer.Parse(State.MinVersion) is { } min && SemVer.Parse(Api.Version)! < min;

    public Updater(IUpdateHost host, Uri manifestUrl, OverrideKind urlKind) {
        _host = host;
        _manifestUrl = manifestUrl;
        State = LoadState();
        Instance = this;
    }

    /// <summary>No argument gives the default channel; otherwise an absolute http(s) URL or an error text.</summary>
    public static (Uri? Url, OverrideKind Kind, string? Error) ResolveManifestUrl(string? commandLine) {
        // Without an argument the default channel is used. Any absolute http or https URL is
        // accepted as an override, while text such as a relative path or an ftp URL returns no URL
        // and an error message.
        if (commandLine is null) return (new Uri(DefaultManifestUrl), OverrideKind.None, null);
        if (Uri.TryCreate(commandLine, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
            return (u, OverrideKind.CommandLine, null);
        return (null, OverrideKind.CommandLine, $"업데이트 주소가 올바르지 않습니다: {commandLine}\nhttp:// 또는 https:// 로 시작하는 전체 주소여야 합니다.");
    }

    /// <summary>One JSON line a event; writes are serialised and a failed write is dropped, as in PrintLog.</summary>
    public static void Log(string evt, string? version, string? detail) {
        // The lock keeps lines written from different threads from interleaving. The encoding
        // writes no byte-order mark, and an IOException drops the line.
        lock (LogGate)
            try {
                Directory.CreateDirectory(AppPaths.Dir);
                var line = JsonSerializer.Serialize(new { time = DateTimeOffset.Now, @event = evt, version, detail }, Json.Opts);
                File.AppendAllText(AppPaths.UpdateLog, line + "\n", new UTF8Encoding(false));
            } catch (IOException) { }
    }

    /// <summary>
    /// A missing, unreadable or malformed state file falls back to defaults instead of failing
    /// startup.
    /// </summary>
    static UpdateState LoadState() {
        try {
            if (File.Exists(AppPaths.UpdateState))
                return JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(AppPaths.UpdateState), Json.Opts) ?? new UpdateState();
        } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return new UpdateState();
    }

    // Written atomically, as AgentConfig does.
    void SaveState() {
        // The state is written to a .tmp file and moved over the old one, so an interrupted write
        // leaves the previous file intact. Changed fires after the lock is released.
        lock (_gate) {
            Directory.CreateDirectory(AppPaths.Dir);
            var tmp = AppPaths.UpdateState + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(State, new JsonSerializerOptions(Json.Opts) { WriteIndented = true }));
            File.Move(tmp, AppPaths.UpdateState, overwrite: true);
        }
        Changed?.Invoke();
    }

    /// <summary>Settles the install of the last run, then checks now or shortly after, every few hours, and installs by itself when allowed.</summary>
    public void Start(bool checkNow) {
        // If the running version is at least the pending one, the install worked. Otherwise that
        // version is backed off for 12 hours; e.g. pending 2.0.0 while 1.9.0 still runs logs
        // install_failed and skips 2.0.0 until then. The pending mark is cleared either way.
        if (State.PendingVersion is { } pending) {
            if (SemVer.Parse(Api.Version)!.CompareTo(SemVer.Parse(pending)) >= 0) {
                Log("installed", pending, $"{State.PendingAt:O}");
            } else {
                Log("install_failed", pending, $"설치 뒤에도 {Api.Version} 입니다");
                State.Backoff[pending] = DateTimeOffset.Now + BackoffFor;
            }
            State.PendingVersion = null;
            State.PendingAt = null;
            SaveState();
        }
        // With checkNow, a check runs immediately and the timer's first tick is six hours later;
        // without it, the first check comes after one minute. Both then repeat every six hours.
        _checkTimer = new(_ => _ = CheckAsync(verbose: false), null, checkNow ? CheckEvery : FirstCheckDelay, CheckEvery);
        if (checkNow) _ = CheckAsync(verbose: true);
        // Polls once a minute. It installs only when auto update is on, a verified installer is
        // ready, and Api reports five minutes without activity.
        _autoTimer = new(_ => {
            if (AgentConfig.Current.AutoUpdate && ReadyInstaller != null && Api.IsIdle(QuietBeforeInstall))
                _ = InstallAsync(initiatedByUser: false);
        }, null, AutoInstallEvery, AutoInstallEvery);
    }

    /// <summary>One check at a time; never throws. verbose also tells "nothing new" and failures by balloon.</summary>
    public async Task CheckAsync(bool verbose) {
        // Checking is claimed under the lock, so a second call made during a check returns at
        // once.
        lock (_gate) {
            if (Checking) return;
            Checking = true;
        }
        Changed?.Invoke();
        try {
            UpdateManifest m;
            try {
                // A null result from empty JSON and an unparsable version both count as a failed
                // check.
                m = JsonSerializer.Deserialize<UpdateManifest>(await _http.GetStringAsync(_manifestUrl), Json.Opts)
                    ?? throw new JsonException("빈 매니페스트");
                if (SemVer.Parse(m.Version) is null) throw new FormatException($"버전이 잘못됐습니다: {m.Version}");
            } catch (Exception ex) {
                Record(false, $"확인 실패: {ex.Message}");
                Log("check_failed", null, ex.Message);
                if (verbose) _host.Balloon("업데이트 확인 실패", ex.Message);
                return;
            }
            State.LatestVersion = m.Version;
            State.MinVersion = m.MinVersion;
            // UpdateAvailable reads the LatestVersion just stored above.
            bool newer = UpdateAvailable != null;
            Record(true, newer ? $"새 버전 {m.Version} 있음" : "최신 버전입니다");
            Log("checked", m.Version, _manifestUrl.ToString());
            if (!newer) {
                if (verbose) _host.Balloon("CalvoNex Print Agent", $"최신 버전({Api.Version})입니다.");
                return;
            }
            // When this version is already downloaded and its file still exists, repeated checks
            // do not download it again.
            if (ReadyManifest?.Version == m.Version && File.Exists(ReadyInstaller)) return;
            if (State.Backoff.TryGetValue(m.Version, out var until) && until > DateTimeOffset.Now) {
                Log("backoff", m.Version, $"{until:O}");
                if (verbose) _host.Balloon("CalvoNex Print Agent", $"새 버전 {m.Version} 은 지난번 검증에 실패해 {until:HH:mm} 뒤에 다시 받습니다.");
                return;
            }
            await DownloadAsync(m, verbose);
        } catch (Exception ex) {
            Log("check_failed", null, ex.Message);
        } finally {
            Checking = false;
            Changed?.Invoke();
        }
    }

    void Record(bool ok, string result) {
        State.LastCheck = DateTimeOffset.Now;
        State.LastOk = ok;
        State.LastResult = result;
        SaveState();
    }

    async Task DownloadAsync(UpdateManifest m, bool verbose) {
        // m.Url is resolved against the manifest URL, so a relative name like "setup.exe" comes
        // from the manifest's folder, while an absolute URL is used as given.
        var url = new Uri(_manifestUrl, m.Url);
        Directory.CreateDirectory(AppPaths.UpdatesDir);
        var file = Path.Combine(AppPaths.UpdatesDir, $"CalvoNex.Agent-{SemVer.Parse(m.Version)}{Path.GetExtension(url.LocalPath)}");
        try {
            // Streaming from the headers on writes the body straight into the file. The using
            // block closes the file before it is verified.
            using (var res = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)) {
                res.EnsureSuccessStatusCode();
                using var fs = File.Create(file);
                await res.Content.CopyToAsync(fs);
            }
            // Hashing and signature checks run on a worker thread rather than the caller's.
            if (await Task.Run(() => Problem(file, m)) is { } problem) throw new InvalidDataException(problem);
        } catch (Exception ex) {
            // Any failure, whether network, HTTP status or verification, deletes the file and
            // backs off this version.
            Refuse(m, file, ex.Message);
            if (verbose) _host.Balloon("업데이트를 받지 못했습니다", ex.Message);
            return;
        }
        // The ready state is set only after verification has passed.
        ReadyManifest = m;
        ReadyInstaller = file;
        Log("ready", m.Version, file);
        Changed?.Invoke();
        var lang = System.Globalization.CultureInfo.CurrentUICulture;
        var notes = m.Notes is null ? null
            : m.Notes.TryGetValue(lang.Name, out var n) || m.Notes.TryGetValue(lang.TwoLetterISOLanguageName, out n) ? n : null;
        _host.Balloon($"새 버전 {m.Version} 준비됨", notes is { Count: > 0 } ? string.Join("\n", notes) : "눌러서 업데이트를 설치하세요.");
    }

    /// <summary>Why the downloaded file is not the manifest's installer, or null when it is.</summary>
    static string? Problem(string file, UpdateManifest m) {
        // Size is compared first, then the hash, then the signature. The hash comparison ignores
        // case, so a lowercase hex value in the manifest matches the uppercase output of
        // ToHexString.
        long size = new FileInfo(file).Length;
        if (size != m.Size) return $"크기가 다릅니다: {size} ≠ {m.Size}";
        string sha;
        using (var fs = File.OpenRead(file)) sha = Convert.ToHexString(SHA256.Create().ComputeHash(fs));
        if (!string.Equals(sha, m.Sha256, StringComparison.OrdinalIgnoreCase)) return $"SHA-256 이 다릅니다: {sha}";
        var sig = Authenticode.Verify(file);
        return sig.Ok ? null : sig.Detail;
    }

    // A refused installer is deleted and its version held back for a while.
    void Refuse(UpdateManifest m, string file, string why) {
        // A failed delete is ignored; the backoff is still recorded.
        try { File.Delete(file); } catch (IOException) { }
        State.Backoff[m.Version] = DateTimeOffset.Now + BackoffFor;
        SaveState();
        Log("download_failed", m.Version, why);
    }

    /// <summary>Starts the ready installer silently and exits, unless a print runs.</summary>
    public async Task InstallAsync(bool initiatedByUser) {
        if (ReadyManifest is not { } m || ReadyInstaller is not { } file) return;
        // When TryBeginUpdate succeeds, every failure path below must call Api.EndUpdate; on
        // success the app exits instead.
        if (!Api.TryBeginUpdate()) {
            Log("install_deferred", m.Version, "인쇄 중");
            if (initiatedByUser) _host.Balloon("업데이트 설치", "인쇄 중이라 설치하지 않았습니다. 인쇄가 끝난 뒤 다시 눌러 주세요.");
            return;
        }
        try {
            // The file is verified again just before running because it has sat on disk since the
            // download. A mismatch clears the ready state and backs off the version.
            if (await Task.Run(() => Problem(file, m)) is { } problem) {
                ReadyManifest = null;
                ReadyInstaller = null;
                Refuse(m, file, problem);
                throw new InvalidDataException(problem);
            }
            // The pending mark is saved before the process starts, so the next launch's Start can
            // tell whether the install took effect.
            State.PendingVersion = m.Version;
            State.PendingAt = DateTimeOffset.Now;
            SaveState();
            Log("install_started", m.Version, file);
            Process.Start(new ProcessStartInfo(file, InstallerArgs) { UseShellExecute = false });
            // The host exits so the installer can replace the running files.
            _host.ExitForUpdate();
        } catch (Exception ex) {
            // A failed start reopens printing and clears the pending mark, so the agent keeps
            // running on the current version.
            Api.EndUpdate();
            State.PendingVersion = null;
            State.PendingAt = null;
            SaveState();
            Log("install_failed", m.Version, ex.Message);
            _host.Balloon("업데이트를 설치하지 못했습니다", ex.Message);
        }
    }

    public void Dispose() {
        // Timers are stopped before the HttpClient is disposed so no new check starts on a
        // disposed client.
        _checkTimer?.Dispose();
        _autoTimer?.Dispose();
        _http.Dispose();
    }
}
