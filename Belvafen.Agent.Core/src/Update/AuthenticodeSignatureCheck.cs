using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Belvafen.Agent.Core.Update;

/// Checks an installer's Authenticode signature before the elevated helper
/// installs it as SYSTEM.
///
/// Two gates, both required:
///   1. WinVerifyTrust: the embedded signature verifies. A trusted chain, or a
///      chain that is not trusted on this PC (untrusted root, chaining error),
///      passes this gate; every other result fails.
///   2. The signing certificate is ours — thumbprint compared against a
///      pinned set.
///
/// The pin is what keeps a signature from an untrusted chain meaningful: it
/// proves who signed.
public sealed class AuthenticodeSignatureCheck : IInstallerSignatureCheck
{
    /// <summary>
    /// The trust-result values are the HRESULTs WinVerifyTrust returns; Evaluate matches on them by
    /// name, so each must keep its exact value.
    /// </summary>
    public const int Ok = 0x00000000;
    public const int TrustENoSignature = unchecked((int)0x800B0100);
    public const int TrustEBadDigest = unchecked((int)0x80096010);
    public const int TrustESubjectNotTrusted = unchecked((int)0x800B0004);
    public const int TrustEExplicitDistrust = unchecked((int)0x800B0111);
    public const int CertEUntrustedRoot = unchecked((int)0x800B0109);
    public const int CertEChaining = unchecked((int)0x800B010A);
    public const int CertERevoked = unchecked((int)0x800B010C);
    public const int CertEExpired = unchecked((int)0x800B0101);

    /// <summary>
    /// This is the only sentence the user sees for any signature failure; the specific cause goes
    /// into UpdateException.Detail for the audit log.
    /// </summary>
    private const string NotOurs =
        "This update isn't signed by Belvafen, so it wasn't installed. " +
        "Please tell your admin.";

    private readonly IReadOnlyCollection<string> _pinned;

    /// <summary>
    /// With no set passed in, the pins come from BelvafenSigners.Thumbprints. Tests pass their own
    /// set.
    /// </summary>
    public AuthenticodeSignatureCheck(IReadOnlyCollection<string>? pinnedThumbprints = null)
        => _pinned = pinnedThumbprints ?? BelvafenSigners.Thumbprints;

    public void Verify(string path)
    {
        // Inspect only gathers facts and never throws on a bad signature. Evaluate alone decides,
        // so both the thrown message and the audit detail come from one place.
        var (ok, reason) = Evaluate(Inspect(path), _pinned);
        if (!ok)
        {
            throw new UpdateException(NotOurs, reason);
        }
    }

    /// The decision, split from the API call so it is testable with sample
    /// results. Returns a detail line for the audit log either way.
    public static (bool Ok, string Reason) Evaluate(
        SignatureInspection inspection, IReadOnlyCollection<string> pinned)
    {
        // Formats as eight uppercase hex digits. A negative HRESULT prints as its unsigned bit
        // pattern, e.g. -2146762496 as 0x800B0100.
        var code = $"0x{inspection.TrustResult:X8}";

        // Only a trusted chain or a chain not trusted on this PC goes on to
        // the pin check; anything else fails here.
        if (inspection.TrustResult is not (Ok or CertEUntrustedRoot or CertEChaining))
        {
            // Revoked, expired without timestamp, tampered, unsigned and explicitly distrusted
            // files all stop here, before the pin check, whatever the signer.
            return (false, $"Signature check failed ({code}): {Describe(inspection.TrustResult)}.");
        }

        // A missing signer gives an empty string. The length check then fails it, so an empty pin
        // can never match an unsigned file.
        var thumbprint = Normalize(inspection.SignerThumbprint);
        // Both sides are normalized, so "ab 12:CD" and "AB12CD" compare equal.
        if (thumbprint.Length == 0 || !pinned.Any(p => Normalize(p) == thumbprint))
        {
            return (false,
                $"Signature check failed: signed by '{inspection.SignerSubject}' " +
                $"({thumbprint}), which isn't a Belvafen release certificate.");
        }

        // The audit line records whether OS trust or only the pin carried the decision.
        var trust = inspection.TrustResult == Ok
            ? "chain trusted"
            : $"chain not trusted on this PC ({code}), certificate pinned";
        return (true, $"Signed by '{inspection.SignerSubject}' ({thumbprint}); {trust}.");
    }

    /// <summary>
    /// Any code without its own sentence falls back to the generic reason. The raw code is still
    /// logged next to it.
    /// </summary>
    private static string Describe(int trustResult) => trustResult switch
    {
        TrustENoSignature => "the installer has no digital signature",
        TrustEBadDigest => "the installer was changed after it was signed",
        TrustEExplicitDistrust => "the signing certificate is marked untrusted on this PC",
        CertERevoked => "the signing certificate was revoked",
        CertEExpired => "the signing certificate expired and the signature has no timestamp",
        _ => "the digital signature isn't valid",
    };

