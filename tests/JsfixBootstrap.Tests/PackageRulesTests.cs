/*
 * Builds real payload trees, zip packages and CMS-signed catalogs in a per-test temp folder, then
 * drives UpdatePackagePolicy and PackageCatalogVerifier through them. Extraction tests check that
 * only complete, safely named archives land in a fresh folder. Catalog tests check that any change
 * to the files, the key, the version, the catalog bytes or the certificate usage is refused.
 * Commit tests run install then upgrade against one shared machine layout, and they check the
 * rollback copy and that an older version is refused. They also check the release version format
 * and that the version matches the executable.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using JustSayNotFIX.Security;
using Xunit;

namespace JsfixBootstrap.Tests;

/// <summary>Safe extraction, the signed catalog, and commit with rollback (jobs 5 to 7).</summary>
public sealed class PackageRulesTests : IDisposable
{
    /// <summary>
    /// A fresh instance per test means each test starts with an empty work folder, which Dispose
    /// removes.
    /// </summary>
    private readonly string work = Directory.CreateTempSubdirectory("package-").FullName;

    // The machine install layout that the commit tests share.
    private string App => Path.Combine(work, "machine", "app");
    private string RollbackRoot => Path.Combine(work, "machine", "rollback");
    private string VersionFile => Path.Combine(work, "machine", "version.txt");
    private string HighestFile => Path.Combine(work, "machine", "highest-version.txt");

    public void Dispose() => Directory.Delete(work, true);

    /// <summary>Writes a payload tree holding every required file; the executable is this test assembly.</summary>
    private string WritePayload(string name)
    {
        // Every required file holds its own relative path as text, so tests can detect changed
        // bytes and check that a file was extracted correctly.
        var root = Path.Combine(work, name);
        foreach (var file in new[]
        {
            "JustSayNotFIX.dll", "JustSayNotFIX.deps.json", "JustSayNotFIX.runtimeconfig.json", "coreclr.dll",
            "hostfxr.dll", "PresentationFramework.dll", "System.Security.Cryptography.Pkcs.dll",
            "System.Security.Cryptography.ProtectedData.dll", "dpi/exe/sing-box.exe", "dpi/exe/wintun.dll",
            "dpi/exe/winws.exe", "dpi/exe/WinDivert.dll", "dpi/exe/WinDivert64.sys",
            "ThirdPartyNotices/sing-box-LICENSE.txt", "ThirdPartyNotices/sing-box-PROVENANCE.md"
        })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file))!);
            File.WriteAllText(Path.Combine(root, file), file);
        }
        // Using this test assembly as the executable gives the payload a real version, which
        // ApplicationVersionMustMatchExecutable reads back.
        File.Copy(typeof(PackageRulesTests).Assembly.Location, Path.Combine(root, "JustSayNotFIX.exe"));
        return root;
    }

    /// <summary>
    /// Writes the catalog and its detached SHA-256 CMS signature, made by the given signer or by a
    /// new self-signed RSA 2048 certificate, which it returns.
    /// </summary>
    private static X509Certificate2 SignCatalog(string root, byte[] catalog, X509Certificate2? signer = null, bool codeSigning = true)
    {
        if (signer is null)
        {
            // Each call without a signer makes a new key, so calling this twice gives two
            // different publisher key ids; the "other key" case relies on that.
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Package signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (codeSigning)
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.3")], false));
            // The validity runs from a day before to a day after now, so the certificate is valid
            // whenever the test runs.
            signer = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        }
        // A detached signature leaves the catalog bytes outside the signature file, so the catalog
        // is written next to it as its own file.
        var cms = new SignedCms(new ContentInfo(catalog), detached: true);
        cms.ComputeSignature(new CmsSigner(signer) { DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1") });
        File.WriteAllBytes(Path.Combine(root, PackageCatalogVerifier.CatalogFileName), catalog);
        File.WriteAllBytes(Path.Combine(root, PackageCatalogVerifier.SignatureFileName), cms.Encode());
        return signer;
    }

    [Fact]
    public void ExtractsPackageIntoFreshFolderOnly()
    {
        var zip = Path.Combine(work, "package.zip");
        ZipFile.CreateFromDirectory(WritePayload("payload"), zip);
        var destination = Path.Combine(work, "stage");

        UpdatePackagePolicy.ExtractValidatedPackage(zip, destination);

        Assert.Equal("dpi/exe/winws.exe", File.ReadAllText(Path.Combine(destination, "dpi", "exe", "winws.exe")));
        // Extraction refuses a destination that already exists, and that refusal must leave the
        // earlier extraction in place.
        Assert.Throws<IOException>(() => UpdatePackagePolicy.ExtractValidatedPackage(zip, destination));
        Assert.True(File.Exists(Path.Combine(destination, "JustSayNotFIX.exe")));
    }

    [Theory]
    [InlineData(null, "../evil.txt")]
    [InlineData(null, "C:/evil.txt")]
    [InlineData(null, "/evil.txt")]
    [InlineData(null, "NUL.txt")]
    [InlineData(null, "notes.txt", "NOTES.txt")]
    [InlineData(null, "data", "data/inner.txt")]
    [InlineData("coreclr.dll")]
    public void RefusesUnsafeOrIncompletePackage(string? removed, params string[] added)
    {
        var zip = Path.Combine(work, "package.zip");
        ZipFile.CreateFromDirectory(WritePayload("payload"), zip);
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update))
        {
            if (removed is not null) archive.GetEntry(removed)!.Delete();
            foreach (var name in added)
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write("x");
            }
        }
        var destination = Path.Combine(work, "stage");

        Assert.Throws<InvalidDataException>(() => UpdatePackagePolicy.ExtractValidatedPackage(zip, destination));
        // A refused package must leave no partial destination behind.
        Assert.False(Directory.Exists(destination));
    }

    [Fact]
    public void SignedCatalogVerifies()
    {
        var root = WritePayload("payload");
        using var signer = SignCatalog(root, PackageCatalogVerifier.CreateCanonicalCatalog(root, "1.0.0"));

        PackageCatalogVerifier.VerifyPackageForTests(root, "1.0.0", AuthenticodeVerifier.GetPublisherKeyId(signer));
    }

    [Theory]
    [InlineData("changed byte")]
    [InlineData("extra file")]
    [InlineData("extra folder")]
    [InlineData("other key")]
    [InlineData("other version")]
    [InlineData("other whitespace")]
    [InlineData("no code-signing usage")]
    public void SignedCatalogRefuses(string change)
    {
        var root = WritePayload("payload");
        var catalog = PackageCatalogVerifier.CreateCanonicalCatalog(root, "1.0.0");
        // The catalog is signed for the untouched tree first; each case then breaks exactly one
        // thing.
        var signer = SignCatalog(root, catalog);
        var trusted = AuthenticodeVerifier.GetPublisherKeyId(signer);
        var version = "1.0.0";
        switch (change)
        {
            // The new content has the same length and differs only in letter case, so only the
            // hash can tell the difference.
            case "changed byte": File.WriteAllText(Path.Combine(root, "coreclr.dll"), "COreclr.dll"); break;
            case "extra file": File.WriteAllText(Path.Combine(root, "extra.dll"), "x"); break;
            case "extra folder": Directory.CreateDirectory(Path.Combine(root, "empty")); break;
            case "other key": SignCatalog(root, catalog); break;
            case "other version": version = "1.0.1"; break;
            case "other whitespace":
                // The trusted signer signs a catalog that only gains a space after each comma, so
                // the signature is valid but the bytes differ from the canonical catalog of this
                // tree.
                SignCatalog(root, Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(catalog).Replace(",\"", ", \"")), signer);
                break;
            case "no code-signing usage":
                // The key without the code-signing usage is made the trusted one, so the missing
                // usage is the only thing wrong.
                trusted = AuthenticodeVerifier.GetPublisherKeyId(SignCatalog(root, catalog, codeSigning: false));
                break;
        }

        Assert.Throws<InvalidDataException>(() => PackageCatalogVerifier.VerifyPackageForTests(root, version, trusted));
    }

    [Fact]
    public void CommitInstallsThenUpgradesWithRollbackCopy()
    {
        var first = UpdatePackagePolicy.CommitStagedApplication(WritePayload("stage1"), App, RollbackRoot, VersionFile, HighestFile, "1.0.0");
        // With no previous install there is nothing to roll back, so the result is an empty
        // string.
        Assert.Equal("", first);
        Assert.False(Directory.Exists(Path.Combine(work, "stage1")));
        Assert.True(File.Exists(Path.Combine(App, "JustSayNotFIX.exe")));
        Assert.Equal("1.0.0", File.ReadAllText(VersionFile));
        Assert.Equal("1.0.0", File.ReadAllText(HighestFile));

        var rollback = UpdatePackagePolicy.CommitStagedApplication(WritePayload("stage2"), App, RollbackRoot, VersionFile, HighestFile, "1.1.0");
        // On upgrade the result is the rollback folder under RollbackRoot, and it holds the
        // previous executable.
        Assert.Equal(RollbackRoot, Path.GetDirectoryName(rollback));
        Assert.True(File.Exists(Path.Combine(rollback, "JustSayNotFIX.exe")));
        Assert.Equal("1.1.0", File.ReadAllText(VersionFile));
        Assert.Equal("1.1.0", File.ReadAllText(HighestFile));
    }

    [Fact]
    public void CommitRefusesOlderReleaseAndLeavesInstallAsItWas()
    {
        UpdatePackagePolicy.CommitStagedApplication(WritePayload("stage1"), App, RollbackRoot, VersionFile, HighestFile, "2.0.0");
        File.WriteAllText(Path.Combine(App, "marker.txt"), "installed");

        Assert.Throws<InvalidDataException>(() => UpdatePackagePolicy.CommitStagedApplication(
            WritePayload("stage2"), App, RollbackRoot, VersionFile, HighestFile, "1.9.0"));
        // The marker shows that a refused downgrade from 2.0.0 to 1.9.0 leaves the installed
        // folder and both version files untouched.
        Assert.Equal("installed", File.ReadAllText(Path.Combine(App, "marker.txt")));
        Assert.Equal("2.0.0", File.ReadAllText(VersionFile));
        Assert.Equal("2.0.0", File.ReadAllText(HighestFile));
    }

    [Theory]
    [InlineData("01.2.3")]
    [InlineData("1.2")]
    [InlineData("1.2.3.4")]
    [InlineData("+1.2.3")]
    [InlineData("-1.2.3")]
    [InlineData(" 1.2.3")]
    [InlineData("1.2.3 ")]
    [InlineData("")]
    public void ReleaseVersionMustBeCanonical(string value)
    {
        Assert.Throws<InvalidDataException>(() => UpdatePackagePolicy.ParseReleaseVersion(value));
    }

    [Fact]
    public void ApplicationVersionMustMatchExecutable()
    {
        var root = WritePayload("payload");
        var version = typeof(PackageRulesTests).Assembly.GetName().Version!;
        var release = $"{version.Major}.{version.Minor}.{version.Build}";

        UpdatePackagePolicy.ValidateApplicationVersion(root, release);
        Assert.Throws<InvalidDataException>(() => UpdatePackagePolicy.ValidateApplicationVersion(root, $"{version.Major}.{version.Minor}.{version.Build + 1}"));
    }
}
