/*
 * Resolves the application's install locations and checks candidate executables against them, and
 * verifies that executables in an extracted update carry a valid Authenticode signature from the
 * same publisher key as a trusted one. Path checks normalize both sides to full, trimmed paths and
 * compare case-insensitively. Signature checks call WinVerifyTrust on each file, read the signer
 * certificate, and reduce its public key to a 32-byte SHA-256 key id that is compared in constant
 * time.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace JustSayNotFIX.Security;

/// <summary>
/// Describes where the application may be installed.
/// </summary>
public static class InstallSecurity
{
    public const string ProductDirectoryName = "JustSayNotFIX";
    public const string ApplicationDirectoryName = "app";
    public const string ApplicationExecutableName = "JustSayNotFIX.exe";

    /// <summary>
    /// Machine installs live under Program Files, while the legacy root sits under the per-user
    /// roaming application data folder.
    /// </summary>
    public static string MachineInstallRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ProductDirectoryName);

    public static string MachineApplicationDirectory => Path.Combine(MachineInstallRoot, ApplicationDirectoryName);
    public static string MachineApplicationExecutable => Path.Combine(MachineApplicationDirectory, ApplicationExecutableName);

    public static string LegacyInstallRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProductDirectoryName);

    public static string LegacyApplicationDirectory => Path.Combine(LegacyInstallRoot, ApplicationDirectoryName);
    public static string LegacyApplicationExecutable => Path.Combine(LegacyApplicationDirectory, ApplicationExecutableName);

    public static bool IsMachineInstalledExecutable(string? path) => IsExpectedExecutable(path, MachineInstallRoot);
    public static bool IsLegacyInstalledExecutable(string? path) => IsExpectedExecutable(path, LegacyInstallRoot);

    /// <summary>
    /// Builds installRoot\app\JustSayNotFIX.exe and compares it to path after normalization, so
    /// quoting, trailing separators and letter case do not matter.
    /// </summary>
    public static bool IsExpectedExecutable(string? path, string installRoot)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(installRoot)) return false;
        return PathsEqual(path, Path.Combine(installRoot, ApplicationDirectoryName, ApplicationExecutableName));
    }

    /// <summary>
    /// A path equal to the root counts as within it.
    /// </summary>
    public static bool IsPathWithin(string? path, string root)
    {
        string? normalizedPath = Normalize(path), rootFull = Normalize(root);
        if (normalizedPath is null || rootFull is null) return false;
        if (string.Equals(normalizedPath, rootFull, StringComparison.OrdinalIgnoreCase)) return true;
        // The appended separator stops a sibling such as C:\AppData\x from matching the root
        // C:\App.
        string prefix = rootFull + Path.DirectorySeparatorChar;
        return normalizedPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    public static bool PathsEqual(string? left, string? right)
    {
        string? a = Normalize(left), b = Normalize(right);
        return a is not null && b is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null for blank input and for any path GetFullPath rejects, which makes every
    /// comparison using it false. Relative paths resolve against the current directory.
    /// </summary>
    private static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Surrounding whitespace and quotes are stripped first, and the trailing separator is
        // removed so C:\x\ and C:\x compare equal.
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim().Trim('"'))); }
        catch { return null; }
    }
}

/// <summary>
/// Verifies Authenticode signatures and compares the signer's publisher key id with a trusted one.
/// </summary>
internal static class AuthenticodeVerifier
{
    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true)]
    private static extern uint WinVerifyTrust(nint hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, ref WinTrustData trustData);

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    /// <summary>
    /// Sequential layout mirrors the native structure field by field, so fields must not be
    /// reordered.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
        public nint FileHandle;
        public nint KnownSubject;

        public WinTrustFileInfo(string filePath)
        {
            // The native API reads this size to know which structure version it received.
            StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>();
            FilePath = filePath;
            FileHandle = IntPtr.Zero;
            KnownSubject = IntPtr.Zero;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint StructSize;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint FileInfo;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProviderFlags;
        public uint UiContext;

        public WinTrustData(nint fileInfo)
        {
            StructSize = (uint)Marshal.SizeOf<WinTrustData>();
            PolicyCallbackData = IntPtr.Zero;
            SipClientData = IntPtr.Zero;
            UiChoice = 2; // WTD_UI_NONE
            RevocationChecks = 1; // WTD_REVOKE_WHOLECHAIN
            UnionChoice = 1; // WTD_CHOICE_FILE
            FileInfo = fileInfo;
            // With state ignored, no verification state handle is returned that would need closing
            // afterwards.
            StateAction = 0; // WTD_STATEACTION_IGNORE
            StateData = IntPtr.Zero;
            UrlReference = IntPtr.Zero;
            ProviderFlags = 0x40; // WTD_REVOCATION_CHECK_CHAIN
            UiContext = 0;
        }
    }

    /// <summary>Returns the SHA-256 key id of the certificate that passed Authenticode verification.</summary>
    public static byte[] GetVerifiedSignerKeyId(string path)
    {
        // Fails before any native call on other platforms.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Authenticode verification requires Windows.");
        using X509Certificate2 certificate = VerifyAndReadCertificate(path);
        return GetPublisherKeyId(certificate);
    }

    public static void VerifySigner(string candidatePath, byte[] trustedPublisherKeyId)
    {
        // Exactly 32 bytes is required because GetPublisherKeyId always returns a SHA-256 digest.
        if (trustedPublisherKeyId.Length != 32) throw new ArgumentException("Invalid publisher key id.", nameof(trustedPublisherKeyId));
        byte[] candidate = GetVerifiedSignerKeyId(candidatePath);
        // Constant-time comparison; any mismatch throws instead of returning false.
        if (!CryptographicOperations.FixedTimeEquals(candidate, trustedPublisherKeyId))
            throw new InvalidDataException("The update publisher key does not match the installed application.");
    }

    /// <summary>
    /// Runs the package policy check first, then verifies every listed file and every .exe anywhere
    /// under root, stopping at the first failure.
    /// </summary>
    public static void VerifyApplicationPayload(string root, byte[] trustedPublisherKeyId)
    {
        UpdatePackagePolicy.ValidateExtractedApplication(root);
        // The case-insensitive set keeps enumerated executables that repeat a named path from
        // being verified twice. The DLL is only covered by this explicit list, since enumeration
        // matches *.exe.
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.Combine(root, InstallSecurity.ApplicationExecutableName),
            Path.Combine(root, "JustSayNotFIX.dll"),
            Path.Combine(root, "dpi", "exe", "sing-box.exe"),
            Path.Combine(root, "dpi", "exe", "winws.exe")
        };
        foreach (string path in Directory.EnumerateFiles(root, "*.exe", SearchOption.AllDirectories)) candidates.Add(path);
        foreach (string candidate in candidates) VerifySigner(candidate, trustedPublisherKeyId);
    }

    private static X509Certificate2 VerifyAndReadCertificate(string path)
    {
        var info = new WinTrustFileInfo(path);
        // Unmanaged memory is needed because WinTrustData holds a pointer to the file info rather
        // than the structure itself.
        nint infoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            // fDeleteOld is false because the block is freshly allocated and holds nothing to
            // release.
            Marshal.StructureToPtr(info, infoPtr, false);
            var data = new WinTrustData(infoPtr);
            uint result = WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, ref data);
            // Zero means the signature and chain passed. Any other code is reported in eight hex
            // digits.
            if (result != 0) throw new InvalidDataException($"The file has no valid Authenticode signature (0x{result:X8}).");
            using X509Certificate signerCertificate = X509Certificate.CreateFromSignedFile(path);
            return new X509Certificate2(signerCertificate);
        }
        finally
        {
            // DestroyStructure frees the marshaled file path string before the block itself is
            // freed.
            Marshal.DestroyStructure<WinTrustFileInfo>(infoPtr);
            Marshal.FreeCoTaskMem(infoPtr);
        }
    }

    /// <summary>
    /// Hashes the key algorithm OID text, one zero byte, then the encoded public key, so the id
    /// changes if either the key or its algorithm changes. For example, a 20-character OID and a
    /// 270-byte key give a 291-byte buffer with the separator at index 20.
    /// </summary>
    internal static byte[] GetPublisherKeyId(X509Certificate2 certificate)
    {
        string oid = certificate.PublicKey.Oid?.Value ?? "";
        byte[] oidBytes = System.Text.Encoding.ASCII.GetBytes(oid);
        byte[] keyBytes = certificate.PublicKey.EncodedKeyValue.RawData;
        // The separator byte is never written and stays zero from array initialization.
        byte[] identity = new byte[oidBytes.Length + 1 + keyBytes.Length];
        Buffer.BlockCopy(oidBytes, 0, identity, 0, oidBytes.Length);
        Buffer.BlockCopy(keyBytes, 0, identity, oidBytes.Length + 1, keyBytes.Length);
        return SHA256.HashData(identity);
    }
}
