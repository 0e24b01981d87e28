namespace CalvoNex.Agent;

/// <summary>사용자에게 묻고 알리는 창구 — 페어링 확인 창과 인쇄 알림 (TrayApp 이 구현).</summary>
public interface IPairPrompt
{
    /// <summary>true only when the user allowed the origin within the timeout.</summary>
    Task<bool> AskAsync(string origin, TimeSpan timeout);
    void Notify(string message);
}
