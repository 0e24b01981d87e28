// CalvoNex Print Agent — 사용자 세션에서 도는 트레이 인쇄 도우미
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CalvoNex.Agent;

/// <summary>TCP 기반 최소 HTTP/1.1 서버. 요청 1건당 연결 1개(Connection: close).</summary>
public sealed class HttpServer : IDisposable
{
    /// <summary>
    /// Assigned by Start only after a port binds; AcceptLoop dereferences it, so the loop is
    /// launched only after this assignment.
    /// </summary>
    private TcpListener? _listener;
    /// <summary>
    /// Called once per parsed request from Serve; an HttpError it throws becomes an error response
    /// with that status, and any other exception becomes a 500.
    /// </summary>
    private readonly Func<HttpRequest, Task<HttpResponse>> _handler;
    /// <summary>
    /// Cancelled by Dispose; the accept loop and every connection's linked timeout observe it.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// The port that actually bound; 0 until Start succeeds.
    /// </summary>
    public int Port { get; private set; }

    /// <summary>
    /// 64 MiB, i.e. 67,108,864 bytes; Read rejects a larger Content-Length with 413 before
    /// allocating the body array.
    /// </summary>
    public const int MaxBody = 64 * 1024 * 1024;
    /// <summary>
    /// Read compares the accumulated head against this plus one 8192-byte read, so up to 40,960
    /// bytes may arrive before a 431.
    /// </summary>
    private const int MaxHeader = 32 * 1024;

    public HttpServer(Func<HttpRequest, Task<HttpResponse>> handler) => _handler = handler;

    // IPv4 루프백 전용. IPv6(::1)로는 바인드하지 않으므로 브라우저가
    // http(s)://localhost 를 ::1로 해석하면 TCP 연결이 거부될 수 있다.
    // 사용자는 반드시 http://127.0.0.1:<포트> 형식의 주소를 사용한다.
    public void Start(IEnumerable<int> ports)
    {
        // Ports are tried in the given order and the first that binds wins; an empty sequence goes
        // straight to the exception.
        foreach (var port in ports)
        {
            try
            {
                // ExclusiveAddressUse stops another socket from sharing this address and port.
                var l = new TcpListener(IPAddress.Loopback, port) { ExclusiveAddressUse = true };
                l.Start();
                _listener = l;
                Port = port;
                // The accept loop runs in the background and Start returns at once.
                _ = AcceptLoop();
                return;
            }
            catch (SocketException)
            {
                // 포트가 다른 프로세스에 사용 중이면 다음 포트로.
            }
        }
        // Reached only when every port threw SocketException; any other exception from binding
        // propagates out of Start.
        throw new InvalidOperationException("사용할 수 있는 포트가 없습니다 (18731-18735).");
    }

