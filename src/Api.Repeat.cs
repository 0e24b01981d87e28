using System.Reflection;
using System.Text.Json;

namespace CalvoNex.Agent;

/// <summary>로컬 HTTP API. 라우팅과 핸들러만 담는다.</summary>
public sealed class Api
{
    public const string Name = "CalvoNex Print Agent";
    /// <summary>
    /// Computed once per process from the assembly attributes; every /v1/status response reports
    /// this same string.
    /// </summary>
    public static readonly string Version = ReadVersion();

    /// <summary>InformationalVersion 을 SemVer 로 읽고, 읽지 못하면 어셈블리 버전을 쓴다.</summary>
    private static string ReadVersion()
    {
        var a = typeof(Api).Assembly;

        var infoV = a.GetCustomAttributes<AssemblyInformationalVersionAttribute>()
            .Select(x => x.InformationalVersion).FirstOrDefault();
        // An informational version that does not parse as SemVer falls through to the assembly
        // version rather than being returned raw.
        if (infoV != null && SemVer.Parse(infoV) is { } v) return v.ToString();

        var n = a.GetName().Version;
        return n == null ? "0.0.0" : $"{n.Major}.{n.Minor}.{n.Build}";
    }

    private readonly IPairPrompt _prompt;

    public int Port { get; set; }

    private readonly bool _allowPrintToFile;

    /// <summary>
    /// One static lock guards _activePrints, _updating and _lastPrintEndUtc together, so the
    /// updater and print handlers always see a consistent triple.
    /// </summary>
    private static readonly object ActivityGate = new();

    private static int _activePrints;
    private static bool _updating;
    /// <summary>
    /// MinValue makes the quiet-period test pass at startup, before any print has finished.
    /// </summary>
    private static DateTime _lastPrintEndUtc = DateTime.MinValue;

    private static readonly TimeSpan PairTimeout = TimeSpan.FromSeconds(60);

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, JobInfo> _jobs = new();

    // origin → 진행 중인 승인 대화상자 Task. 같은 사이트의 동시 /v1/pair 가 대화상자를 여러 번 띄우지 않도록 한다.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Task<bool>> _pending = new();
    /// <summary>
    /// Origin to the time until which a new pair prompt for it is refused.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> _denied = new();

    public Api(IPairPrompt prompt, bool allowPrintToFile) { _prompt = prompt; _allowPrintToFile = allowPrintToFile; }

    // ── 업데이트와 인쇄의 조율 ────────────────────────────────────────────────

    /// <summary>인쇄 중이 아니고, 업데이트 중도 아니며, 마지막 인쇄 뒤로 quiet 만큼 지났는지.</summary>
    public static bool IsIdle(TimeSpan quiet)
    {
        lock (ActivityGate)
            return _activePrints == 0 && !_updating && DateTime.UtcNow - _lastPrintEndUtc >= quiet;
    }

    /// <summary>인쇄 중이 아니면 업데이트 중으로 표시하고 true 를 돌려준다.</summary>
    public static bool TryBeginUpdate()
    {
        lock (ActivityGate)
        {
            // Refuses while a print is counted or another update already holds the flag; the
            // caller must call EndUpdate only after a true result.
            if (_activePrints > 0 || _updating) return false;
            _updating = true;
            return true;
        }
    }

    public static void EndUpdate()
    {
        lock (ActivityGate) _updating = false;
    }

    // ─────────────────────────────────────────────────────────────────────────────

    public async Task<HttpResponse> Handle(HttpRequest req)
    {
        // DNS 리바인딩 방어: 어떤 Host 로 왔든 정식 주소만 받아들인다.
        var host = req.Header("host") ?? "";
        // Exact string match including the port, so a Host such as "localhost" without a port or
        // with another port is rejected.
        if (host != $"127.0.0.1:{Port}" && host != $"localhost:{Port}" && host != $"[::1]:{Port}")
            return Error(421, "bad_host", "허용되지 않는 Host 입니다.");

        // Origin 은 '있을 때' 쓰고 '없을 때' 화이트리스트하지 않는다:
        // Origin 없는 요청은 브라우저만 만들 수 있는데, 브라우저는 교차 출처 POST/OPTIONS 에 항상 Origin 을 붙인다.
        var rawOrigin = req.Header("origin");
        // A header that does not normalize yields null, and then no CORS headers are added below.
        var origin = AgentConfig.NormalizeOrigin(rawOrigin);

        var res = await Route(req, origin);

        if (rawOrigin is not null && origin is not null)
        {
            // The raw header is echoed, not the normalized form, because browsers compare
            // Access-Control-Allow-Origin byte for byte with the Origin they sent.
            res.Headers["Access-Control-Allow-Origin"] = rawOrigin;
            res.Headers["Vary"] = "Origin";
        }
        return res;
    }

