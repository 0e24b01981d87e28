namespace CalvoNex.Agent;

/// <summary>인쇄 실패 — 오류 코드와 메시지를 함께 담는다.</summary>
public sealed class PrintException : Exception
{
    public PrintException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
