/*
 * Checks that an extracted release directory matches a signed catalog before anything in it is
 * used. The catalog is canonical JSON listing each payload file's relative path, size and
 * lowercase SHA-256 digest. It is read under a size cap, parsed strictly, re-encoded and compared
 * byte for byte, and then checked against a detached CMS signature whose signer key id must equal
 * a 32-byte trusted id. Last, the tree is re-enumerated and compared with the catalog entry by
 * entry. Verification and CreateCanonicalCatalog share EnumeratePayload, EncodeCanonicalCatalog
 * and the path rules, so a catalog built here passes the parser's canonical check.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace JustSayNotFIX.Security;

/// <summary>
/// Verifies the complete file set of a release before its contents are allowed to
/// influence Setup, the uninstaller or the application. The signer key of the detached
/// CMS signature must match the trusted Authenticode publisher key.
/// </summary>
internal static class PackageCatalogVerifier {
  /// <summary>
  /// Both metadata files sit directly in the root. EnumeratePayload skips them, and the parser
  /// rejects them as catalog entries.
  /// </summary>
  public const string CatalogFileName = "package.catalog.json";
  public const string SignatureFileName = "package.catalog.p7s";
  public const string Schema = "jsfix-package-catalog-v1";
  /// <summary>
  /// Enforced when reading the file and again when encoding, where the trailing newline counts
  /// toward the limit.
  /// </summary>
  public const int MaxCatalogBytes = 8 * 1024 * 1024;
  public const int MaxSignatureBytes = 256 * 1024;
  private const string CmsDataOid = "1.2.840.113549.1.7.1";
  private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
  private const string CodeSigningEkuOid = "1.3.6.1.5.5.7.3.3";

  /// <summary>
  /// VerifyPackageCore throws on any mismatch, so the two later calls run on a tree whose files
  /// already matched the signed catalog with chain building enabled.
  /// </summary>
  public static void VerifyProductionPackage(
    string root,
    string expectedVersion,
    byte[] trustedPublisherKeyId) {
    VerifyPackageCore(root, expectedVersion, trustedPublisherKeyId, verifyCertificateChain: true);
    AuthenticodeVerifier.VerifyApplicationPayload(root, trustedPublisherKeyId);
    UpdatePackagePolicy.ValidateApplicationVersion(root, expectedVersion);
  }

  /// <summary>Deliberate test seam: production callers cannot disable chain revocation.</summary>
  internal static void VerifyPackageForTests(
    string root,
    string expectedVersion,
    byte[] trustedPublisherKeyId) {
    VerifyPackageCore(root, expectedVersion, trustedPublisherKeyId, verifyCertificateChain: false);
  }

  /// <summary>
  /// Uses the same version and tree checks as verification and hashes the tree into ordinal path
  /// order, so the returned bytes are exactly what ParseCanonicalCatalog re-encodes and accepts.
  /// </summary>
  internal static byte[] CreateCanonicalCatalog(string root, string version) {
    UpdatePackagePolicy.ParseReleaseVersion(version);
    UpdatePackagePolicy.ValidateExtractedApplication(root);
    var files = EnumeratePayload(root);
    return EncodeCanonicalCatalog(new Catalog(version, files));
  }

  private static void VerifyPackageCore(
    string root,
    string expectedVersion,
    byte[] trustedPublisherKeyId,
    bool verifyCertificateChain) {
    // The key id is later compared with FixedTimeEquals, which cannot succeed on different
    // lengths. Checking up front gives a clear argument error instead.
    if (trustedPublisherKeyId.Length != 32)
      throw new ArgumentException("Invalid publisher key id.", nameof(trustedPublisherKeyId));
    UpdatePackagePolicy.ParseReleaseVersion(expectedVersion);
    UpdatePackagePolicy.ValidateExtractedApplication(root);

    string catalogPath = Path.Combine(root, CatalogFileName);
    string signaturePath = Path.Combine(root, SignatureFileName);
    byte[] catalogBytes = ReadBoundedFile(catalogPath, MaxCatalogBytes, "package catalog");
    byte[] signature = ReadBoundedFile(signaturePath, MaxSignatureBytes, "catalog signature");
    // The catalog is parsed and its version compared before the signature is checked. The finally
    // clears both buffers whether verification succeeds or throws.
    try {
      var catalog = ParseCanonicalCatalog(catalogBytes);
      if (!StringComparer.Ordinal.Equals(catalog.Version, expectedVersion))
        throw new InvalidDataException("The signed catalog version does not match the update manifest.");

      // The signature is checked over the same byte array that was parsed, so the parsed content
      // and the signed content cannot differ.
      VerifyDetachedCms(catalogBytes, signature, trustedPublisherKeyId, verifyCertificateChain);
      VerifyExactPayload(root, catalog.Files);
    } finally {
      CryptographicOperations.ZeroMemory(catalogBytes);
      CryptographicOperations.ZeroMemory(signature);
    }
  }

  private static Catalog ParseCanonicalCatalog(byte[] bytes) {
    // The encoder emits no byte order mark and ends with exactly one newline, so a leading 0xEF
    // byte or a missing final newline cannot be canonical. These are rejected before parsing.
    if (bytes.Length == 0 || bytes[0] == 0xEF || bytes[^1] != (byte)'\n')
      throw new InvalidDataException("The package catalog is not canonical UTF-8 JSON.");
    try {
      // The valid shape nests three levels (root object, files array, entry objects), well inside
      // MaxDepth 8.
      using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 8
      });
      var root = document.RootElement;
      RequireExactProperties(root, "schema", "version", "platform", "arch", "files");
      if (root.ValueKind != JsonValueKind.Object ||
          root.GetProperty("schema").GetString() != Schema ||
          root.GetProperty("platform").GetString() != "windows" ||
          root.GetProperty("arch").GetString() != "x64") {
        throw new InvalidDataException("The package catalog identity is invalid.");
      }

      // A JSON null version becomes an empty string and goes to the same version check as any
      // other value.
      string version = root.GetProperty("version").GetString() ?? "";
      UpdatePackagePolicy.ParseReleaseVersion(version);
      var filesElement = root.GetProperty("files");
      if (filesElement.ValueKind != JsonValueKind.Array)
        throw new InvalidDataException("The package catalog file list is invalid.");

      var files = new List<CatalogFile>();
      // paths catches exact repeats, foldedPaths catches names differing only by case (such as
      // "a.dll" and "A.dll"), and directoryCasings keeps the first spelling of each directory
      // prefix.
      var paths = new HashSet<string>(StringComparer.Ordinal);
      var foldedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      var directoryCasings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      string? previous = null;
      foreach (var item in filesElement.EnumerateArray()) {
        // Same entry cap as EnumeratePayload, so any catalog that parses can also match a real
        // tree.
        if (files.Count >= UpdatePackagePolicy.MaxEntries)
          throw new InvalidDataException("The package catalog contains too many entries.");
        RequireExactProperties(item, "path", "size", "sha256");
        string path = item.GetProperty("path").GetString() ?? "";
        ValidateCatalogPath(path);
        ValidateDirectoryCasing(path, directoryCasings);
        if (IsCatalogMetadata(path))
          throw new InvalidDataException("Catalog metadata cannot list itself as payload.");
        if (!paths.Add(path) || !foldedPaths.Add(path))
          throw new InvalidDataException("The package catalog contains duplicate or case-ambiguous paths.");
        // Entries must be strictly ascending by ordinal comparison, the order EnumeratePayload
        // sorts into, so VerifyExactPayload can compare by index. For example, "bin/B.dll" must
        // precede "bin/a.dll" because 'B' (0x42) sorts before 'a' (0x61).
        if (previous is not null && StringComparer.Ordinal.Compare(previous, path) >= 0)
          throw new InvalidDataException("The package catalog paths are not in canonical order.");
        previous = path;

        var sizeElement = item.GetProperty("size");
        // The same per-file limit that EnumeratePayload applies. TryGetInt64 rejects fractions and
        // exponents that do not fit a long.
        if (sizeElement.ValueKind != JsonValueKind.Number || !sizeElement.TryGetInt64(out long size) ||
            size < 0 || size > UpdatePackagePolicy.MaxSingleFileBytes)
          throw new InvalidDataException("A package catalog file size is invalid.");
        string sha256 = item.GetProperty("sha256").GetString() ?? "";
        if (!IsLowerSha256(sha256))
          throw new InvalidDataException("A package catalog digest is invalid.");
        files.Add(new CatalogFile(path, size, sha256));
      }
      if (files.Count == 0)
        throw new InvalidDataException("The package catalog is empty.");

      var catalog = new Catalog(version, files);
      // Re-encoding the parsed values rejects anything the writer would not produce byte for byte,
      // such as whitespace after a colon or a different key order, even though such JSON parses.
      byte[] expected = EncodeCanonicalCatalog(catalog);
      try {
        if (!bytes.AsSpan().SequenceEqual(expected))
          throw new InvalidDataException("The package catalog encoding is not canonical.");
      } finally {
        CryptographicOperations.ZeroMemory(expected);
      }
      return catalog;
    } catch (JsonException exception) {
      throw new InvalidDataException("The package catalog is invalid JSON.", exception);
    }
  }

  /// <summary>
  /// Writes compact JSON with keys in the fixed order schema, version, platform, arch, files,
  /// entries in list order, and a single trailing newline. If WrittenCount equals MaxCatalogBytes,
  /// the newline would push it one byte over, so it throws.
  /// </summary>
  private static byte[] EncodeCanonicalCatalog(Catalog catalog) {
    var buffer = new ArrayBufferWriter<byte>();
    using var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions {
      Indented = false,
      SkipValidation = false
    });
    writer.WriteStartObject();
    writer.WriteString("schema", Schema);
    writer.WriteString("version", catalog.Version);
    writer.WriteString("platform", "windows");
    writer.WriteString("arch", "x64");
    writer.WriteStartArray("files");
    foreach (var file in catalog.Files) {
      writer.WriteStartObject();
      writer.WriteString("path", file.Path);
      writer.WriteNumber("size", file.Size);
      writer.WriteString("sha256", file.Sha256);
      writer.WriteEndObject();
    }
    writer.WriteEndArray();
    writer.WriteEndObject();
    writer.Flush();
    if (buffer.WrittenCount + 1 > MaxCatalogBytes)
      throw new InvalidDataException("The package catalog exceeds its size limit.");
    var output = new byte[buffer.WrittenCount + 1];
    buffer.WrittenSpan.CopyTo(output);
    output[^1] = (byte)'\n';
    return output;
  }

  private static void VerifyDetachedCms(
    byte[] content,
    byte[] signature,
    byte[] trustedPublisherKeyId,
    bool verifyCertificateChain) {
    SignedCms cms;
    try {
      // The signature file holds no content. The catalog bytes are supplied here, and Decode
      // throws if the blob is not valid CMS.
      cms = new SignedCms(new ContentInfo(content), detached: true);
      cms.Decode(signature);
    } catch (CryptographicException exception) {
      throw new InvalidDataException("The detached package catalog signature is invalid.", exception);
    }
    // Requires exactly one signer and the CmsDataOid content type. A signature with several
    // signers is rejected rather than one of them being chosen.
    if (!cms.Detached || cms.ContentInfo.ContentType.Value != CmsDataOid || cms.SignerInfos.Count != 1)
      throw new InvalidDataException("The package catalog must have exactly one detached CMS signer.");
    var signer = cms.SignerInfos[0];
    // Certificate is null when the signer's certificate is not embedded in the signature.
    X509Certificate2 certificate = signer.Certificate ??
      throw new InvalidDataException("The package catalog signer certificate is missing.");
    if (signer.DigestAlgorithm.Value != Sha256Oid)
      throw new InvalidDataException("The package catalog signer must use SHA-256.");
    // Key strength and usage are checked before the key id comparison and the signature math.
    ValidateSigningKey(certificate);
    // The id derived from the signer certificate is compared in constant time with the trusted id
    // and then cleared, whether or not it matched.
    byte[] actualKeyId = AuthenticodeVerifier.GetPublisherKeyId(certificate);
    try {
      if (!CryptographicOperations.FixedTimeEquals(actualKeyId, trustedPublisherKeyId))
        throw new InvalidDataException("The catalog signer key does not match the trusted Authenticode publisher.");
    } finally {
      CryptographicOperations.ZeroMemory(actualKeyId);
    }
    try {
      // verifySignatureOnly checks the signature value against the signer certificate without
      // building a chain. Chain trust comes from ValidateCertificateChain, so passing false skips
      // all chain and revocation checks.
      cms.CheckSignature(verifySignatureOnly: true);
    } catch (CryptographicException exception) {
      throw new InvalidDataException("The package catalog CMS signature is invalid.", exception);
    }
    if (verifyCertificateChain)
      ValidateCertificateChain(certificate, cms.Certificates);
  }

  private static void ValidateSigningKey(X509Certificate2 certificate) {
    // At most one of these getters returns a key for a given certificate. If neither does, the key
    // type is unsupported. For example, a 1024-bit RSA key is rejected, while a 256-bit ECDSA key
    // passes.
    using var rsa = certificate.GetRSAPublicKey();
    using var ecdsa = certificate.GetECDsaPublicKey();
    if ((rsa is not null && rsa.KeySize < 2048) ||
        (ecdsa is not null && ecdsa.KeySize < 256) ||
        (rsa is null && ecdsa is null)) {
      throw new InvalidDataException("The package catalog signing key is unsupported or too weak.");
    }

    var keyUsage = certificate.Extensions
      .OfType<X509KeyUsageExtension>()
      .SingleOrDefault();
    // A certificate without a KeyUsage extension is accepted. When the extension is present, it
    // must include DigitalSignature.
    if (keyUsage is not null &&
        (keyUsage.KeyUsages & X509KeyUsageFlags.DigitalSignature) == 0) {
      throw new InvalidDataException("The catalog certificate cannot be used for digital signatures.");
    }

    var enhancedKeyUsage = certificate.Extensions
      .OfType<X509EnhancedKeyUsageExtension>()
      .SingleOrDefault();
    // Unlike key usage, the enhanced key usage extension must be present and must list
    // CodeSigningEkuOid.
    if (enhancedKeyUsage is null ||
        !enhancedKeyUsage.EnhancedKeyUsages.Cast<Oid>().Any(
          oid => oid.Value == CodeSigningEkuOid)) {
      throw new InvalidDataException("The package catalog certificate is not valid for code signing.");
    }
  }

  private static void ValidateCertificateChain(
    X509Certificate2 certificate,
    X509Certificate2Collection embeddedCertificates) {
    using var chain = new X509Chain();
    // Revocation is checked online for every certificate in the chain, with a 15-second retrieval
    // timeout. With NoFlag, no chain status error is ignored, so an unknown revocation status also
    // makes Build return false.
    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
    chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
    chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(15);
    // The chain must also be valid for CodeSigningEkuOid as an application policy.
    chain.ChainPolicy.ApplicationPolicy.Add(new Oid(CodeSigningEkuOid));
    // Embedded certificates other than the signer itself, matched by thumbprint, are offered as
    // intermediates. Roots in ExtraStore do not become trusted, so the chain must still end at a
    // system-trusted root.
    foreach (var embedded in embeddedCertificates) {
      if (!StringComparer.OrdinalIgnoreCase.Equals(embedded.Thumbprint, certificate.Thumbprint))
        chain.ChainPolicy.ExtraStore.Add(embedded);
    }
    if (!chain.Build(certificate))
      throw new InvalidDataException("The package catalog signer certificate chain is not trusted.");
  }

  /// <summary>
  /// Directories are checked first, then the tree is re-hashed. Both lists are in ordinal path
  /// order, so an extra, missing, renamed, resized or altered file breaks the count or the pairwise
  /// comparison.
  /// </summary>
  private static void VerifyExactPayload(
    string root,
    IReadOnlyList<CatalogFile> expectedFiles) {
    VerifyExactDirectories(root, expectedFiles);
    var actualFiles = EnumeratePayload(root);
    if (actualFiles.Count != expectedFiles.Count)
      throw new InvalidDataException("The staged package does not exactly match its signed catalog.");
    for (int i = 0; i < expectedFiles.Count; i++) {
      var expected = expectedFiles[i];
      var actual = actualFiles[i];
      if (!string.Equals(expected.Path, actual.Path, StringComparison.Ordinal) ||
          expected.Size != actual.Size ||
          !string.Equals(expected.Sha256, actual.Sha256, StringComparison.Ordinal)) {
        throw new InvalidDataException("A staged package file does not match its signed catalog.");
      }
    }
  }

  private static void VerifyExactDirectories(
    string root,
    IReadOnlyList<CatalogFile> expectedFiles) {
    // Collects every ancestor directory implied by the catalog. For example, "a/b/c.dll" adds "a"
    // and "a/b".
    var expectedDirectories = new HashSet<string>(StringComparer.Ordinal);
    foreach (var file in expectedFiles) {
      var segments = file.Path.Split('/');
      for (int depth = 1; depth < segments.Length; depth++)
        expectedDirectories.Add(string.Join('/', segments.Take(depth)));
    }

    string fullRoot = Path.GetFullPath(root);
    var actualDirectories = new HashSet<string>(StringComparer.Ordinal);
    var actualFolded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // Every directory on disk must pass the catalog path rules. An empty directory not implied by
    // any file makes SetEquals fail.
    foreach (var directory in Directory.EnumerateDirectories(fullRoot, "*", SearchOption.AllDirectories)) {
      string relative = Path.GetRelativePath(fullRoot, directory)
        .Replace(Path.DirectorySeparatorChar, '/');
      ValidateCatalogPath(relative);
      if (!actualDirectories.Add(relative) || !actualFolded.Add(relative))
        throw new InvalidDataException("The package contains case-ambiguous directories.");
    }
    if (!actualDirectories.SetEquals(expectedDirectories))
      throw new InvalidDataException("The staged package contains an extra or missing directory.");
  }

  /// <summary>
  /// Relative paths are compared whole, so metadata is recognized only at the root. A root-level
  /// metadata name in any other casing, such as "Package.Catalog.json", is rejected.
  /// </summary>
  private static List<CatalogFile> EnumeratePayload(string root) {
    string fullRoot = Path.GetFullPath(root);
    var paths = new HashSet<string>(StringComparer.Ordinal);
    var foldedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var directoryCasings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    var files = new List<CatalogFile>();
    foreach (var path in Directory.EnumerateFiles(fullRoot, "*", SearchOption.AllDirectories)) {
      string relative = Path.GetRelativePath(fullRoot, path)
        .Replace(Path.DirectorySeparatorChar, '/');
      if (IsCatalogMetadata(relative)) {
        if (!StringComparer.Ordinal.Equals(relative, CatalogFileName) &&
            !StringComparer.Ordinal.Equals(relative, SignatureFileName)) {
          throw new InvalidDataException("Package catalog metadata has ambiguous path casing.");
        }
        continue;
      }
      ValidateCatalogPath(relative);
      ValidateDirectoryCasing(relative, directoryCasings);
      if (!paths.Add(relative) || !foldedPaths.Add(relative))
        throw new InvalidDataException("The package contains duplicate or case-ambiguous paths.");
      var info = new FileInfo(path);
      // The size limit is checked before the file is opened and hashed. The recorded size comes
      // from FileInfo, and the digest comes from the stream.
      if (info.Length < 0 || info.Length > UpdatePackagePolicy.MaxSingleFileBytes)
        throw new InvalidDataException("A package file exceeds the catalog safety limit.");
      using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
      // Lowercase hex matches the form IsLowerSha256 requires of catalog digests.
      files.Add(new CatalogFile(relative, info.Length, Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant()));
    }
    files.Sort((left, right) => StringComparer.Ordinal.Compare(left.Path, right.Path));
    // The count limit is checked after all files are hashed. An empty tree is rejected, just as an
    // empty catalog is.
    if (files.Count == 0 || files.Count > UpdatePackagePolicy.MaxEntries)
      throw new InvalidDataException("The package payload file count is outside the safety limit.");
    return files;
  }

  private static void ValidateCatalogPath(string value) {
    // Paths must be ASCII with no control characters, use forward slashes only, and have no colon
    // or leading or trailing slash.
    if (string.IsNullOrWhiteSpace(value) || value.Length > UpdatePackagePolicy.MaxPathLength ||
        value.Any(character => !char.IsAscii(character) || char.IsControl(character)) ||
        value.Contains('\\') || value != value.Normalize(NormalizationForm.FormC) ||
        value.StartsWith('/') || value.EndsWith('/') || value.Contains(':')) {
      throw new InvalidDataException("The package catalog contains an invalid path.");
    }
    var segments = value.Split('/');
    // Each segment must be non-empty (so "a//b" fails), must not be "." or "..", must not end in a
    // space or dot, must avoid the listed characters, and must not be a reserved device name.
    if (segments.Length > UpdatePackagePolicy.MaxPathDepth || segments.Any(segment =>
          segment.Length == 0 || segment == "." || segment == ".." ||
          segment.EndsWith(' ') || segment.EndsWith('.') ||
          segment.IndexOfAny(['<', '>', '"', '|', '?', '*']) >= 0 ||
          IsReservedWindowsName(segment))) {
      throw new InvalidDataException("The package catalog contains an unsafe Windows path.");
    }
  }

  private static bool IsReservedWindowsName(string segment) {
    // Only the part before the first dot is compared. So "nul.txt" matches NUL and is rejected,
    // while "console.txt" and "COM10" pass, since the numbers only run from 1 to 9.
    string stem = segment.Split('.', 2)[0];
    return stem.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
           stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
           stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
           stem.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
           Enumerable.Range(1, 9).Any(number =>
             stem.Equals($"COM{number}", StringComparison.OrdinalIgnoreCase) ||
             stem.Equals($"LPT{number}", StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>
  /// Records the first spelling of each directory prefix, case-insensitively. For example, after
  /// "Bin/a.dll", the path "bin/b.dll" finds "Bin" under the key "bin", the ordinal comparison
  /// fails, and it throws.
  /// </summary>
  private static void ValidateDirectoryCasing(
    string path,
    Dictionary<string, string> directoryCasings) {
    string[] segments = path.Split('/');
    for (int depth = 1; depth < segments.Length; depth++) {
      string directory = string.Join('/', segments.Take(depth));
      if (directoryCasings.TryGetValue(directory, out string? existing) &&
          !StringComparer.Ordinal.Equals(existing, directory)) {
        throw new InvalidDataException("The package contains case-ambiguous directory paths.");
      }
      directoryCasings[directory] = directory;
    }
  }

  /// <summary>
  /// Rejects non-objects, unknown names and names repeated in the JSON text. Any required name that
  /// is absent leaves seen smaller than allowed.
  /// </summary>
  private static void RequireExactProperties(JsonElement element, params string[] names) {
    if (element.ValueKind != JsonValueKind.Object)
      throw new InvalidDataException("A package catalog object is invalid.");
    var allowed = new HashSet<string>(names, StringComparer.Ordinal);
    var seen = new HashSet<string>(StringComparer.Ordinal);
    foreach (var property in element.EnumerateObject()) {
      if (!allowed.Contains(property.Name) || !seen.Add(property.Name))
        throw new InvalidDataException("The package catalog has unknown or duplicate fields.");
    }
    if (seen.Count != allowed.Count)
      throw new InvalidDataException("The package catalog is missing a required field.");
  }

  private static byte[] ReadBoundedFile(string path, int maxBytes, string description) {
    if (!File.Exists(path))
      throw new InvalidDataException("The " + description + " is missing.");
    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    // A missing or empty file, or one over the cap, is rejected. Because maxBytes is an int, the
    // checked cast below cannot overflow.
    if (stream.Length <= 0 || stream.Length > maxBytes)
      throw new InvalidDataException("The " + description + " size is outside the safety limit.");
    var buffer = new byte[checked((int)stream.Length)];
    // ReadExactly throws EndOfStreamException if the file is shorter than the reported length by
    // the time it is read.
    stream.ReadExactly(buffer);
    // A second read catches a concurrently-growing attacker-writable file.
    if (stream.ReadByte() != -1) {
      CryptographicOperations.ZeroMemory(buffer);
      throw new InvalidDataException("The " + description + " grew while it was being read.");
    }
    return buffer;
  }

  /// <summary>
  /// The comparison ignores case so that metadata names in any casing are recognized, which lets
  /// both the parser and EnumeratePayload reject those variants.
  /// </summary>
  private static bool IsCatalogMetadata(string path) =>
    StringComparer.OrdinalIgnoreCase.Equals(path, CatalogFileName) ||
    StringComparer.OrdinalIgnoreCase.Equals(path, SignatureFileName);

  /// <summary>
  /// Exactly 64 characters, digits or lowercase a to f. Uppercase hex is rejected, so a digest has
  /// only one accepted spelling.
  /// </summary>
  private static bool IsLowerSha256(string value) =>
    value.Length == 64 && value.All(character =>
      character is >= '0' and <= '9' or >= 'a' and <= 'f');

  /// <summary>
  /// In both parsed and enumerated catalogs, Files is held in ordinal path order.
  /// </summary>
  private sealed record Catalog(string Version, IReadOnlyList<CatalogFile> Files);
  private sealed record CatalogFile(string Path, long Size, string Sha256);
}
