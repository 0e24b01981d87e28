/*
 * Plain request and response holders that the API handlers read and fill.
 */
namespace CalvoNex.Agent;

/// <summary>로컬 HTTP 입출력 모델. 플랫폼 비의존.</summary>
public sealed class HttpRequest
{
    public required string Method { get; init; }
    public required string Path { get; init; }
    public required Dictionary<string, string> Query { get; init; }
    public required Dictionary<string, string> Headers { get; init; }   // 소문자 키
    public byte[] Body { get; init; } = [];

    /// <summary>
    /// Lowercases the name to match the lowercase keys in Headers, so lookups ignore case.
    /// </summary>
    public string? Header(string name) => Headers.TryGetValue(name.ToLowerInvariant(), out var v) ? v : null;
}

public sealed class HttpResponse
{
    public int Status { get; set; } = 200;
    /// <summary>
    /// Case-insensitive, so setting a header twice in different case replaces one entry.
    /// </summary>
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public byte[] Body { get; set; } = [];
}