    private async Task<HttpResponse> Route(HttpRequest req, string? origin)
    {
        // Preflight is answered before any pairing check; browsers send preflight without the
        // custom token header.
        if (req.Method == "OPTIONS")
            return new HttpResponse
            {
                Status = 204,
                Headers =
                {
                    ["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS",
                    ["Access-Control-Allow-Headers"] = "content-type, x-calvonex-token",
                    ["Access-Control-Allow-Private-Network"] = "true",   // https 공개 페이지 → http 127.0.0.1 preflight
                    ["Access-Control-Max-Age"] = "600",
                },
            };

        // Trailing slashes are dropped so "/v1/status/" routes the same as "/v1/status".
        var path = req.Path.TrimEnd('/');
        var token = req.Header("x-calvonex-token");

        switch (req.Method, path)
        {
            // Status and pair are reachable without a token; status only reports whether the
            // origin and token pair is valid.
            case ("GET", "/v1/status"):
                var upd = Updater.Instance;
                return Ok(new Dictionary<string, object?>
                {
                    ["name"] = Name,
                    ["version"] = Version,
                    ["port"] = Port,
                    ["paired"] = AgentConfig.Verify(origin, token),
                    ["updateAvailable"] = upd?.UpdateAvailable,
                    ["latestVersion"] = upd?.State.LatestVersion,
                    ["outdated"] = upd?.Outdated ?? false,
                });

            case ("POST", "/v1/pair"):
                return await Pair(req, origin);
        }

        if (!path.StartsWith("/v1/")) return Error(404, "not_found", "없는 주소입니다.");
        if (origin is null) return Error(403, "origin_required", "Origin 헤더가 필요합니다.");
        if (!AgentConfig.Verify(origin, token))
            return Error(401, "not_paired", "이 사이트는 아직 허용되지 않았습니다. 먼저 /v1/pair 를 호출하세요.");
        // Only requests that passed verification update the origin's record.
        AgentConfig.Touch(origin);

        switch (req.Method, path)
        {
            case ("GET", "/v1/printers"):
                return Ok(await Task.Run(Printers.List));   // 원격 프린터는 질의가 멈출 수 있다. 동기로 두면 모든 요청이 막힌다

            case ("POST", "/v1/print"):
                return await Print(req, origin);

            case ("GET", "/v1/logs"):
            {
                // A missing or non-numeric limit becomes 50; the clamp keeps it within 1 to 1000.
                var raw = req.Query.TryGetValue("limit", out var l) && int.TryParse(l, out var n) ? n : 50;
                return Ok(PrintLog.Recent(Math.Clamp(raw, 1, 1000), origin));
            }
        }

        if (req.Method == "GET" && path.StartsWith("/v1/jobs/"))
        {
            var id = path["/v1/jobs/".Length..];
            // 다른 사이트의 인쇄 상태는 조회하지 않는다. 상태에는 오류·쪽 수가 들어 있다.
            return _jobs.TryGetValue(id, out var j) && j.Origin == origin ? Ok(j) : Error(404, "job_not_found", "없는 작업입니다.");
        }

        return Error(404, "not_found", "없는 주소입니다.");
    }

    // ── /v1/pair ──────────────────────────────────────────────────────────────

    private async Task<HttpResponse> Pair(HttpRequest req, string? origin)
    {
        string? claimed;
        try
        {
            // An empty body is treated as "{}", so pairing without a body is allowed and claimed
            // stays null.
            using var doc = JsonDocument.Parse(req.Body.Length == 0 ? "{}"u8.ToArray() : req.Body);
            claimed = doc.RootElement.TryGetProperty("origin", out var o) ? o.GetString() : null;
        }
        // InvalidOperationException: the body is not an object, or its origin is not a string.
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return Error(400, "bad_json", "JSON 이 잘못됐습니다."); }

        if (origin is null) return Error(403, "origin_required", "Origin 헤더가 필요합니다.");
        // A body origin is optional, but when given it must normalize to the same value as the
        // Origin header.
        if (claimed is not null && AgentConfig.NormalizeOrigin(claimed) != origin)
            return Error(400, "origin_mismatch", "origin 이 요청 출처와 다릅니다.");

        // 방금 거부했으면 잠깐 다시 묻지 않는다 — 레이블을 바꿔 대화상자를 계속 띄우는 공격을 막는다.
        if (_denied.TryGetValue(origin, out var until) && until > DateTimeOffset.Now)
            return Error(403, "denied", "사용자가 이 사이트의 인쇄를 거부했습니다. 잠시 후 다시 시도하세요.");

        // Only one site may have a prompt open at a time; the same site joins its own pending
        // prompt. The lock makes the check and the add one step, so GetOrAdd runs its factory once
        // and hands every concurrent caller for this origin the same Task: one dialog answers all.
        Task<bool> ask;
        lock (_pending)
        {
            if (_pending.Count > 0 && !_pending.ContainsKey(origin))
                return Error(429, "busy", "다른 사이트의 허용 요청을 기다리는 중입니다.");
            ask = _pending.GetOrAdd(origin, o => _prompt.AskAsync(o, PairTimeout));
        }
        bool ok;
        try { ok = await ask; }
        finally { _pending.TryRemove(origin, out _); }

        if (!ok)
        {
            // A refusal or timeout blocks re-asking this origin for one minute.
            _denied[origin] = DateTimeOffset.Now.AddMinutes(1);
            return Error(403, "denied", "사용자가 허용하지 않았습니다.");
        }

        return Ok(new { token = AgentConfig.Approve(origin), origin });
    }

