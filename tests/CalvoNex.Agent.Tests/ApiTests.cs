/*
 * Exercises the agent's HTTP API in process through Api.Handle, with no socket in between. It runs
 * against the shared tray fixture, so pairing dialogs appear on its UI thread and can be found and
 * clicked. The tests cover status, the host and origin checks, CORS preflight, the pairing
 * handshake and its refusal block, per-site job and log visibility, origin normalisation with
 * token checks, and print log rotation. AgentConfig and PrintLog are process-wide state kept in
 * the temporary data folder Setup chooses, so several tests approve or remove the sites they rely
 * on before asserting.
 */
namespace CalvoNex.Agent.Tests;

[Collection("tray")]
public sealed class ApiTests(Tray tray)
{
    readonly Api _api = Calls.Api(tray);

    [Fact]
    public async Task Status_answers_without_a_token_and_tells_whether_the_site_is_paired()
    {
        // Sent with the default origin and no token header; the answer must still be 200 and
        // report paired as false.
        var before = await _api.Send("GET", "/v1/status");
        Assert.Equal(200, before.Status);
        Assert.Equal("CalvoNex Print Agent", before.Str("name"));
        Assert.Equal("1.2.0", before.Str("version"));
        Assert.Equal(Calls.Port, before.Json().GetProperty("port").GetInt32());
        Assert.False(before.Json().GetProperty("paired").GetBoolean());

        // Approve stores the site and returns its token; sending that token in x-calvonex-token
        // turns paired to true for the same request.
        var token = AgentConfig.Approve(Calls.Site);
        var after = await _api.Send("GET", "/v1/status", token: token);
        Assert.True(after.Json().GetProperty("paired").GetBoolean());
    }

    [Fact]
    public async Task Only_the_loopback_host_with_this_port_is_served()
    {
        // Each of these hosts gets 421: a foreign name, the loopback address on another port, the
        // loopback address with no port, and an empty host.
        foreach (var host in new[] { "evil.example:18700", "127.0.0.1:18701", "127.0.0.1", "" })
            Assert.Equal(421, (await _api.Send("GET", "/v1/status", host: host)).Status);
        // The IPv4 loopback, localhost and the bracketed IPv6 loopback are all accepted when they
        // carry port 18700.
        foreach (var host in new[] { "127.0.0.1:18700", "localhost:18700", "[::1]:18700" })
            Assert.Equal(200, (await _api.Send("GET", "/v1/status", host: host)).Status);
    }

    [Fact]
    public async Task Preflight_is_answered_and_the_raw_origin_is_echoed_on_answers_and_errors()
    {
        // The preflight has the default origin and no token, yet gets 204 with POST allowed, the
        // token header allowed and the private-network grant.
        var pre = await _api.Send("OPTIONS", "/v1/print");
        Assert.Equal(204, pre.Status);
        Assert.Contains("POST", pre.Headers["Access-Control-Allow-Methods"]);
        Assert.Contains("x-calvonex-token", pre.Headers["Access-Control-Allow-Headers"]);
        Assert.Equal("true", pre.Headers["Access-Control-Allow-Private-Network"]);

        // The origin is sent in mixed case with an explicit port 443; the error answer echoes it
        // byte for byte rather than its normalised form, and Vary: Origin stops caches from
        // reusing the answer for another site.
        var error = await _api.Send("GET", "/v1/printers", origin: "HTTPS://Shop.Example:443");
        Assert.Equal(401, error.Status);
        Assert.Equal("HTTPS://Shop.Example:443", error.Headers["Access-Control-Allow-Origin"]);
        Assert.Equal("Origin", error.Headers["Vary"]);

        // With no Origin header the request is refused with 403 and no Allow-Origin header is set
        // at all.
        var none = await _api.Send("GET", "/v1/printers", origin: null);
        Assert.Equal(403, none.Status);
        Assert.False(none.Headers.ContainsKey("Access-Control-Allow-Origin"));
    }