    /// <summary>
    /// Keeps only hex digits and uppercases them, so spaces, colons and case in configured
    /// thumbprints don't matter. Null becomes an empty string.
    /// </summary>
    private static string Normalize(string? thumbprint)
        => new string((thumbprint ?? "").Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();

    public static SignatureInspection Inspect(string path)
    {
        // WinVerifyTrust is given an absolute path, so the result doesn't depend on the process's
        // working directory.
        var fullPath = Path.GetFullPath(path);
        var pathPtr = Marshal.StringToHGlobalUni(fullPath);

        // Both the path string and this struct live in unmanaged memory, because WinVerifyTrust
        // keeps the pointers during the verify/close pair. The finally block frees them.
        var fileInfo = new WintrustFileInfo
        {
            Size = (uint)Marshal.SizeOf<WintrustFileInfo>(),
            FilePath = pathPtr,
        };
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
        Marshal.StructureToPtr(fileInfo, fileInfoPtr, fDeleteOld: false);

        // Revocation is off and URL retrieval is cache-only, so the check never reaches the
        // network. A revoked certificate is only caught if the OS reports it from its own state.
        var data = new WintrustData
        {
            Size = (uint)Marshal.SizeOf<WintrustData>(),
            UiChoice = WtdUiNone,
            RevocationChecks = WtdRevokeNone,
            UnionChoice = WtdChoiceFile,
            File = fileInfoPtr,
            StateAction = WtdStateActionVerify,
            ProvFlags = WtdRevocationCheckNone | WtdCacheOnlyUrlRetrieval,
        };

        // GUID copied to a local: a static readonly field can't be passed by ref.
        var actionId = GenericVerifyV2;
        try
        {
            // -1 (INVALID_HANDLE_VALUE) as the window handle means no UI. StateAction Verify keeps
            // provider state open, so the signer can be read from StateData afterwards.
            var result = WinVerifyTrust(new IntPtr(-1), ref actionId, ref data);
            // The signer is read even when trust fails. Evaluate needs it for chains that aren't
            // trusted on this PC.
            var (thumbprint, subject) = Signer(data.StateData);
            return new SignatureInspection(result, thumbprint, subject);
        }
        finally
        {
            // The close call must reuse the same data struct, with its StateData, to release the
            // provider state. It runs even if reading the signer throws.
            data.StateAction = WtdStateActionClose;
            _ = WinVerifyTrust(new IntPtr(-1), ref actionId, ref data);

            Marshal.FreeHGlobal(fileInfoPtr);
            Marshal.FreeHGlobal(pathPtr);
        }
    }

    /// <summary>
    /// Every pointer in the walk may be null, for example for an unsigned file; each null returns
    /// no signer instead of throwing.
    /// </summary>
    private static (string? Thumbprint, string? Subject) Signer(nint stateData)
    {
        if (stateData == IntPtr.Zero)
        {
            return (null, null);
        }
        var prov = WTHelperProvDataFromStateData(stateData);
        if (prov == IntPtr.Zero)
        {
            return (null, null);
        }
        // Takes signer 0 and not a countersigner, so a timestamp signature is never the one
        // checked against the pins.
        var signer = WTHelperGetProvSignerFromChain(prov, 0, false, 0);
        if (signer == IntPtr.Zero)
        {
            return (null, null);
        }
        // Certificate 0 of the signer's chain is the leaf signing certificate, the one that is
        // pinned.
        var cert = WTHelperGetProvCertFromChain(signer, 0);
        if (cert == IntPtr.Zero)
        {
            return (null, null);
        }

        // CRYPT_PROVIDER_CERT has the CERT_CONTEXT pointer second.
        var certContext = Marshal.ReadIntPtr(cert, IntPtr.Size);
        if (certContext == IntPtr.Zero)
        {
            return (null, null);
        }
        // The X509Certificate2 is built from the context pointer and then disposed, releasing the
        // managed object's hold; the context itself stays owned by the provider state until the
        // close call.
        using var x509 = new X509Certificate2(certContext);
        return (x509.Thumbprint, x509.Subject);
    }

    // ---- interop ------------------------------------------------------

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Values and struct layouts follow the Win32 WINTRUST_DATA and WINTRUST_FILE_INFO definitions.
    /// Field order and sizes must match exactly, since Size tells the API which version is passed.
    /// </summary>
    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;
    private const uint WtdRevocationCheckNone = 0x10;
    private const uint WtdCacheOnlyUrlRetrieval = 0x1000;

    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustData
    {
        public uint Size;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint File;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProvFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustFileInfo
    {
        public uint Size;
        public nint FilePath;
        public nint File;
        public nint KnownSubject;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(
        nint hwnd,
        ref Guid actionId,
        ref WintrustData data);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperProvDataFromStateData(nint stateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperGetProvSignerFromChain(
        nint provData,
        uint signerIndex,
        [MarshalAs(UnmanagedType.Bool)] bool counterSigner,
        uint counterSignerIndex);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperGetProvCertFromChain(nint signer, uint certIndex);
}
