/*
 * Serves the local /v1 HTTP endpoints. Handle checks the Host header, normalizes the Origin and
 * passes the request to Route. Route answers status and pairing without a token, and every other
 * route needs a paired origin with a matching token. Pairing asks the user through IPairPrompt,
 * merges concurrent asks from one origin into a single task, and remembers a refusal for one
 * minute. Print requests pass through a static activity gate that counts running prints and blocks
 * them during an update, so the updater must call TryBeginUpdate before it starts and EndUpdate
 * after it ends. Job states live only in a capped in-memory dictionary, and every print outcome is
 * appended to PrintLog.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace CalvoNex.Agent;

/// <summary>
/// HTTP 서버 — CalvoNex 가 부르는 /v1/* 엔드포인트.
///
/// 토큰 비교가 게이트 — Origin 이 빠지면 403, 토큰이 틀리면 401 로
/// 인쇄보다 먼저 막는다.
/// </summary>
public sealed class Api
{
    /// <summary>
    /// The prompt serves both the pairing question and the notice after a print. allowPrintToFile
    /// decides whether PrintCore accepts a printToFile field at all.
    /// </summary>
    public Api(IPairPrompt prompt, bool allowPrintToFile)
    {
        _prompt = prompt;
        _allowPrintToFile = allowPrintToFile;
    }

    public const string Name = "CalvoNex Print Agent";

    public int Port { get; set; }

    // --- 활동 게이트 ---
    // TCP 연결을 몇 개 점유하나가 아니라 "지금 인쇄 중이냐"로 판정한다.

    private static readonly object ActivityGate = new();
    /// <summary>
    /// _activePrints, _updating and _lastPrintEndUtc are static, so every Api instance shares them,
    /// and they are read or written only under ActivityGate.
    /// </summary>
    private static int _activePrints;
    private static bool _updating;
    /// <summary>
    /// MinValue means no print has ended yet, so the quiet-time test in IsIdle passes right after
    /// start-up.
    /// </summary>
    private static DateTime _lastPrintEndUtc = DateTime.MinValue;
    /// <summary>
    /// How long one pairing prompt may wait for the user; it is passed to AskAsync.
    /// </summary>
    private static readonly TimeSpan PairTimeout = TimeSpan.FromSeconds(60);

    // 작업별 상태는 메모리만 — 한 세션의 인쇄 지원용이지 이력이 아님.
    private readonly ConcurrentDictionary<string, JobInfo> _jobs = new();
    // 같은 Origin 의 동시 /v1/pair 확인 창을 한 개로 모음
    private readonly ConcurrentDictionary<string, Task<bool>> _pending = new();
    /// <summary>
    /// Maps each origin the user refused to the local time until which Pair answers 403 without
    /// asking again.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _denied = new();
    private IPairPrompt _prompt;
    private bool _allowPrintToFile;

    /// <summary>런타임 버전 — SemVer 정본(InformationalVersion)에서 읽는다.</summary>
    public static readonly string Version = ReadVersion();

    private static string ReadVersion()
    {
        var a = typeof(Api).Assembly;
        string? raw = a.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion;
        if (raw is not null)
        {
            var semver = SemVer.Parse(raw);
            if (semver is not null) return semver.ToString();
        }
        // fallback: 어셈블리 버전의 Major.Minor.Build — SemVer 가 없으면
        var v = a.GetName().Version;
        return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    /// <summary>연결 수가 아니라 뜻으로 판정한다(업로드도 긴 연결이므로).</summary>
    public static bool IsIdle(TimeSpan quiet)
    {
        // Idle means no print is running, no update is in progress, and at least quiet has passed
        // since the last print ended. With quiet of 30 seconds, a print that ended 10 seconds ago
        // keeps this false.
        lock (ActivityGate)
            return _activePrints == 0 && !_updating
                && DateTime.UtcNow - _lastPrintEndUtc >= quiet;
    }

    /// <summary>
    /// 갱신 직전에 호출한다. 인쇄 중이면 거부 — 순서가 중요:
    /// IsIdle 확인과 갱신 시작이 따로면 그 틈에 인쇄가 시작될 수 있다.
    /// </summary>
    public static bool TryBeginUpdate()
    {
        lock (ActivityGate)
        {
            // Refuses while any print is counted or another update already holds the flag, so only
            // one caller can own the update. A true result must be followed by EndUpdate, or Print
            // keeps answering 503.
            if (_activePrints > 0 || _updating) return false;
            _updating = true;
            return true;
        }
    }

    public static void EndUpdate()
    {
        // Clearing the flag lets Print accept jobs again; the print counter is left untouched.
        lock (ActivityGate) _updating = false;
    }

    public async Task<HttpResponse> Handle(HttpRequest req)
    {
        // DNS rebinding 방어: Host 가 자기 자신이 아니면 출처가 어떻든 거부
        string host = req.Header("host") ?? "";
        // Only the three loopback spellings with the exact port pass. Any other host, or the right
        // host with another port or no port, gets 421 before any Origin or token check.
        if (host != $"127.0.0.1:{Port}" && host != $"localhost:{Port}"
                                        && host != $"[::1]:{Port}")
            return Error(421, "bad_host", "허용되지 않는 Host 입니다.");

        // 원본은 보낸 그대로 돌려준다 — 정규화된 값을 돌려주면 브라우저의 Origin
        // 대조가 어긋나 막힘. 정규화는 등록 파일 키 조회용.
        string? rawOrigin = req.Header("origin");
        // The normalized origin is the key for pairing, token checks and job ownership. The raw
        // header is kept only to echo back.
        string? origin = AgentConfig.NormalizeOrigin(rawOrigin);
        var res = await Route(req, origin);
        // CORS headers are added only when an Origin was sent and it normalizes, and this holds
        // for error responses from Route too, so the page can read the error body.
        if (rawOrigin is not null && origin is not null)
        {
            res.Headers["Access-Control-Allow-Origin"] = rawOrigin; // 단일 출처 반사
            res.Headers["Vary"] = "Origin";
        }
        return res;
    }

    private async Task<HttpResponse> Route(HttpRequest req, string? origin)
    {
        // Preflight is answered for any path without a token check, because browsers send
        // preflight without custom headers. The allowed headers include the token header, so later
        // requests may carry it.
        if (req.Method == "OPTIONS")
        {
            var r = new HttpResponse { Status = 204 };
            r.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
            r.Headers["Access-Control-Allow-Headers"] = "content-type, x-calvonex-token";
            r.Headers["Access-Control-Allow-Private-Network"] = "true";
            r.Headers["Access-Control-Max-Age"] = "600";
            return r;
        }

        // Trailing slashes are dropped, so /v1/status/ matches /v1/status.
        string path = req.Path.TrimEnd('/');
        string? token = req.Header("x-calvonex-token");

        // 상태만이 인증 없이 응답한다 — CalvoNex 가 페어링 전에 설치를 확인
        if (req.Method == "GET" && path == "/v1/status")
        {
            var u = Updater.Instance;
            // paired tells the page whether this origin and token already verify, so it knows
            // whether to call /v1/pair. The update fields are null when no Updater instance
            // exists.
            return Ok(new Dictionary<string, object?>
            {
                ["name"]            = Name,
                ["version"]         = Version,
                ["port"]            = Port,
                ["paired"]          = AgentConfig.Verify(origin, token),
                // 상점 CalvoNex 가 "새 버전이 있어요" 를 띄우는 근거
                ["updateAvailable"] = u?.UpdateAvailable,
                ["latestVersion"]   = u?.State.LatestVersion,
                ["outdated"]        = u?.Outdated ?? false,
            });
        }
        // Pairing must work without a token because it is how a token is obtained; Pair does its
        // own Origin checks.
        if (req.Method == "POST" && path == "/v1/pair")
            return await Pair(req, origin);

        if (!path.StartsWith("/v1/"))
            return Error(404, "not_found", "없는 주소입니다.");

        // From here on, every /v1 route needs a normalized Origin plus a token that AgentConfig
        // accepts for that origin.
        if (origin is null)
            return Error(403, "origin_required", "Origin 헤더가 필요합니다.");
        if (!AgentConfig.Verify(origin, token))
            return Error(401, "not_paired", "이 사이트는 아직 허용되지 않았습니다. 먼저 /v1/pair 를 호출하세요.");

        AgentConfig.Touch(origin);

        switch (req.Method, path)
        {
            case ("GET", "/v1/printers"):
                // Printer listing runs on the thread pool, so the handler awaits instead of
                // blocking while the printers are enumerated.
                return Ok(await Task.Run(() => Printers.List()));
            case ("POST", "/v1/print"):
                return await Print(req, origin);
            case ("POST", "/v1/print-raw"):
                return await Print(req, origin, raw: true);
            case ("GET", "/v1/logs"):
                {
                    // A missing or non-numeric limit gives 50, and any number is clamped to
                    // 1..1000, so limit=0 returns at most one entry and limit=5000 at most 1000.
                    // The caller's origin is passed along with the limit.
                    int limit = req.Query.TryGetValue("limit", out string? l) && int.TryParse(l, out int n) ? n : 50;
                    return Ok(PrintLog.Recent(Math.Clamp(limit, 1, 1000), origin));
                }
        }
        if (req.Method == "GET" && path.StartsWith("/v1/jobs/"))
        {
            string id = path["/v1/jobs/".Length..];
            // A job is visible only to the origin that created it. Another paired site asking for
            // the same id gets the same 404 as for an unknown id.
            return _jobs.TryGetValue(id, out var j) && j.Origin == origin
                ? Ok(j)
                : Error(404, "job_not_found", "없는 작업입니다.");
        }
        return Error(404, "not_found", "없는 주소입니다.");
    }

    private async Task<HttpResponse> Pair(HttpRequest req, string? origin)
    {
        // The body is optional and an empty body skips parsing. A body that is not valid JSON is
        // refused with 400 even before the Origin check.
        string? bodyOrigin = null;
        try
        {
            if (req.Body.Length > 0)
            {
                using var doc = JsonDocument.Parse(req.Body);
                if (doc.RootElement.TryGetProperty("origin", out var o)) bodyOrigin = o.GetString();
            }
        }
        // InvalidOperationException: the body is not an object, or its origin is not a string.
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return Error(400, "bad_json", "JSON 이 잘못됐습니다."); }

        if (origin is null)
            return Error(403, "origin_required", "Origin 헤더가 필요합니다.");
        // A body origin, when given, must normalize to the header's value, so a page cannot ask to
        // pair an origin other than its own.
        if (bodyOrigin is not null && AgentConfig.NormalizeOrigin(bodyOrigin) != origin)
            return Error(400, "origin_mismatch", "origin 이 요청 출처와 다릅니다.");

        // 거부한 사이트는 잠깐 동안 질문하지 않는다 — 악성 페이지가 확인 창으로 괴롭히는 것 방지
        if (_denied.TryGetValue(origin, out var until) && until > DateTimeOffset.Now)
            return Error(403, "denied", "사용자가 이 사이트의 인쇄를 거부했습니다. 잠시 후 다시 시도하세요.");

        // 한 번에 한 사이트의 확인 창만 — 다른 사이트의 대기를 가로채지 않게 한다.
        // A second request from the same origin while its prompt is open gets the same task, and
        // so the same answer, instead of another window. The lock makes the check and the add one
        // step, so two requests at the same moment cannot both open a window.
        Task<bool> task;
        lock (_pending)
        {
            if (_pending.Count > 0 && !_pending.ContainsKey(origin))
                return Error(429, "busy", "다른 사이트의 허용 요청을 기다리는 중입니다.");
            task = _pending.GetOrAdd(origin, _ => _prompt.AskAsync(origin, PairTimeout));
        }
        bool approved;
        // The entry is removed whether the prompt returns or throws, so the next pair request asks
        // the user again.
        try { approved = await task; }
        finally { _pending.TryRemove(origin, out _); }

        if (!approved)
        {
            // Any false result blocks new prompts for this origin for one minute, and requests in
            // that minute get 403 without a window.
            _denied[origin] = DateTimeOffset.Now.AddMinutes(1);
            return Error(403, "denied", "사용자가 허용하지 않았습니다.");
        }
        // The token from Approve is returned with the normalized origin; later requests present it
        // in the x-calvonex-token header.
        return Ok(new { token = AgentConfig.Approve(origin), origin });
    }

    /// <summary>
    /// 인쇄가 진행되는 동안은 활동으로 친다. 그리고 갱신과 겹칠 수 없게 한다:
    /// 둘을 같은 잠금으로 직렬화해야 틈이 안 생긴다.
    /// </summary>
    private async Task<HttpResponse> Print(HttpRequest req, string origin, bool raw = false)
    {
        // Checking _updating and raising the count under the same lock closes the gap with
        // TryBeginUpdate. Either the update already started and this request gets 503, or the
        // count is raised and TryBeginUpdate refuses.
        lock (ActivityGate)
        {
            if (_updating) return Error(503, "updating", "인쇄 프로그램을 업데이트하는 중입니다. 잠시 후 다시 시도하세요.");
            _activePrints++;
        }
        try { return raw ? await PrintRawCore(req, origin) : await PrintCore(req, origin); }
        finally
        {
            // Runs on every exit path, including early error returns from the core methods, so the
            // count cannot stay raised and IsIdle measures quiet time from the latest finish.
            lock (ActivityGate) { _activePrints--; _lastPrintEndUtc = DateTime.UtcNow; }
        }
    }

    private async Task<HttpResponse> PrintCore(HttpRequest req, string origin)
    {
        PrintRequestBody? body;
        try { body = JsonSerializer.Deserialize<PrintRequestBody>(req.Body, Json.Opts); }
        catch (JsonException) { return Error(400, "bad_json", "JSON 이 잘못됐습니다."); }
        if (string.IsNullOrEmpty(body?.Pdf))
            return Error(400, "pdf_required", "pdf (base64) 가 필요합니다.");

        byte[] pdfBytes;
        try
        {
            string b64 = body.Pdf!;                        // "data:application/pdf;base64," 접두 허용
            // A string with the data: prefix is cut at its first comma and only the part after it
            // is decoded. A string without that prefix is decoded whole.
            int comma = b64.StartsWith("data:") ? b64.IndexOf(',') : -1;
            pdfBytes = Convert.FromBase64String(comma >= 0 ? b64[(comma + 1)..] : b64);
        }
        catch (FormatException) { return Error(400, "bad_base64", "pdf 가 올바른 base64 가 아닙니다."); }

        // A missing duplex is allowed; otherwise only none, long or short pass.
        if (body.Duplex is not null and not "none" and not "long" and not "short")
            return Error(400, "bad_duplex", "duplex 는 none, long, short 중 하나입니다.");

        // Any printToFile value is refused unless the agent was started with print-to-file
        // allowed.
        if (body.PrintToFile is not null && !_allowPrintToFile)
            return Error(403, "print_to_file_disabled", "printToFile 은 시험 모드(--allow-print-to-file)에서만 쓸 수 있습니다.");

        var cfg = AgentConfig.Current;
        // The printer falls back from the request, to the configured default, to the system
        // default. If all are null, the check below fails with printer_not_found.
        string? printer = body.Printer ?? cfg.DefaultPrinter ?? Printers.SystemDefault();
        // Twelve hex characters of a new GUID form the job id used in the job table, the log and
        // the response.
        string jobId = Guid.NewGuid().ToString("N")[..12];
        // A missing copies value means 1, and values outside the range are clamped, so 0 becomes 1
        // and 5000 becomes 999.
        int copies = Math.Clamp(body.Copies ?? 1, 1, 999);

        // Builds a log entry from the shared request fields. The p parameter overrides the
        // printer, because PrintAsync reports the printer it actually used.
        PrintLogEntry Log(string result, int pages, string? err = null, string? p = null) =>
            new(DateTimeOffset.Now, jobId, origin, body.Report, body.JobName,
                p ?? printer, copies, pages, body.User, result, err);

        if (printer is null || !Printers.Exists(printer))
        {
            PrintLog.Append(Log("failed", 0, "printer_not_found"));
            return Error(404, "printer_not_found", $"프린터를 찾을 수 없습니다: {printer ?? "(기본 프린터 없음)"}");
        }

        // 가상 프린터 차단. 요청 플래그나 설정 중 하나라도 켜져 있으면 막는다.
        if ((body.BlockVirtual == true || cfg.AlwaysBlockVirtual) && Printers.IsVirtual(printer))
        {
            PrintLog.Append(Log("blocked", 0, "virtual_printer_blocked"));
            return Error(403, "virtual_printer_blocked", $"가상 프린터로는 인쇄할 수 없습니다: {printer}");
        }

        // The job is stored as printing before spooling, so a poll on /v1/jobs/{id} during
        // PrintAsync sees it in progress.
        var job = new JobInfo(jobId, "printing", printer, 0, copies, DateTimeOffset.Now, null, null, origin);
        _jobs[jobId] = job;
        TrimJobs();

        try
        {
            var outcome = await PdfPrinter.PrintAsync(pdfBytes, new PrintOptions
            {
                Printer = printer,
                Copies = copies,
                Duplex = body.Duplex,
                Paper = body.Paper,
                Tray = body.Tray,
                Color = body.Color,
                JobName = !string.IsNullOrWhiteSpace(body.JobName) ? body.JobName! : (body.Report ?? "CalvoNex"),
                Dpi = body.Dpi,
                PrintToFile = body.PrintToFile,
            });

            // 성공·실패 모두 로그 — PDF 내용은 저장하지 않는다(PrintLog 참고)
            _jobs[jobId] = job with { Status = "spooled", Pages = outcome.Pages, Finished = DateTimeOffset.Now };
            PrintLog.Append(Log("ok", outcome.Pages, p: outcome.Printer));
            // The user is notified only after a successful spool.
            _prompt.Notify($"{body.Report ?? body.JobName ?? "문서"} {outcome.Pages}쪽 × {copies}부 → {outcome.Printer}");
            return Ok(new { ok = true, jobId, pages = outcome.Pages, printer = outcome.Printer });
        }
        catch (PrintException pe)
        {
            _jobs[jobId] = job with { Status = "failed", Finished = DateTimeOffset.Now, Error = pe.Code };
            // 실패도 기록한다
            PrintLog.Append(Log("failed", 0, pe.Code));
            // invalid_pdf and empty_pdf count as a problem with the submitted PDF and get 422;
            // every other PrintException code gets 400.
            bool client = pe.Code is "invalid_pdf" or "empty_pdf";
            return Error(client ? 422 : 400, pe.Code, pe.Message, jobId);
        }
        catch (Exception ex)
        {
            // Any other exception becomes 502 with its message, and the job id goes in the
            // response so the caller can look the job up.
            _jobs[jobId] = job with { Status = "failed", Finished = DateTimeOffset.Now, Error = "print_failed" };
            PrintLog.Append(Log("failed", 0, "print_failed: " + ex.Message));
            return Error(502, "print_failed", $"인쇄하지 못했습니다: {ex.Message}", jobId);
        }
    }

    /// <summary>
    /// v1.2 — RAW 인쇄. 라벨 프린터(ZPL)·POS(ESC/POS) 용.
    /// 프린터 명령 언어 바이트를 렌더링 없이 Windows 스풀러로 그대로 전달한다(RAW 모드).
    ///
    /// 프린터에 바이트를 그대로 명령하므로 가상 프린터는 설정과 무관하게
    /// 항상 차단하고, 데이터는 16MB 까지만 받는다.
    /// </summary>
    private async Task<HttpResponse> PrintRawCore(HttpRequest req, string origin)
    {
        RawPrintRequestBody? body;
        try { body = JsonSerializer.Deserialize<RawPrintRequestBody>(req.Body, Json.Opts); }
        catch (JsonException) { return Error(400, "bad_json", "JSON 이 잘못됐습니다."); }
        if (string.IsNullOrEmpty(body?.Data))
            return Error(400, "data_required", "data (base64) 가 필요합니다.");

        byte[] data;
        // Unlike the PDF route, no data: prefix is stripped here, so raw data must be plain
        // base64.
        try { data = Convert.FromBase64String(body.Data); }
        catch (FormatException) { return Error(400, "bad_base64", "data 가 올바른 base64 가 아닙니다."); }
        // The limit applies to decoded bytes: 16 * 1024 * 1024 = 16,777,216 is accepted, and one
        // byte more gives 413.
        if (data.Length > 16 * 1024 * 1024)
            return Error(413, "too_large", "data 는 16MB 까지입니다.");

        var cfg = AgentConfig.Current;
        string? printer = body.Printer ?? cfg.DefaultPrinter ?? Printers.SystemDefault();
        string jobId = Guid.NewGuid().ToString("N")[..12];
        int copies = Math.Clamp(body.Copies ?? 1, 1, 999);
        // The job name is worked out once, so the log, the spooler and the notice all use the same
        // value.
        string jobName = !string.IsNullOrWhiteSpace(body.JobName) ? body.JobName! : (body.Report ?? "CalvoNex");

        // Raw jobs are always logged with 0 pages because the data is never rendered.
        PrintLogEntry Log(string result, string? err = null) =>
            new(DateTimeOffset.Now, jobId, origin, body.Report, jobName,
                printer, copies, 0, body.User, result, err);

        if (printer is null || !Printers.Exists(printer))
        {
            PrintLog.Append(Log("failed", "printer_not_found"));
            return Error(404, "printer_not_found", $"프린터를 찾을 수 없습니다: {printer ?? "(기본 프린터 없음)"}");
        }
        if (Printers.IsVirtual(printer))
        {
            PrintLog.Append(Log("blocked", "virtual_printer_blocked"));
            return Error(403, "virtual_printer_blocked", $"가상 프린터로는 RAW 인쇄를 할 수 없습니다: {printer}");
        }

        var job = new JobInfo(jobId, "printing", printer, 0, copies, DateTimeOffset.Now, null, null, origin);
        _jobs[jobId] = job;
        TrimJobs();

        try
        {
            await RawPrinter.SendAsync(printer, data, copies, jobName);

            _jobs[jobId] = job with { Status = "spooled", Finished = DateTimeOffset.Now };
            PrintLog.Append(Log("ok"));
            _prompt.Notify($"{body.Report ?? jobName} (RAW {data.Length:N0} bytes) × {copies} → {printer}");
            // The response keeps the same shape as a PDF print, with pages always 0.
            return Ok(new { ok = true, jobId, pages = 0, printer });
        }
        catch (Exception ex)
        {
            _jobs[jobId] = job with { Status = "failed", Finished = DateTimeOffset.Now, Error = "print_failed" };
            PrintLog.Append(Log("failed", "print_failed: " + ex.Message));
            return Error(502, "print_failed", $"인쇄하지 못했습니다: {ex.Message}", jobId);
        }
    }

    /// <summary>
    /// Keeps at most 500 jobs by removing the oldest by creation time; with 503 entries, the three
    /// earliest are removed.
    /// </summary>
    private void TrimJobs()
    {
        if (_jobs.Count <= 500) return;
        foreach (var old in _jobs.Values.OrderBy(j => j.Created).Take(_jobs.Count - 500))
            _jobs.TryRemove(old.JobId, out _);
    }

    /// <summary>
    /// Success bodies use the same Json.Opts as request parsing, so property naming matches in both
    /// directions.
    /// </summary>
    public static HttpResponse Ok(object body) => new()
    {
        Status = 200,
        Body = JsonSerializer.SerializeToUtf8Bytes(body, Json.Opts),
        Headers = { ["Content-Type"] = "application/json; charset=utf-8" },
    };

    /// <summary>
    /// Every failure has the same shape: ok false, a stable error code for code to branch on, a
    /// message for the user, and jobId only when a job was created.
    /// </summary>
    public static HttpResponse Error(int status, string code, string message, string? jobId = null) => new()
    {
        Status = status,
        Body = JsonSerializer.SerializeToUtf8Bytes(new { ok = false, error = code, message, jobId }, Json.Opts),
        Headers = { ["Content-Type"] = "application/json; charset=utf-8" },
    };
}
