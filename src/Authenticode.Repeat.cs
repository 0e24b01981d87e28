/*
 * Checks that a file carries a valid Authenticode signature from a required publisher. Verify asks
 * WinVerifyTrust, through WinVerify, with full-chain revocation checking, and asks again without
 * it when only the revocation check could not be made. It then reads the signer certificate and
 * matches its common name. Every outcome comes back as a Result with Ok and a readable Detail
 * rather than as an exception.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace CalvoNex.Agent;

/// <summary>서명된 인쇄 프로그램 바이너리의 Authenticode 서명 검증.</summary>
public static class Authenticode
{
    /// <summary>
    /// Subject is the signer's full distinguished name, filled only once the certificate has been
    /// read.
    /// </summary>
    public sealed record Result(bool Ok, string Detail, string? Subject);

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public const string Publisher = "Northwind Print Corp";

    // ── wintrust.dll ──────────────────────────────────────────────────────────

    [DllImport("wintrust.dll", SetLastError = false, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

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

    public static Result Verify(string path, string requiredSubject = Publisher)
    {
        var hr = WinVerify(path, revocation: true);

        // 폐기 확인은 인터넷이 필요하다. 오프라인이면 덜 엄격하게 확인하고 사실을 적는다.
        var offline = hr is CRYPT_E_REVOCATION_OFFLINE or CRYPT_E_NO_REVOCATION_CHECK or CERT_E_REVOCATION_FAILURE;
        // On a revocation-unavailable code the file is checked again without revocation, and a
        // success then carries this note in Detail; any other nonzero code, or a nonzero second
        // result, fails.
        var note = "";
        if (offline)
        {
            note = " (폐기 확인 불가: 오프라인)";
            hr = WinVerify(path, revocation: false);
        }

        // The hex form keeps the raw code visible where Describe has no text for it, such as the
        // revocation codes.
        if (hr != 0)
            return new Result(false, $"서명이 유효하지 않습니다: 0x{hr:X8} {Describe(hr)}", null);

        string subject;
        string[] names;
        try
        {
            // Any failure to read the signer certificate lands in the catch below as a failed
            // Result.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            subject = cert.Subject;
            // UseNewLines puts each RDN on its own line, e.g. CN=Foo Ltd and O=Foo; with
            // requiredSubject Foo, CN=Foo Ltd does not match, only CN=Foo does, and empty entries
            // from the split never match.
            names = cert.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines).Split('\r', '\n');
        }
        catch (Exception ex)
        {
            return new Result(false, "서명자 인증서를 읽지 못했습니다: " + ex.Message, null);
        }

        // The publisher must be the whole value of a common name (CN) in the subject, compared
        // ordinally.
        if (!names.Contains("CN=" + requiredSubject, StringComparer.Ordinal))
            return new Result(false, $"서명자가 {requiredSubject} 가 아닙니다: {subject}", subject);

        return new Result(true, "서명 확인" + note, subject);
    }

    private static string Describe(uint hr) => hr switch
    {
        TRUST_E_NOSIGNATURE => "서명 없음",
        TRUST_E_BAD_DIGEST => "파일이 변조됨",
        CERT_E_UNTRUSTEDROOT => "신뢰할 수 없는 루트",
        CERT_E_CHAINING => "인증서 체인 오류",
        CERT_E_REVOKED => "인증서 폐기됨",
        CERT_E_EXPIRED => "인증서 만료(타임스탬프 없음)",
        TRUST_E_SUBJECT_NOT_TRUSTED => "신뢰하지 않음",
        TRUST_E_EXPLICIT_DISTRUST => "명시적으로 불신됨",
        _ => "",
    };

    /// <summary>
    /// Copies the path and file info into unmanaged memory, calls WinVerifyTrust with no UI and no
    /// kept state, and frees both buffers whether the call returns or throws.
    /// </summary>
    private static uint WinVerify(string path, bool revocation)
    {
        var strPtr = Marshal.StringToCoTaskMemUni(path);
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = strPtr,
        };
        // pFile must be a pointer, so the file info is copied into this buffer before the call.
        var fileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WINTRUST_FILE_INFO>());

        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            // With revocation the whole chain except the root is checked; without it only cached
            // revocation data is used, and MD2/MD4 hashes are refused in both cases.
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = revocation ? WTD_REVOKE_WHOLECHAIN : WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = fileInfoPtr,
                dwStateAction = WTD_STATEACTION_IGNORE,
                dwProvFlags = WTD_DISABLE_MD2_MD4 | (revocation ? WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT : WTD_CACHE_ONLY_URL_RETRIEVAL),
            };

            var guid = GenericVerifyV2;
            // The uint cast maps negative HRESULTs onto the unsigned constants above, so zero
            // means trusted.
            return (uint)WinVerifyTrust(new nint(-1), ref guid, ref data);
        }
        finally
        {
            Marshal.FreeCoTaskMem(fileInfoPtr);
            Marshal.FreeCoTaskMem(strPtr);
        }
    }

    // ── 구조체 ────────────────────────────────────────────────────────────────

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_FILE_INFO
    {
        /// <summary>
        /// Field order and sizes follow the native structure, and cbStruct must hold its marshalled
        /// size, which WinVerify sets.
        /// </summary>
        public uint cbStruct;
        public nint pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        /// <summary>
        /// Sequential layout mirrors the native WINTRUST_DATA; fields WinVerify does not set stay
        /// zero.
        /// </summary>
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    private const uint WTD_UI_NONE = 2, WTD_REVOKE_NONE = 0, WTD_REVOKE_WHOLECHAIN = 1,
        WTD_CHOICE_FILE = 1, WTD_STATEACTION_IGNORE = 0,
        WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000, WTD_DISABLE_MD2_MD4 = 0x00002000, WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x00000080;
}
