using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace LansaVio.Platform.Windows;

/// <summary>
/// Whether a program file carries a valid Authenticode signature made by Microsoft.
///
/// WinVerifyTrust checks the embedded signature and its chain to a root this machine trusts, with
/// no network fetch; the signer's certificate must then name Microsoft Corporation as its
/// organisation. A file signed only through a catalog has no embedded signature and is not
/// counted here; callers trust the Windows folder by its path first.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AuthenticodeSignature
{
    /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2: the Authenticode policy.</summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    private const string MicrosoftOrganization = "Microsoft Corporation";

    private const uint UiNone = 2;                       // WTD_UI_NONE
    private const uint RevokeNone = 0;                   // WTD_REVOKE_NONE
    private const uint ChoiceFile = 1;                   // WTD_CHOICE_FILE
    private const uint StateActionVerify = 1;            // WTD_STATEACTION_VERIFY
    private const uint StateActionClose = 2;             // WTD_STATEACTION_CLOSE
    private const uint CacheOnlyUrlRetrieval = 0x1000;   // WTD_CACHE_ONLY_URL_RETRIEVAL
    private const uint RevocationCheckNone = 0x10;       // WTD_REVOCATION_CHECK_NONE

    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustFileInfo
    {
        public uint Size;
        public IntPtr FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustData
    {
        public uint Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", SetLastError = false)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WintrustData data);

    [DllImport("wintrust.dll", SetLastError = false)]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr stateData);

    [DllImport("wintrust.dll", SetLastError = false)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr providerData, uint signer, bool counterSigner, uint counterSignerIndex);

    /// <summary>
    /// True only when the file's embedded signature verifies and its signer is Microsoft; a
    /// missing file, an unsigned or badly signed one, or any other signer gives false.
    /// </summary>
    public static bool IsMicrosoft(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;

        var action = GenericVerifyV2;
        var pathText = Marshal.StringToHGlobalUni(path);
        var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
        var data = new WintrustData
        {
            Size = (uint)Marshal.SizeOf<WintrustData>(),
            UiChoice = UiNone,
            RevocationChecks = RevokeNone,
            UnionChoice = ChoiceFile,
            FileInfo = fileInfo,
            StateAction = StateActionVerify,
            ProviderFlags = CacheOnlyUrlRetrieval | RevocationCheckNone,
        };
        try
        {
            Marshal.StructureToPtr(new WintrustFileInfo { Size = (uint)Marshal.SizeOf<WintrustFileInfo>(), FilePath = pathText }, fileInfo, false);
            // INVALID_HANDLE_VALUE as the window: there is no interactive user to ask.
            if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0) return false;
            return SignerIsMicrosoft(data.StateData);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
        finally
        {
            // The verify step keeps state (the signer chain) until it is closed.
            if (data.StateData != IntPtr.Zero)
            {
                data.StateAction = StateActionClose;
                WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            }
            Marshal.FreeHGlobal(fileInfo);
            Marshal.FreeHGlobal(pathText);
        }
    }

    /// <summary>The verified signer's certificate, read from WinVerifyTrust's state, names
    /// Microsoft Corporation as its organisation (O=).</summary>
    private static bool SignerIsMicrosoft(IntPtr stateData)
    {
        var provider = WTHelperProvDataFromStateData(stateData);
        if (provider == IntPtr.Zero) return false;
        var signer = WTHelperGetProvSignerFromChain(provider, 0, false, 0);
        if (signer == IntPtr.Zero) return false;
        // CRYPT_PROVIDER_SGNR: cbStruct, sftVerifyAsOf (FILETIME), csCertChain, then pasCertChain
        // at offset 16; its first CRYPT_PROVIDER_CERT is the signer's own, pCert after cbStruct.
        if (Marshal.ReadInt32(signer, 12) == 0) return false;
        var chain = Marshal.ReadIntPtr(signer, 16);
        var context = chain == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(chain, IntPtr.Size);
        if (context == IntPtr.Zero) return false;

        using var certificate = new X509Certificate2(context);
        return certificate.SubjectName.EnumerateRelativeDistinguishedNames().Any(name =>
            !name.HasMultipleElements
            && name.GetSingleElementType().Value == "2.5.4.10"
            && string.Equals(name.GetSingleElementValue(), MicrosoftOrganization, StringComparison.Ordinal));
    }
}