    private async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                // Passing the token lets Dispose unblock a pending accept.
                client = await _listener!.AcceptTcpClientAsync(_cts.Token);
            }
            catch (Exception) when (_cts.IsCancellationRequested)
            {
                // Once Dispose has cancelled, any failure ends the loop, including the
                // cancellation itself or the listener having been stopped.
                break;
            }
            catch (SocketException)
            {
                // A socket error while still running counts as one failed accept; the loop keeps
                // listening.
                continue;
            }
            // Each connection is served on the thread pool, so a slow client does not hold up
            // further accepts.
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            client.NoDelay = true;
            var stream = client.GetStream();
            HttpResponse resp;
            try
            {
                // The 30-second limit covers Read only; the handler and Write get no token.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                var req = await Read(stream, timeout.Token);
                // Null means the client closed before sending a complete header block.
                if (req == null)
                {
                    return; // 조용한 종료 — 소켓만 닫고 응답 없음.
                }
                resp = await _handler(req);
            }
            catch (HttpError e)
            {
                // Errors raised in Read or the handler keep their status, e.g. an oversized header
                // becomes 431.
                resp = Api.Error(e.Status, e.Code, e.Message);
            }
            catch (OperationCanceledException)
            {
                return; // 제한시간 초과 시 조용히 소켓 닫기.
            }
            catch (IOException)
            {
                return; // 읽기/쓰기 중 클라이언트 연결이 끊기면 예외 누출 대신 조용히 닫기.
            }
            catch (Exception e)
            {
                resp = Api.Error(500, "internal_error", e.Message);
            }
            try
            {
                await Write(stream, resp);
            }
            catch (Exception)
            {
                // 클라이언트가 응답 전에 연결을 끊은 경우 — 로그 없이 종료.
            }
        }
    }

    /// <summary>
    /// Reads until the blank line that ends the headers, parses the request line, headers and
    /// query, then reads exactly Content-Length body bytes; bytes beyond that length are ignored.
    /// </summary>
    private static async Task<HttpRequest?> Read(NetworkStream s, CancellationToken ct)
    {
        var buf = new byte[8192];
        var head = new MemoryStream();
        int end = -1;
        while (end < 0)
        {
            int n = await s.ReadAsync(buf, ct);
            if (n == 0)
            {
                return null;
            }
            head.Write(buf, 0, n);
            if (head.Length > MaxHeader + buf.Length)
            {
                throw new HttpError(431, "header_too_large", "헤더가 너무 큽니다.");
            }
            // GetBuffer can be longer than the written data, so the search is bounded by Length;
            // the whole head is searched again after each read.
            end = IndexOf(head.GetBuffer(), (int)head.Length, "\r\n\r\n"u8);
        }
        var all = head.GetBuffer();
        // end points at the start of CRLFCRLF, so the terminator is excluded; ASCII decoding turns
        // non-ASCII bytes into '?'.
        var lines = Encoding.ASCII.GetString(all, 0, end).Split("\r\n");
        var first = lines[0].Split(' ');
        // Needs method, target and a version starting with HTTP/1., e.g. "GET /status HTTP/1.1".
        if (first.Length < 3 || !first[2].StartsWith("HTTP/1."))
        {
            throw new HttpError(400, "bad_request", "잘못된 요청입니다.");
        }
        var headers = new Dictionary<string, string>();
        foreach (var l in lines.Skip(1))
        {
            int colon = l.IndexOf(':');
            if (colon > 0)
            {
                // Names are lowercased; for a repeated header the last value wins, and lines with
                // no colon or a leading colon are skipped.
                headers[l[..colon].Trim().ToLowerInvariant()] = l[(colon + 1)..].Trim();
            }
        }
        // Any Transfer-Encoding is refused, so body length comes only from Content-Length.
        if (headers.ContainsKey("transfer-encoding"))
        {
            throw new HttpError(411, "length_required", "Content-Length 가 필요합니다.");
        }
        // No Content-Length means an empty body.
        int length = 0;
        if (headers.TryGetValue("content-length", out var cl))
        {
            if (!int.TryParse(cl, out length) || length < 0)
            {
                throw new HttpError(400, "bad_request", "Content-Length 가 잘못됐습니다.");
            }
        }
        if (length > MaxBody)
        {
            throw new HttpError(413, "too_large", "요청이 너무 큽니다.");
        }
        var body = new byte[length];
        // end + 4 skips the terminator. Example: head of 100 bytes with end 60 gives have 36; for
        // length 20 only 20 are copied, for length 50 all 36 are copied and 14 more are read.
        int have = (int)head.Length - (end + 4);
        Array.Copy(all, end + 4, body, 0, Math.Min(have, length));
        int got = Math.Min(have, length);
        while (got < length)
        {
            int n = await s.ReadAsync(body.AsMemory(got, length - got), ct);
            if (n == 0)
            {
                // 예상 길이만큼 본문을 채우지 못한 채 연결이 끝나면 짧은 본문을
                // 완료된 요청처럼 처리하지 않고 연결 오류로 끊는다.
                throw new IOException("연결이 끊겼습니다.");
            }
            got += n;
        }
        // 쿼리스트링은 디코딩해서 별도로 담고, 본문·헤더 바이트는 손대지 않는다.
        var target = first[1];
        int q = target.IndexOf('?');
        var pathOnly = q < 0 ? target : target[..q];
        var query = new Dictionary<string, string>();
        if (q >= 0)
        {
            // The path stays undecoded. Keys and values are unescaped and '+' becomes a space only
            // in values; a pair without '=' maps to "", and a repeated key keeps its last value.
            foreach (var pair in target[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int kv = pair.IndexOf('=');
                var k = Uri.UnescapeDataString(kv < 0 ? pair : pair[..kv]);
                query[k] = kv < 0 ? "" : Uri.UnescapeDataString(pair[(kv + 1)..].Replace('+', ' '));
            }
        }
        return new HttpRequest
        {
            Method = first[0].ToUpperInvariant(),
            Path = pathOnly,
            Query = query,
            Headers = headers,
            Body = body
        };
    }

    private static int IndexOf(byte[] hay, int len, ReadOnlySpan<byte> needle)
        => hay.AsSpan(0, len).IndexOf(needle);

    /// <summary>
    /// Response headers come first, followed by the fixed Content-Length, Connection, Cache-Control
    /// and X-Content-Type-Options lines.
    /// </summary>
    private static async Task Write(NetworkStream s, HttpResponse r)
    {
        var sb = new StringBuilder();
        sb.Append($"HTTP/1.1 {r.Status} {Reason(r.Status)}\r\n");
        foreach (var (k, v) in r.Headers)
        {
            sb.Append($"{k}: {v}\r\n");
        }
        // Content-Length is the body's byte count, so the client can tell where the body ends.
        sb.Append($"Content-Length: {r.Body.Length}\r\n");
        sb.Append("Connection: close\r\n");
        sb.Append("Cache-Control: no-store\r\n");
        sb.Append("X-Content-Type-Options: nosniff\r\n");
        sb.Append("\r\n");
        var head = Encoding.UTF8.GetBytes(sb.ToString());
        await s.WriteAsync(head);
        if (r.Body.Length > 0)
        {
            await s.WriteAsync(r.Body);
        }
        await s.FlushAsync();
    }

    /// <summary>
    /// Unlisted codes get the generic phrase "Status"; only the number matters to clients.
    /// </summary>
    private static string Reason(int status) => status switch
    {
        200 => "OK",
        204 => "No Content",
        400 => "Bad Request",
        401 => "Unauthorized",
        403 => "Forbidden",
        404 => "Not Found",
        405 => "Method Not Allowed",
        409 => "Conflict",
        411 => "Length Required",
        413 => "Payload Too Large",
        421 => "Misdirected Request",
        422 => "Unprocessable Entity",
        429 => "Too Many Requests",
        431 => "Request Header Fields Too Large",
        500 => "Internal Server Error",
        502 => "Bad Gateway",
        _ => "Status"
    };

    public void Dispose()
    {
        // Cancelling before Stop makes the exception from the stopped listener match AcceptLoop's
        // cancellation filter and end the loop instead of being retried.
        _cts.Cancel();
        _listener?.Stop();
    }
}

/// <summary>
/// Carries the HTTP status and an error code to Serve, which turns them and the message into the
/// response.
/// </summary>
public sealed class HttpError : Exception
{
    public HttpError(int status, string code, string message) : base(message)
    {
        Status = status;
        Code = code;
    }
    public int Status { get; }
    public string Code { get; }
}
