/*
 * Turns logon auto-start on or off by writing or deleting a value under the current user's Run
 * key, which launches this executable with --background.
 */
using Microsoft.Win32;

namespace CalvoNex.Agent;

/// <summary>로그온 시 자동 실행 — 현재 사용자 Run 키. 관리자 권한이 필요 없다.</summary>
public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string ValueName = "CalvoNex Agent";

    private static string Command => $"\"{Environment.ProcessPath}\" --background";

    public static bool Enabled
    {
        get
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey);
            // A missing key, a non-string value or an empty string all read as disabled.
            return k?.GetValue(ValueName) is string s && s.Length > 0;
        }
        set
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey)!;
            if (value) k.SetValue(ValueName, Command);
            else k.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
