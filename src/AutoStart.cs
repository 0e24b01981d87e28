/*
 * Turns starting at sign-in on or off by writing or deleting one value under the current user's
 * Run key.
 */
using Microsoft.Win32;

namespace CalvoNex.Agent;

/// <summary>
/// 윈도우 로그인 시 자동 실행 — 인쇄 전용 장비의 Agent 가 부팅 뒤 꺼져 있으면
/// 매번 사람이 띄워야 한다. 사용자 HKCU Run 키만 쓴다(관리자 권한·서비스 불필요).
/// 명령줄은 --background — 확인 창 없이 트레이에만 떠 있는다.
/// </summary>
public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string ValueName = "CalvoNex Agent";

    /// <summary>
    /// The path is quoted so a path with spaces stays one argument.
    /// </summary>
    private static string Command => $"\"{Environment.ProcessPath}\" --background";

    public static bool Enabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // A missing key, a missing value, a non-string value or an empty string all read as
            // off.
            return key?.GetValue(ValueName) is string s && s.Length > 0;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value) key.SetValue(ValueName, Command);
            else key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