    [Fact]
    public async Task Pairing_asks_the_user_and_an_allowed_site_gets_a_token_that_verifies()
    {
        // Removing the site first makes the pairing request ask the user instead of finding an
        // existing approval.
        AgentConfig.Remove(Calls.Site);
        // Not awaited: the handler waits for the dialog's answer, so the task is kept and awaited
        // only after the click.
        var pair = _api.Send("POST", "/v1/pair", new { origin = Calls.Site });
        // Polls the UI thread until a visible PairDialog exists; its first TextBox must name the
        // asking site.
        var dialog = tray.Await<PairDialog>();
        Assert.Contains(Calls.Site, tray.OnUi(() => Tray.All(dialog).OfType<TextBox>().First().Text));

        // A second site is turned away while the first one's question is open.
        var busy = await _api.Send("POST", "/v1/pair", origin: Calls.Other);
        Assert.Equal(429, busy.Status);

        // Clicking the allow button ends the pending request with a new token.
        tray.Click(dialog, "허용");
        var res = await pair;
        Assert.Equal(200, res.Status);
        Assert.Equal(Calls.Site, res.Str("origin"));
        // The returned token must verify for this site and open the token-protected printer list.
        Assert.True(AgentConfig.Verify(Calls.Site, res.Str("token")));
        Assert.Equal(200, (await _api.Send("GET", "/v1/printers", token: res.Str("token"))).Status);
    }

    [Fact]
    public async Task A_refusal_blocks_the_site_for_a_minute_without_asking_again()
    {
        var site = "https://refused.example";
        var pair = _api.Send("POST", "/v1/pair", origin: site);
        tray.Click(tray.Await<PairDialog>(), "거부");
        // The refusal comes back as 403 with error denied.
        Assert.Equal("denied", (await pair).Str("error"));
        Assert.Equal(403, (await pair).Status);

        // While the block lasts, the same site is refused at once: no PairDialog opens and no
        // approval is stored.
        var again = await _api.Send("POST", "/v1/pair", origin: site);
        Assert.Equal(403, again.Status);
        Assert.Empty(tray.OnUi(() => Application.OpenForms.OfType<PairDialog>().ToList()));
        Assert.Null(AgentConfig.Find(site));
    }

    [Fact]
    public void The_pairing_question_refuses_by_itself_when_its_time_runs_out()
    {
        // The dialog gets a two-second limit and is shown modally on the UI thread; with nobody
        // clicking, ShowDialog returns No when the time is up, so this test takes about two
        // seconds.
        var result = tray.OnUi(() =>
        {
            using var dialog = new PairDialog(Calls.Site, TimeSpan.FromSeconds(2));
            return dialog.ShowDialog();
        });
        Assert.Equal(DialogResult.No, result);
    }

    [Fact]
    public async Task Pairing_refuses_another_origin_in_the_body_and_bad_json()
    {
        // The body names another site than the Origin header, so pairing answers origin_mismatch.
        Assert.Equal("origin_mismatch", (await _api.Send("POST", "/v1/pair", new { origin = Calls.Other })).Str("error"));
        // Handle is called directly so the body can be the single byte '{', which is not valid
        // JSON and gets 400.
        var bad = await _api.Handle(new HttpRequest
        {
            Method = "POST", Path = "/v1/pair", Query = new(), Body = "{"u8.ToArray(),
            Headers = new() { ["host"] = "127.0.0.1:18700", ["origin"] = Calls.Site },
        });
        Assert.Equal(400, bad.Status);
        // Pairing with no Origin header is refused with 403.
        Assert.Equal(403, (await _api.Send("POST", "/v1/pair", origin: null)).Status);
    }

