/*
 * Checks a file's Authenticode signature through WinVerifyTrust, then requires a common name (CN)
 * of the signing certificate's subject to be exactly a given publisher name. Verify first calls WinVerify with
 * revocation checking and retries without it only when revocation status could not be determined.
 * Any nonzero result becomes a failure that carries its hex code and a short description.
 * WinVerify builds the native structures in unmanaged memory for each call and frees them
 * afterwards.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace CalvoNex.Agent;

/// <summary>
/// Authenticode 서명 검증 (WinVerifyTrust P/Invoke).
///
/// WinVerifyTrust 는 Windows 의 표준 Authenticode 엔진이다.
/// </summary>
public static class Authenticode
{
    // WINTRUST_DATA (WinTrust.h) — 필드 순서가 네이티브 레이아웃과 같아야 한다.
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA { public uint cbStruct; public nint pPolicyCallbackData; public nint pSIPClientData; public uint dwUIChoice; public uint fdwRevocationChecks; public uint dwUnionChoice; public nint pFile; public uint dwStateAction; public nint hWVTStateData; public nint pwszURLReference; public uint dwProvFlags; public uint dwUIContext; public nint pSignatureSettings; }

    // WINTRUST_FILE_INFO (WinTrust.h)
    private struct WINTRUST_FILE_INFO { public uint cbStruct; public nint pcwszFilePath; public nint hFile; public nint pgKnownSubject; }

    private const uint TRUST_E_NOSIGNATURE = 0x800B0100;
    private const uint TRUST_E_BAD_DIGEST = 0x80096010;
    private const uint TRUST_E_SUBJECT_NOT_TRUSTED = 0x800B0004;
    private const uint TRUST_E_EXPLICIT_DISTRUST = 0x800B0111;
    private const uint CERT_E_UNTRUSTEDROOT = 0x800B0109;
    private const uint CERT_E_CHAINING = 0x800B010A;
    private const uint CERT_E_REVOKED = 0x800B010C;
    private const uint CERT_E_EXPIRED = 0x800B0101;
    private const uint CERT_E_REVOCATION_FAILURE = 0x800B010E;
    private const uint CRYPT_E_REVOCATION_OFFLINE = 0x80092013;
    private const uint CRYPT_E_NO_REVOCATION_CHECK = 0x80092012;

    /// <summary>
    /// Action identifier handed to WinVerifyTrust on every call.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Default name Verify demands as a common name (CN) of the signer subject, matched whole.
    /// </summary>
    public const string Publisher = "Northwind Software Inc.";

    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    public sealed record Result(bool Ok, string Detail, string? Subject);

    /// <summary>
    /// 폐기 확인은 온라인이 필요하다 — 사설망에서 인터넷이 막히면
    /// CRYPT_E_REVOCATION_OFFLINE(0x80092013)으로 실패한다. 목적은 "위조되지
    /// 않았고 서명자가 맞는지"이므로 폐기 확인 없이 한 번 더 판정한다.
    /// 변조·위조는 그래도 거부된다.
    /// </summary>
    public static Result Verify(string path, string requiredSubject = Publisher)
    {
        uint hr = WinVerify(path, revocation: true);
        string note = "";
        // Only the three revocation-status codes trigger the second pass, so a revoked certificate
        // or a bad digest still fails on the first result. The note then records in Detail that
        // revocation was not confirmed.
        if (hr is CRYPT_E_REVOCATION_OFFLINE or CRYPT_E_NO_REVOCATION_CHECK or CERT_E_REVOCATION_FAILURE)
        {
            note = " (폐기 확인 불가: 오프라인)";
            hr = WinVerify(path, revocation: false);
        }
        if (hr != 0)
            return new Result(false, $"서명이 유효하지 않습니다: 0x{hr:X8} {Describe(hr)}", null);

        string subject;
        string[] names;
        try
        {
            // WinVerifyTrust does not return the signer, so the certificate is read from the file
            // separately, and only after the signature passed.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            subject = cert.Subject;
            names = cert.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines).Split('\r', '\n');
        }
        catch (Exception ex)
        {
            return new Result(false, $"서명자 인증서를 읽지 못했습니다: {ex.Message}", null);
        }

        // Ordinal, case-sensitive test of each attribute: one must be exactly CN=<requiredSubject>.
        if (!names.Contains("CN=" + requiredSubject, StringComparer.Ordinal))
            return new Result(false, $"서명자가 {requiredSubject} 가 아닙니다: {subject}", subject);
        return new Result(true, $"서명 확인{note}", subject);
    }

    private static string Describe(uint hr) => hr switch
    {
        TRUST_E_NOSIGNATURE => "서명 없음",
        TRUST_E_BAD_DIGEST => "파일이 변조됨",
        CERT_E_EXPIRED => "인증서 만료(타임스탬프 없음)",
        CERT_E_UNTRUSTEDROOT => "신뢰할 수 없는 루트",
        CERT_E_CHAINING => "인증서 체인 오류",
        CERT_E_REVOKED => "인증서 폐기됨",
        TRUST_E_EXPLICIT_DISTRUST => "명시적으로 불신됨",
        TRUST_E_SUBJECT_NOT_TRUSTED => "신뢰하지 않음",
        _ => "",
    };

    /// <summary>
    /// The path and the file info are allocated as CoTaskMem because WINTRUST_DATA points at them.
    /// With the ignore state action no state handle is kept, so freeing both blocks in finally is
    /// all the cleanup needed.
    /// </summary>
    private static uint WinVerify(string path, bool revocation)
    {
        IntPtr pPath = Marshal.StringToCoTaskMemUni(path);
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = pPath,
        };
        IntPtr pFileInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(fileInfo, pFileInfo, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2, // WTD_UI_NONE
                fdwRevocationChecks = (uint)(revocation ? 1 : 0), // WTD_REVOKE_WHOLECHAIN : NONE
                dwUnionChoice = 1, // WTD_CHOICE_FILE
                pFile = pFileInfo,
                dwStateAction = 0, // WTD_STATEACTION_IGNORE
                dwProvFlags = 0x2000 | (revocation ? 0x80u : 0x1000u), // DISABLE_MD2_MD4 | (REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT : CACHE_ONLY_URL_RETRIEVAL)
            };
            Guid action = GenericVerifyV2;
            // The signed int result is cast to uint so it compares directly with the hex constants
            // above.
            return (uint)WinVerifyTrust(new IntPtr(-1), ref action, ref data);
        }
        finally
        {
            Marshal.FreeCoTaskMem(pFileInfo);
            Marshal.FreeCoTaskMem(pPath);
        }
    }
}
