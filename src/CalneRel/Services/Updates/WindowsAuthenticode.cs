/*
 * Checks a downloaded installer in two stages: WinVerifyTrust verifies the embedded Authenticode
 * signature and its chain, with revocation checked over the whole chain, and then the signer
 * certificate's thumbprint is compared with a configured one. Verify returns null only when both
 * stages pass. Otherwise it returns a dot-key that names the failure: thumbprint not configured,
 * file unsigned, digest mismatch, or any other trust or certificate failure.
 * VerifyEmbeddedSignature copies the file and trust structures into unmanaged memory, runs a
 * verify action and then a close action on the same block, and frees both blocks in finally.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace CalneRel.Services.Updates;

/// <summary>
/// Authenticode discipline for a downloaded installer: the signature must
/// CHAIN-VERIFY (wintrust) AND the signer certificate must carry exactly
/// the release-trust SHA-1 thumbprint, so a certificate signed by a
/// mis-issued intermediate cannot substitute for it.
/// </summary>
internal static class WindowsAuthenticode
{
    /// <summary>Accepted shape of a release-trust thumbprint: 40 hex characters.</summary>
    internal static bool IsValidThumbprint(string? thumbprint)
    {
        // Normalizing first means a pasted thumbprint with spaces or lowercase still passes if it
        // holds 40 hex digits; null becomes an empty string, so it fails on length.
        var normalized = NormalizeThumbprint(thumbprint);
        return normalized.Length == 40 && normalized.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Verifies the embedded Authenticode signature under WinTrust and
    /// pins the signer certificate to <paramref name="expectedThumbprint"/>.
    /// Returns null on success, else a stable <c>update.*</c> dot-key.
    /// </summary>
    internal static string? Verify(string path, string? expectedThumbprint)
    {
        // Normalizing here makes the later comparison independent of how the configured value was
        // spaced or cased.
        var expected = NormalizeThumbprint(expectedThumbprint);
        if (!IsValidThumbprint(expected))
            return "update.installer_publisher_not_configured";

        var trust = VerifyEmbeddedSignature(path);
        // The zero-means-success status is mapped to keys in order: no signature, then bad digest,
        // then every other nonzero status.
        if (trust == TrustENoSignature)
            return "update.installer_unsigned";
        if (trust != Ok)
        {
            // A bad digest means the signed bytes no longer match the
            // file — the artifact changed between verify and execution,
            // not "untrusted".
            if (trust == TrustEBadDigest)
                return "update.artifact_changed_before_handoff";
            return "update.installer_untrusted_publisher";
        }

        try
        {
            // The certificate is read from the file only after WinTrust accepted it, and any
            // failure to read it is reported as an untrusted publisher.
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            var actual = NormalizeThumbprint(signer.Thumbprint);
            return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)
                ? null
                : "update.installer_untrusted_publisher";
        }
        catch (Exception)
        {
            return "update.installer_untrusted_publisher";
        }
    }

    /// <summary>
    /// Removes all whitespace and upper-cases the rest, so "ab 12\tcd" becomes "AB12CD".
    /// </summary>
    private static string NormalizeThumbprint(string? value)
        => new((value ?? "").Where(c => !char.IsWhiteSpace(c)).Select(char.ToUpperInvariant).ToArray());

    private static int VerifyEmbeddedSignature(string path)
    {
        var fileInfo = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = path,
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero
        };

        // This block is allocated before the try, so the finally can free it even if marshalling
        // throws.
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        var dataPtr = IntPtr.Zero;
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                pPolicyCallbackData = IntPtr.Zero,
                pSIPClientData = IntPtr.Zero,
                dwUIChoice = UiNone,
                fdwRevocationChecks = RevokeWholeChain,
                dwUnionChoice = ChoiceFile,
                pFile = fileInfoPtr,
                dwStateAction = StateActionVerify,
                hWVTStateData = IntPtr.Zero,
                pwszURLReference = IntPtr.Zero,
                dwProvFlags = SaferFlag,
                dwUIContext = 0
            };

            // WinVerifyTrust takes the structure by pointer, so it is copied into its own
            // unmanaged block.
            dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustData>());
            Marshal.StructureToPtr(data, dataPtr, false);
            // The verify result is kept here because the close call below reuses the same block,
            // and the close call's own result is ignored.
            var status = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, dataPtr);

            // Close the state the verification opened.
            var closeData = Marshal.PtrToStructure<WinTrustData>(dataPtr);
            // The block is read back first so that the close action carries the state handle
            // filled in by the verify call.
            closeData.dwStateAction = StateActionClose;
            Marshal.StructureToPtr(closeData, dataPtr, true);
            WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, dataPtr);

            return status;
        }
        catch (Exception)
        {
            // Any managed exception becomes a nonzero status, which Verify reports as an untrusted
            // publisher.
            return unchecked((int)0x80004005);
        }
        finally
        {
            // dataPtr is still zero if an exception was thrown before its allocation.
            if (dataPtr != IntPtr.Zero)
                Marshal.FreeHGlobal(dataPtr);
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    // WinTrust's ActionID structure and layout expected by wintrust.dll.
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint UiNone = 2;
    private const uint RevokeWholeChain = 1;
    private const uint ChoiceFile = 1;
    private const uint StateActionVerify = 1;
    private const uint StateActionClose = 2;
    private const uint SaferFlag = 0x00000100;
    private const int Ok = 0;
    private const int TrustENoSignature = unchecked((int)0x800B0100);
    private const int TrustEBadDigest = unchecked((int)0x80096010);

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(
        IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWVTData);

    /// <summary>
    /// Sequential Unicode layout, so StructureToPtr writes the path as a wide-character string
    /// pointer in field order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
    }
}