    // ── /v1/print ─────────────────────────────────────────────────────────────

    private async Task<HttpResponse> Print(HttpRequest req, string origin)
    {
        // 업데이트 중이면 받지 않는다. 받은 인쇄는 세어 두어 끝날 때까지 업데이트가 시작되지 않게 한다.
        lock (ActivityGate)
        {
            // Rejected before counting, so a refused request never touches _activePrints or the
            // last print time.
            if (_updating) return Error(503, "updating", "인쇄 프로그램을 업데이트하는 중입니다. 잠시 후 다시 시도하세요.");
            _activePrints++;
        }

        // The finally undoes the count even on exceptions, otherwise TryBeginUpdate would stay
        // blocked forever.
        try { return await PrintCore(req, origin); }
        finally
        {
            lock (ActivityGate)
            {
                _activePrints--;
                // Any finished request, failed or not, restarts the quiet period checked by
                // IsIdle.
                _lastPrintEndUtc = DateTime.UtcNow;
            }
        }
    }

    // ─────────────────────────────────────────────────────────────────────────────

    private async Task<HttpResponse> PrintCore(HttpRequest req, string origin)
    {
        PrintRequestBody? b;
        try { b = JsonSerializer.Deserialize<PrintRequestBody>(req.Body, Json.Opts); }
        catch (JsonException) { return Error(400, "bad_json", "JSON 이 잘못됐습니다."); }

        if (string.IsNullOrEmpty(b?.Pdf)) return Error(400, "pdf_required", "pdf (base64) 가 필요합니다.");

        // data: URI 접두를 떼고 base64 를 푼다.
        byte[] pdf;
        try
        {
            var d = b.Pdf!;
            // For "data:application/pdf;base64,XXXX" only the text after the first comma is
            // decoded; without the prefix the whole string is.
            var i = d.StartsWith("data:") ? d.IndexOf(',') : -1;
            pdf = Convert.FromBase64String(i >= 0 ? d[(i + 1)..] : d);
        }
        catch (FormatException) { return Error(400, "bad_base64", "pdf 가 올바른 base64 가 아닙니다."); }

        if (b.Duplex is not (null or "none" or "long" or "short"))
            return Error(400, "bad_duplex", "duplex 는 none, long, short 중 하나입니다.");
        if (b.PrintToFile is not null && !_allowPrintToFile)
            return Error(403, "print_to_file_disabled", "printToFile 은 시험 모드(--allow-print-to-file)에서만 쓸 수 있습니다.");

        var cfg = AgentConfig.Current;
        // 프린터: 요청 → 설정의 기본 → 시스템 기본.
        var printer = b.Printer ?? cfg.DefaultPrinter ?? Printers.SystemDefault();
        // First 12 hex digits of a new GUID, e.g. "3f2a9c01b7de".
        var jobId = Guid.NewGuid().ToString("N")[..12];
        // Missing copies means 1; values outside 1 to 999 are clamped, not rejected.
        var copies = Math.Clamp(b.Copies ?? 1, 1, 999);

        // 인쇄 기록 한 줄. p 를 주지 않으면 요청에서 정한 프린터를 적는다.
        PrintLogEntry Entry(string result, int pages, string? err = null, string? p = null)
            => new(DateTimeOffset.Now, jobId, origin, b!.Report, b.JobName,
                p ?? printer, copies, pages, b.User, result, err);

        if (printer is null || !Printers.Exists(printer))
        {
            PrintLog.Append(Entry("failed", 0, "printer_not_found"));
            return Error(404, "printer_not_found", $"프린터를 찾을 수 없습니다: {printer ?? "(기본 프린터 없음)"}");
        }
        // Either the request flag or the always-block setting blocks a virtual printer.
        if ((b.BlockVirtual == true || cfg.AlwaysBlockVirtual) && Printers.IsVirtual(printer))
        {
            PrintLog.Append(Entry("blocked", 0, "virtual_printer_blocked"));
            return Error(403, "virtual_printer_blocked", $"가상 프린터로는 인쇄할 수 없습니다: {printer}");
        }

        var job = new JobInfo(jobId, "printing", printer, 0, copies, DateTimeOffset.Now, null, null, origin);
        // The job is visible as "printing" before the spool call, so /v1/jobs can report it while
        // printing runs.
        _jobs[jobId] = job;
        TrimJobs();

        try
        {
            var r = await PdfPrinter.PrintAsync(pdf, new PrintOptions
            {
                Printer = printer,
                Copies = copies,
                JobName = string.IsNullOrWhiteSpace(b.JobName) ? b.Report ?? "CalvoNex" : b.JobName!,
                Duplex = b.Duplex,
                Paper = b.Paper,
                Tray = b.Tray,
                Color = b.Color,
                Dpi = b.Dpi,
                PrintToFile = b.PrintToFile,
            });
            // Records are immutable; each state change replaces the entry with a copy.
            _jobs[jobId] = job with { Status = "spooled", Pages = r.Pages, Finished = DateTimeOffset.Now };
            PrintLog.Append(Entry("ok", r.Pages, p: r.Printer));
            _prompt.Notify($"{b.Report ?? b.JobName ?? "문서"} {r.Pages}쪽 × {copies}부 → {r.Printer}");
            return Ok(new { accepted = true, jobId, pages = r.Pages, printer = r.Printer });
        }
        catch (PrintException pe)
        {
            _jobs[jobId] = job with { Status = "failed", Finished = DateTimeOffset.Now, Error = pe.Code };
            PrintLog.Append(Entry("failed", 0, pe.Code));
            // PDF content errors map to 422, other print option errors to 400; the jobId is
            // returned so the caller can query the job.
            return Error(pe.Code is "invalid_pdf" or "empty_pdf" ? 422 : 400, pe.Code, pe.Message, jobId);
        }
        catch (Exception ex)
        {
            _jobs[jobId] = job with { Status = "failed", Finished = DateTimeOffset.Now, Error = "print_failed" };
            PrintLog.Append(Entry("failed", 0, "print_failed: " + ex.Message));
            return Error(502, "print_failed", "인쇄하지 못했습니다: " + ex.Message, jobId);
        }
    }

    private void TrimJobs()
    {
        if (_jobs.Count <= 500) return;
        // Keeps the 500 most recent by creation time; the older surplus is removed.
        foreach (var j in _jobs.Values.OrderBy(j => j.Created).Take(_jobs.Count - 500)) _jobs.TryRemove(j.JobId, out _);
    }

    // ── 응답 도우미 ───────────────────────────────────────────────────────────

    public static HttpResponse Ok(object body) => new()
    {
        Status = 200,
        Body = JsonSerializer.SerializeToUtf8Bytes(body, Json.Opts),
        Headers = { ["Content-Type"] = "application/json; charset=utf-8" },
    };

    public static HttpResponse Error(int status, string code, string message, string? jobId = null) => new()
    {
        Status = status,
        Body = JsonSerializer.SerializeToUtf8Bytes(new { accepted = false, jobId, error = new { code, message } }, Json.Opts),
        Headers = { ["Content-Type"] = "application/json; charset=utf-8" },
    };
}
