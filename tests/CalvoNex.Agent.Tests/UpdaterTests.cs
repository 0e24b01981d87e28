/*
 * Tests the Updater against a loopback HttpServer that serves a manifest and an installer from a
 * shared dictionary, while Host records balloons and the exit request in place of the tray. Serve
 * replaces the served files and builds a new Updater each time, so a test can change what is
 * offered between checks. The signed installers are made once per run: a small program is compiled
 * with mcs and signed by osslsigncode with self-made certificates from openssl, one per signer
 * name. The tests cover the manifest address, a check with download, each failed verification, a
 * deferred and a real install, and settling a pending install at start.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace CalvoNex.Agent.Tests;

/// <summary>Records what the updater tells the user.</summary>
sealed class Host : IUpdateHost
{
    public readonly List<string> Balloons = [];
    public bool Exited;
    /// <summary>
    /// Balloons can come from other threads, so each add is made under a lock.
    /// </summary>
    public void Balloon(string title, string text) { lock (Balloons) Balloons.Add(title + ": " + text); }
    public void ExitForUpdate() => Exited = true;
}

[Collection("tray")]
public sealed class UpdaterTests : IDisposable
{
    static readonly string Work = Path.Combine(AppPaths.Dir, "update-test");
    /// <summary>
    /// Lazy, so the compiling and signing happen only when a test first needs an installer.
    /// </summary>
    static readonly Lazy<(byte[] Signed, byte[] Unsigned, byte[] OtherSigner, byte[] LongerName)> Installers = new(MakeInstallers);
    // One file server for the run: a closed loopback port stays taken for a while under Mono.
    static readonly Dictionary<string, byte[]> Files = [];
    static readonly Lazy<HttpServer> Server = new(() =>
    {
        // Unknown paths answer 404 through Api.Error.
        var server = new HttpServer(req => Task.FromResult(Files.TryGetValue(req.Path, out var b) ? new HttpResponse { Body = b } : Api.Error(404, "not_found", req.Path)));
        // Binds the first free port from 18790 to 18889.
        server.Start(Enumerable.Range(18790, 100));
        return server;
    });
    readonly Host _host = new();
    readonly Tray _tray;
    Updater? _updater;

    public UpdaterTests(Tray tray)
    {
        _tray = tray;
        // Every test starts with no saved update state, so a backoff or pending version left by an
        // earlier test cannot change its result.
        File.Delete(AppPaths.UpdateState);
    }

    /// <summary>A small installer that writes its arguments beside itself, signed by a self-made
    /// certificate for the agent's publisher, and trusted through WINTRUST_CAFILE.</summary>
    static (byte[], byte[], byte[], byte[]) MakeInstallers()
    {
        Directory.CreateDirectory(Work);
        string F(string name) => Path.Combine(Work, name);
        // The installer writes its arguments to ran.txt beside itself; the install test reads that
        // file to see the flags it was started with.
        File.WriteAllText(F("setup.cs"), "class S { static void Main(string[] a) { System.IO.File.WriteAllText(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, \"ran.txt\"), string.Join(\" \", a)); } }");
        Calls.Run("mcs", $"-out:{F("setup.exe")} {F("setup.cs")}");
        // good carries the expected publisher, other a different name, and longer the expected
        // name with extra text after it.
        foreach (var (name, cn) in new[] { ("good", Authenticode.Publisher), ("other", "Contoso Ltd."), ("longer", Authenticode.Publisher + " Labs") })
        {
            Calls.Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 2 -subj \"/CN={cn}\" -addext extendedKeyUsage=codeSigning -keyout {F(name + ".key")} -out {F(name + ".pem")}");
            Calls.Run("osslsigncode", $"sign -certs {F(name + ".pem")} -key {F(name + ".key")} -in {F("setup.exe")} -out {F(name + ".exe")}");
        }
        // All three certificates are trusted, so in the other and longer cases only the signer
        // name can fail the check.
        File.WriteAllText(F("ca.pem"), File.ReadAllText(F("good.pem")) + File.ReadAllText(F("other.pem")) + File.ReadAllText(F("longer.pem")));
        Environment.SetEnvironmentVariable("WINTRUST_CAFILE", F("ca.pem"));
        return (File.ReadAllBytes(F("good.exe")), File.ReadAllBytes(F("setup.exe")), File.ReadAllBytes(F("other.exe")), File.ReadAllBytes(F("longer.exe")));
    }

    Updater Serve(string version, byte[] installer, long? size = null, string? sha = null, string? minVersion = null)
    {
        Files["/setup.exe"] = installer;
        // Size and hash default to the real installer's values, so only the fault a test passes in
        // makes the manifest wrong.
        Files["/agent-latest.json"] = JsonSerializer.SerializeToUtf8Bytes(new UpdateManifest
        {
            Version = version, Url = "setup.exe", Size = size ?? installer.Length, MinVersion = minVersion,
            Sha256 = sha ?? Convert.ToHexString(SHA256.Create().ComputeHash(installer)),
            Notes = new() { ["ko"] = ["새 기능"] },
        }, Json.Opts);
        // The new Updater is kept in _updater so that Dispose releases it.
        return _updater = new Updater(_host, new Uri($"http://127.0.0.1:{Server.Value.Port}/agent-latest.json"), Updater.OverrideKind.CommandLine);
    }

    static string UpdateLog => File.Exists(AppPaths.UpdateLog) ? File.ReadAllText(AppPaths.UpdateLog) : "";

    [Fact]
    public void Only_an_absolute_http_address_overrides_the_manifest()
    {
        // With no override the default address is used, with kind None and no error.
        Assert.Equal((new Uri("https://updates.example/download/agent-latest.json"), Updater.OverrideKind.None, null), Updater.ResolveManifestUrl(null));
        Assert.Equal(Updater.OverrideKind.CommandLine, Updater.ResolveManifestUrl("http://127.0.0.1:8000/m.json").Kind);
        // A bad override keeps kind CommandLine but gives no address, and the error quotes the
        // rejected text.
        foreach (var bad in new[] { "nonsense", "ftp://host/m.json", "/tmp/m.json" })
        {
            var (url, kind, error) = Updater.ResolveManifestUrl(bad);
            Assert.Equal((null, Updater.OverrideKind.CommandLine), (url, kind));
            Assert.Contains(bad, error);
        }
    }

    [Fact]
    public async Task A_check_records_the_new_version_and_a_verified_installer_becomes_ready()
    {
        // Version 1.3.0 with minVersion 1.2.5 makes the running 1.2.0 both updatable and outdated.
        var u = Serve("1.3.0", Installers.Value.Signed, minVersion: "1.2.5");
        var status = Calls.Api(_tray);
        await u.CheckAsync(verbose: true);

        Assert.Equal(("1.3.0", true, "1.3.0"), (u.UpdateAvailable, u.Outdated, u.State.LatestVersion));
        Assert.True(u.State.LastOk);
        Assert.Equal("1.3.0", u.ReadyManifest?.Version);
        Assert.True(File.Exists(u.ReadyInstaller));
        Assert.Contains(_host.Balloons, b => b.Contains("새 기능"));
        Assert.Contains("\"event\":\"ready\"", UpdateLog);
        Assert.Contains("\"latestVersion\": \"1.3.0\"", File.ReadAllText(AppPaths.UpdateState));
        // The status endpoint reports the same update state as the Updater.
        var s = (await status.Send("GET", "/v1/status")).Json();
        Assert.Equal(("1.3.0", true), (s.GetProperty("updateAvailable").GetString(), s.GetProperty("outdated").GetBoolean()));

        // Nothing newer: no download, and a verbose check says so.
        var same = Serve("1.2.0", Installers.Value.Signed);
        await same.CheckAsync(verbose: true);
        Assert.Equal((null, false, null), (same.UpdateAvailable, same.Outdated, same.ReadyInstaller));
        Assert.Contains(_host.Balloons, b => b.Contains("최신 버전"));
    }

    [Theory]
    [InlineData("size"), InlineData("sha256"), InlineData("unsigned"), InlineData("signer"), InlineData("longer signer name")]
    public async Task A_download_that_fails_a_check_is_deleted_logged_and_held_back(string fault)
    {
        var (signed, unsigned, other, longer) = Installers.Value;
        // Each case breaks one check: a size one byte too large, an all-zero hash, no signature, a
        // wrong signer, or a signer name with extra text.
        var u = fault switch
        {
            "size" => Serve("1.4.0", signed, size: signed.Length + 1),
            "sha256" => Serve("1.4.0", signed, sha: new string('0', 64)),
            "unsigned" => Serve("1.4.0", unsigned),
            "signer" => Serve("1.4.0", other),
            _ => Serve("1.4.0", longer),
        };
        await u.CheckAsync(verbose: false);

        Assert.Null(u.ReadyInstaller);
        // The failed download leaves no 1.4.0 file in the updates folder.
        Assert.Empty(Directory.GetFiles(AppPaths.UpdatesDir, "*1.4.0*"));
        Assert.Contains("\"event\":\"download_failed\"", UpdateLog);
        Assert.True(u.State.Backoff["1.4.0"] > DateTimeOffset.Now);

        // Held back: the next check does not download it again.
        Serve("1.4.0", signed);
        await _updater!.CheckAsync(verbose: false);
        Assert.Null(_updater.ReadyInstaller);
    }

    [Fact]
    public async Task The_install_waits_for_a_running_print_then_starts_the_installer_and_exits()
    {
        var u = Serve("1.5.0", Installers.Value.Signed);
        await u.CheckAsync(verbose: false);
        var api = Calls.Api(_tray);
        var token = AgentConfig.Approve(Calls.Site);
        var print = api.Send("POST", "/v1/print", new { pdf = Calls.Pdf, copies = 2 }, token: token);
        // Waits up to 100 times 20 ms for the API to stop being idle, so the install below finds a
        // print running.
        for (int i = 0; i < 100 && Api.IsIdle(TimeSpan.Zero); i++) await Task.Delay(20);

        // While a print runs the install is deferred: no exit, a balloon about printing, and an
        // install_deferred log entry.
        await u.InstallAsync(initiatedByUser: true);
        Assert.False(_host.Exited);
        Assert.Contains(_host.Balloons, b => b.Contains("인쇄 중"));
        Assert.Contains("\"event\":\"install_deferred\"", UpdateLog);
        Assert.Equal(200, (await print).Status);

        try
        {
            // With the API idle, the install records the pending version and asks the host to
            // exit, and the API answers new prints with 503.
            await u.InstallAsync(initiatedByUser: true);
            Assert.True(_host.Exited);
            Assert.Equal("1.5.0", u.State.PendingVersion);
            Assert.Equal(503, (await api.Send("POST", "/v1/print", new { pdf = Calls.Pdf }, token: token)).Status);
            var ran = Path.Combine(AppPaths.UpdatesDir, "ran.txt");
            // Polls for up to ten seconds until the installer has written its arguments.
            for (int i = 0; i < 100 && !(File.Exists(ran) && File.ReadAllText(ran).Length > 0); i++) await Task.Delay(100);
            Assert.Contains("/VERYSILENT", File.ReadAllText(ran));
        }
        finally { Api.EndUpdate(); }
        // Waits for the two-copy print to leave the queue.
        Calls.Printed();
    }

    [Fact]
    public void A_pending_install_is_settled_at_start()
    {
        // A pending version equal to the running one settles as installed; any other version
        // settles as install_failed.
        foreach (var (pending, evt) in new[] { (Api.Version, "installed"), ("9.9.9", "install_failed") })
        {
            File.WriteAllText(AppPaths.UpdateState, JsonSerializer.Serialize(new UpdateState { PendingVersion = pending, PendingAt = DateTimeOffset.Now }, Json.Opts));
            using var u = new Updater(_host, new Uri("http://127.0.0.1:9/m.json"), Updater.OverrideKind.None);
            // Start with checkNow false settles the pending state without a manifest check.
            u.Start(checkNow: false);
            Assert.Null(u.State.PendingVersion);
            Assert.Contains($"\"event\":\"{evt}\",\"version\":\"{pending}\"", UpdateLog);
        }
        // The failed install leaves a backoff for 9.9.9 in the saved state, which a newly built
        // Updater reads back.
        Assert.True(new Updater(_host, new Uri("http://127.0.0.1:9/m.json"), Updater.OverrideKind.None).State.Backoff.ContainsKey("9.9.9"));
    }

    public void Dispose() => _updater?.Dispose();
}