    [Fact]
    public async Task A_job_is_seen_only_by_its_site_and_the_log_by_site_newest_first()
    {
        // Both sites get tokens; the third job is sent with the other site's origin and token, so
        // it belongs to that site.
        string a = AgentConfig.Approve(Calls.Site), b = AgentConfig.Approve(Calls.Other);
        var data = Convert.ToBase64String("^XA^XZ"u8.ToArray());
        var first = await _api.Send("POST", "/v1/print-raw", new { data, report = "first" }, token: a);
        var second = await _api.Send("POST", "/v1/print-raw", new { data, report = "second" }, token: a);
        await _api.Send("POST", "/v1/print-raw", new { data, report = "other" }, origin: Calls.Other, token: b);

        // A job is visible to its own site, but the other site's token gets 404 for it, just as an
        // unknown id does.
        var job = await _api.Send("GET", "/v1/jobs/" + first.Str("jobId"), token: a);
        Assert.Equal("spooled", job.Str("status"));
        Assert.Equal(404, (await _api.Send("GET", "/v1/jobs/" + first.Str("jobId"), origin: Calls.Other, token: b)).Status);
        Assert.Equal(404, (await _api.Send("GET", "/v1/jobs/nope", token: a)).Status);

        // limit=1 returns only this site's newest entry, the second job, even though the other
        // site's job was logged later.
        var one = (await _api.Send("GET", "/v1/logs", token: a, query: new() { ["limit"] = "1" })).Json();
        Assert.Equal(second.Str("jobId"), Assert.Single(one.EnumerateArray()).GetProperty("jobId").GetString());
        // The full log for the site holds only its own entries.
        var all = (await _api.Send("GET", "/v1/logs", token: a)).Json().EnumerateArray().ToList();
        Assert.All(all, e => Assert.Equal(Calls.Site, e.GetProperty("origin").GetString()));
        Assert.Contains(all, e => e.GetProperty("jobId").GetString() == first.Str("jobId"));
        // Waits for the Office queue to drain, so these jobs cannot show up in a later test's
        // printer output.
        Calls.Printed();
    }

    [Fact]
    public async Task Sites_are_normalised_and_a_revoked_site_is_refused()
    {
        Assert.Equal("https://shop.example", AgentConfig.NormalizeOrigin(" HTTPS://Shop.Example:443/path "));
        Assert.Equal("http://127.0.0.1:8080", AgentConfig.NormalizeOrigin("http://127.0.0.1:8080"));
        Assert.Equal("http://[::1]:3000", AgentConfig.NormalizeOrigin("http://[::1]:3000"));
        // Only http and https pass; another scheme, or a bare host name with no scheme, gives
        // null.
        Assert.Null(AgentConfig.NormalizeOrigin("ftp://shop.example"));
        Assert.Null(AgentConfig.NormalizeOrigin("shop.example"));

        var token = AgentConfig.Approve(Calls.Site);
        // A token verifies only for the exact site it was issued to, and only when it matches
        // exactly.
        Assert.False(AgentConfig.Verify(Calls.Site, token + "0"));
        Assert.False(AgentConfig.Verify(Calls.Other, token));
        // The token does not appear as plain text in the saved config file.
        Assert.DoesNotContain(token, File.ReadAllText(AppPaths.Config));
        AgentConfig.Remove(Calls.Site);
        // After removal the old token is refused with 401.
        Assert.Equal(401, (await _api.Send("GET", "/v1/printers", token: token)).Status);
    }

    [Fact]
    public void The_print_log_rotates_past_5_MB()
    {
        // Fills the log to 5*1024*1024+1 characters plus a newline, just past the limit, before
        // one entry is appended.
        Directory.CreateDirectory(AppPaths.Dir);
        File.WriteAllText(AppPaths.PrintLog, new string('x', 5 * 1024 * 1024 + 1) + "\n");
        PrintLog.Append(new PrintLogEntry(DateTimeOffset.Now, "j1", Calls.Site, null, "n", "Office", 1, 1, null, "ok"));
        // The old content moves to the .1 file and the live log starts over with only the new
        // entry, so Recent(10) returns just j1.
        Assert.True(new FileInfo(AppPaths.PrintLog + ".1").Length > 5 * 1024 * 1024);
        Assert.Equal("j1", Assert.Single(PrintLog.Recent(10)).JobId);
    }
}
