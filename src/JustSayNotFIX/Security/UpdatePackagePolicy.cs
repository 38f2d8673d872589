/*
 * Validates, extracts and installs application update packages, and guards the stored release
 * version against rollback. ExtractValidatedPackage pre-scans every ZIP entry through
 * ValidateArchive and NormalizeEntryPath into a plan before touching disk. It then writes the plan
 * into a new staging directory while enforcing byte limits on the real stream, and rescans the
 * result with ValidateExtractedApplication. CommitStagedApplication revalidates that staging tree
 * and applies the anti-rollback check against the two version files. It then swaps the stage into
 * place, keeping the old installation as a rollback copy. On failure it moves directories back and
 * restores both version files from snapshots taken before any move.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace JustSayNotFIX.Security;

internal static class UpdatePackagePolicy
{
    /// <summary>
    /// Counts every archive entry, or every file and directory found on disk during revalidation,
    /// including directory entries.
    /// </summary>
    public const int MaxEntries = 4096;
    public const int MaxPathLength = 240;
    public const int MaxPathDepth = 32;
    /// <summary>
    /// 1 GiB total across all files; the per-file cap below is 512 MiB.
    /// </summary>
    public const long MaxExpandedBytes = 1024L * 1024L * 1024L;
    public const long MaxSingleFileBytes = 512L * 1024L * 1024L;
    /// <summary>
    /// Applied only to entries declared larger than 1 MiB, as uncompressed length divided by
    /// compressed length.
    /// </summary>
    public const double MaxCompressionRatio = 200;

    /// <summary>
    /// Paths are relative to the package root and use platform separators; each must exist with
    /// non-zero length in the staged tree.
    /// </summary>
    private static readonly string[] RequiredFiles =
    {
        "JustSayNotFIX.exe", "JustSayNotFIX.dll", "JustSayNotFIX.deps.json",
        "JustSayNotFIX.runtimeconfig.json", "coreclr.dll", "hostfxr.dll",
        "PresentationFramework.dll", "System.Security.Cryptography.Pkcs.dll",
        "System.Security.Cryptography.ProtectedData.dll",
        Path.Combine("dpi", "exe", "sing-box.exe"),
        Path.Combine("dpi", "exe", "wintun.dll"),
        Path.Combine("dpi", "exe", "winws.exe"),
        Path.Combine("dpi", "exe", "WinDivert.dll"),
        Path.Combine("dpi", "exe", "WinDivert64.sys"),
        Path.Combine("ThirdPartyNotices", "sing-box-LICENSE.txt"),
        Path.Combine("ThirdPartyNotices", "sing-box-PROVENANCE.md"),
    };

    /// <summary>
    /// Performs the complete security-critical archive sequence into a fresh
    /// non-existent destination.  All callers share this transaction so a new
    /// validator cannot be added without also being wired into extraction.
    /// The destination is then independently revalidated after extraction.
    /// </summary>
    public static void ExtractValidatedPackage(string zipPath, string destination)
    {
        // Refusing an existing path means the catch below can delete the destination without
        // removing anything this call did not create. The check sits outside the try, so a
        // pre-existing directory is never deleted.
        if (Directory.Exists(destination) || File.Exists(destination))
            throw new IOException("Update staging destination already exists.");
        using var archive = ZipFile.OpenRead(zipPath);
        // The whole archive is checked before the destination is created, so a rejected package
        // leaves nothing on disk.
        var plan = ValidateArchive(archive);
        Directory.CreateDirectory(destination);
        try
        {
            // Directories are created first; the file loop still creates parents because an
            // archive need not contain explicit directory entries.
            foreach (var item in plan.Where(item => item.IsDirectory))
                Directory.CreateDirectory(ToDestination(destination, item.RelativePath));
            foreach (var item in plan.Where(item => !item.IsDirectory))
            {
                var output = ToDestination(destination, item.RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                using var input = item.Entry.Open();
                // CreateNew throws if the file already exists, which also backs up the
                // case-insensitive duplicate rejection done during planning.
                using var target = new FileStream(output, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 81920, FileOptions.WriteThrough);
                // The ZIP header is attacker controlled; use it only for up-front
                // estimates.  Copy against the actually extracted byte count so a
                // lying header cannot turn pre-scan limits into size-bomb bypasses.
                var buffer = new byte[81920];
                long actuallyWritten = 0;
                while (true)
                {
                    var read = input.Read(buffer, 0, buffer.Length);
                    if (read == 0) break;
                    // An overflow here raises OverflowException, which the catch below treats like
                    // any other failure.
                    actuallyWritten = checked(actuallyWritten + read);
                    // The limit is checked before the chunk is written. For example, an entry
                    // declaring 10 bytes whose stream yields 4096 bytes throws with nothing
                    // written for that read.
                    if (actuallyWritten > item.Entry.Length || actuallyWritten > MaxSingleFileBytes)
                        throw new InvalidDataException("Expanded ZIP entry exceeded its declared size.");
                    target.Write(buffer, 0, read);
                }
                target.Flush(flushToDisk: true);
                // Also rejects streams that end early, e.g. 900 bytes produced for a declared
                // 1000.
                if (actuallyWritten != item.Entry.Length)
                    throw new InvalidDataException("Expanded ZIP entry size does not match its metadata.");
            }
            // Rescans what actually landed on disk, including the required-file list, before the
            // stage is reported as successful.
            ValidateExtractedApplication(destination);
        }
        catch
        {
            // Remove any mixed output immediately so no partial tree remains reachable.
            TryDeleteDirectory(destination);
            throw;
        }
    }

    /// <summary>
    /// Returns the plan in archive order. Every limit and collision rule is checked across all
    /// entries before anything is returned.
    /// </summary>
    private static List<PlannedEntry> ValidateArchive(ZipArchive archive)
    {
        // An empty archive is rejected as well as one above MaxEntries.
        if (archive.Entries.Count == 0 || archive.Entries.Count > MaxEntries)
            throw new InvalidDataException("The ZIP entry count is outside the safety limit.");

        // casePaths holds every normalized path, files and directories alike; files holds only
        // file paths and drives the prefix-collision pass.
        var casePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Maps each directory prefix to the exact spelling first seen. For example, "Lib/a.dll"
        // followed by "lib/b.dll" finds "Lib" for "lib" and is rejected.
        var directoryCasePaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var resultPlan = new List<PlannedEntry>(archive.Entries.Count);
        long total = 0;

        foreach (var entry in archive.Entries)
        {
            var normalized = NormalizeEntryPath(entry.FullName, out var isDirectory);
            // Catches "a.txt" against "A.TXT", and also "dir/" against "dir", since both normalize
            // to "dir".
            if (!casePaths.Add(normalized))
                throw new InvalidDataException("The ZIP contains duplicate case-insensitive paths.");
            var segments = normalized.Split('/');
            // A directory entry registers all its segments, including itself; a file registers
            // only its parent segments.
            var directoryPrefixes = isDirectory ? segments.Length : segments.Length - 1;
            for (var count = 1; count <= directoryPrefixes; count++)
            {
                var prefix = string.Join('/', segments.Take(count));
                if (directoryCasePaths.TryGetValue(prefix, out var previous)
                    && !string.Equals(previous, prefix, StringComparison.Ordinal))
                    throw new InvalidDataException("The ZIP contains case-ambiguous directory paths.");
                directoryCasePaths[prefix] = prefix;
            }
            if (IsReparseEntry(entry))
                throw new InvalidDataException("The ZIP contains a symbolic link or reparse point.");
            if (isDirectory)
            {
                if (entry.Length != 0) throw new InvalidDataException("A ZIP directory entry contains data.");
            }
            else
            {
                if (!files.Add(normalized)) throw new InvalidDataException("The ZIP contains duplicate files.");
                // A negative declared length is rejected along with oversized ones.
                if (entry.Length < 0 || entry.Length > MaxSingleFileBytes)
                    throw new InvalidDataException("A ZIP entry exceeds the per-file size limit.");
                total = checked(total + entry.Length);
                if (total > MaxExpandedBytes)
                    throw new InvalidDataException("The ZIP exceeds the expanded-size limit.");
                // Example: a 100 MiB entry stored in 400 KiB has a ratio of 256 and is rejected. A
                // large entry with a non-positive compressed length is rejected outright.
                if (entry.Length > 1024L * 1024 && (entry.CompressedLength <= 0
                    || (double)entry.Length / entry.CompressedLength > MaxCompressionRatio))
                    throw new InvalidDataException("The ZIP compression ratio exceeds the safety limit.");
            }
            resultPlan.Add(new PlannedEntry(entry, normalized, isDirectory));
        }
        // Runs after all entries are seen so the check does not depend on order. A file "bin" and
        // an entry "bin/x.dll" collide whichever comes first.
        foreach (var normalized in casePaths)
        {
            var segments = normalized.Split('/');
            for (var count = 1; count < segments.Length; count++)
            {
                var prefix = string.Join('/', segments.Take(count));
                if (files.Contains(prefix))
                    throw new InvalidDataException("The ZIP contains a file/directory path collision.");
            }
        }
        return resultPlan;
    }

    /// <summary>
    /// Shared by archive planning and on-disk revalidation. It returns the forward-slash, NFC form
    /// and reports whether a trailing slash marked a directory; any rejected input throws.
    /// </summary>
    private static string NormalizeEntryPath(string original, out bool isDirectory)
    {
        // The length limit applies to the raw name, before backslash conversion and normalization.
        if (string.IsNullOrWhiteSpace(original) || original.Length > MaxPathLength
            || original.Any(char.IsControl))
            throw new InvalidDataException("The ZIP contains an invalid path.");
        // NFC makes precomposed and decomposed spellings of the same name identical, so the
        // ordinal case-insensitive sets can see them as duplicates.
        var normalized = original.Replace('\\', '/').Normalize(NormalizationForm.FormC);
        isDirectory = normalized.EndsWith('/');
        // Removes every trailing slash, so "a//" becomes directory "a".
        normalized = normalized.TrimEnd('/');
        // The colon test rejects drive-qualified paths such as "C:x" and names with a stream
        // suffix such as "file:stream".
        if (normalized.Length == 0 || normalized.StartsWith('/') || normalized.Contains(':'))
            throw new InvalidDataException("The ZIP contains an absolute or empty path.");
        var segments = normalized.Split('/');
        // Empty segments come from doubled or leading separators such as "a//b". Trailing spaces
        // and dots are refused because Windows drops them, which would make "a." and "a" name the
        // same file.
        if (segments.Length > MaxPathDepth || segments.Any(segment =>
            segment.Length == 0 || segment is "." or ".." || segment.EndsWith(' ')
            || segment.EndsWith('.') || segment.IndexOfAny(new[] { '<', '>', '"', '|', '?', '*' }) >= 0
            || IsReservedWindowsName(segment)))
            throw new InvalidDataException("The ZIP contains an unsafe Windows path.");
        // Rejoins the already-validated segments, so the result is the normalized string itself.
        return string.Join('/', segments);
    }

    private static bool IsReservedWindowsName(string segment)
    {
        // Only the part before the first dot counts, so "nul.txt" is treated as NUL. "console"
        // passes because the stem must match exactly.
        var stem = segment.Split('.')[0];
        return stem.Equals("CON", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("PRN", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("AUX", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("NUL", StringComparison.OrdinalIgnoreCase)
            || Enumerable.Range(1, 9).Any(number => stem.Equals($"COM{number}", StringComparison.OrdinalIgnoreCase)
                || stem.Equals($"LPT{number}", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsReparseEntry(ZipArchiveEntry entry)
    {
        // The upper 16 bits hold the Unix mode; 0xA000 in its file-type bits marks a symbolic
        // link. The low bit 0x400 is the Windows reparse-point attribute.
        var mode = (entry.ExternalAttributes >> 16) & 0xF000;
        return mode == 0xA000 || (entry.ExternalAttributes & 0x400) != 0;
    }

    private static string ToDestination(string root, string relative)
    {
        // The trailing separator stops a sibling such as "stage2" from passing the prefix check
        // for root "stage".
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var destination = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!destination.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The ZIP destination escaped the staging directory.");
        return destination;
    }

    /// <summary>
    /// Public and called on its own from CommitStagedApplication, so it depends only on what is on
    /// disk. It throws on the first violation found.
    /// </summary>
    public static void ValidateExtractedApplication(string root)
    {
        var fullRoot = Path.GetFullPath(root);
        if (!Directory.Exists(fullRoot)) throw new DirectoryNotFoundException("The staged application directory is missing.");
        if ((File.GetAttributes(fullRoot) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("The staged application root is a reparse point.");
        var entries = 0;
        long fileBytes = 0;
        // An explicit stack walks the tree depth-first. A reparse point throws before it can be
        // pushed, so links are never followed.
        var pending = new Stack<string>();
        pending.Push(fullRoot);
        while (pending.Count > 0)
        {
            foreach (var child in Directory.EnumerateFileSystemEntries(pending.Pop()))
            {
                entries++;
                if (entries > MaxEntries)
                    throw new InvalidDataException("The staged package contains too many entries.");
                var attributes = File.GetAttributes(child);
                // Builds the same shape as an archive name, with forward slashes and a trailing
                // slash for directories, so on-disk names face the archive path rules.
                var relative = Path.GetRelativePath(fullRoot, child).Replace(Path.DirectorySeparatorChar, '/');
                if ((attributes & FileAttributes.Directory) != 0) relative += "/";
                // The return value is unused; only the exception matters.
                NormalizeEntryPath(relative, out _);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("The staged package contains a reparse point.");
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    pending.Push(child);
                    continue;
                }
                var info = new FileInfo(child);
                if (info.Length > MaxSingleFileBytes)
                    throw new InvalidDataException("The staged package contains an oversized file.");
                fileBytes = checked(fileBytes + info.Length);
                if (fileBytes > MaxExpandedBytes)
                    throw new InvalidDataException("The staged package exceeds the expanded-size limit.");
            }
        }
        // Every product requirement, runtime witness and embedded support asset is
        // verified in the staged tree before it replaces the running installation.
        var missing = RequiredFiles.Where(relative =>
        {
            var path = Path.Combine(fullRoot, relative);
            // A zero-length file counts as missing.
            return !File.Exists(path) || new FileInfo(path).Length == 0;
        }).ToList();
        // The message lists bare file names, so "dpi/exe/winws.exe" appears as "winws.exe".
        if (missing.Count > 0)
            throw new InvalidDataException("The application package is incomplete: "
                + string.Join(", ", missing.Select(Path.GetFileName)) + ".");
    }
    public static Version ParseReleaseVersion(string? value)
    {
        // A null value yields no components, and the whitespace test below then rejects it.
        var components = value?.Split('.') ?? Array.Empty<string>();
        // Version.Parse accepts culture signs/forms and huge components.  Accept
        // only canonical three-part ASCII releases so all components share one
        // spelling and cannot overflow or reinterpret policy.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 32 || components.Length != 3
            || components.Any(component => component.Length == 0
                || (component.Length > 1 && component[0] == '0')
                || component.Any(character => !char.IsAsciiDigit(character)))
            || !Version.TryParse(value, out var version) || version.Major < 0 || version.Minor < 0
            || version.Build < 0 || version.Revision != -1)
            throw new InvalidDataException("The release version is invalid.");
        return version;
    }
    // The three-component release identity must equal the executable's first three version fields.
    public static void ValidateApplicationVersion(string root, string expectedVersion)
    {
        // Resolves the executable inside the given root and defers to ValidateExecutableVersion.
        ValidateExecutableVersion(Path.Combine(root, InstallSecurity.ApplicationExecutableName), expectedVersion);
    }

    public static void ValidateExecutableVersion(string executablePath, string expectedVersion)
    {
        var expected = ParseReleaseVersion(expectedVersion);
        var actualText = FileVersionInfo.GetVersionInfo(executablePath).FileVersion;
        if (string.IsNullOrWhiteSpace(actualText) || !Version.TryParse(actualText, out var actual)
            || actual.Major != expected.Major || actual.Minor != expected.Minor
            || Math.Max(actual.Build, 0) != Math.Max(expected.Build, 0))
            throw new InvalidDataException("The signed executable version does not match the manifest.");
    }

    /// <summary>
    /// Equal versions pass, so reinstalling the same release is allowed.
    /// </summary>
    public static void EnsureNotRollback(string candidateValue, params string[] acceptedValues)
    {
        var candidate = ParseReleaseVersion(candidateValue);
        // Blank values come from missing state files and are skipped. A non-blank malformed stored
        // value throws rather than being ignored.
        foreach (var value in acceptedValues.Where(value => !string.IsNullOrWhiteSpace(value)))
        {
            if (candidate < ParseReleaseVersion(value))
                throw new InvalidDataException("The update was rejected by the local anti-rollback policy.");
        }
    }

    /// <summary>
    /// A missing file reads as "", which EnsureNotRollback and HighestVersion treat as no stored
    /// version.
    /// </summary>
    public static string ReadSmallTextFile(string path)
    {
        if (!File.Exists(path)) return "";
        var info = new FileInfo(path);
        if (info.Length > 256) throw new InvalidDataException("Update version state is oversized.");
        return File.ReadAllText(path).Trim();
    }
    /// <summary>
    /// Returns the rollback directory holding the previous installation, or "" when there was none.
    /// All checks and snapshots happen before the first move.
    /// </summary>
    public static string CommitStagedApplication(string stagedDirectory, string applicationDirectory,
        string rollbackRoot, string versionFile, string highestVersionFile, string version)
    {
        ValidateExtractedApplication(stagedDirectory);
        // An invalid candidate version also throws here, before any directory is moved.
        EnsureNotRollback(version, ReadSmallTextFile(versionFile), ReadSmallTextFile(highestVersionFile));
        Directory.CreateDirectory(Path.GetDirectoryName(applicationDirectory)!);
        Directory.CreateDirectory(rollbackRoot);
        var previousVersion = ReadSmallTextFile(versionFile);
        var safeVersion = string.IsNullOrWhiteSpace(previousVersion) ? "unknown" : previousVersion.Replace('.', '_');
        // The UTC timestamp and GUID keep rollback names unique even when the same previous
        // version is replaced more than once.
        var rollback = Path.Combine(rollbackRoot, $"app-{safeVersion}-{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}");
        // Capture can throw on an oversized state file, which still happens before any move.
        var versionSnapshot = FileSnapshot.Capture(versionFile);
        var highestSnapshot = FileSnapshot.Capture(highestVersionFile);
        // These flags record which moves completed, so the catch undoes only those.
        var movedOld = false;
        var installedStage = false;
        try
        {
            if (Directory.Exists(applicationDirectory)) { Directory.Move(applicationDirectory, rollback); movedOld = true; }
            Directory.Move(stagedDirectory, applicationDirectory); installedStage = true;
            WriteTextAtomic(versionFile, version);
            // Uses the pre-commit snapshot, so the stored highest value only ever increases; a tie
            // keeps the new string.
            var highest = HighestVersion(version, highestSnapshot.Text);
            WriteTextAtomic(highestVersionFile, highest);
            return movedOld ? rollback : "";
        }
        catch (Exception failure)
        {
            var recoveryFailures = new List<Exception>();
            if (installedStage && Directory.Exists(applicationDirectory))
            {
                try { Directory.Move(applicationDirectory, stagedDirectory); }
                catch (Exception exception) { recoveryFailures.Add(exception); }
            }
            // The old tree goes back only if the application path is now free; otherwise the move
            // would nest it or fail.
            if (movedOld && Directory.Exists(rollback) && !Directory.Exists(applicationDirectory))
            {
                try { Directory.Move(rollback, applicationDirectory); }
                catch (Exception exception) { recoveryFailures.Add(exception); }
            }
            // Restore state files independently: it is valid on a first-ever
            // installation for both snapshots to be legitimately absent.
            try { versionSnapshot.Restore(versionFile); } catch (Exception exception) { recoveryFailures.Add(exception); }
            try { highestSnapshot.Restore(highestVersionFile); } catch (Exception exception) { recoveryFailures.Add(exception); }

            // The original failure comes first in the inner exceptions; if every recovery step
            // succeeded, it is rethrown unchanged.
            if (recoveryFailures.Count > 0)
                throw new AggregateException("Update commit failed and exact rollback also failed.",
                    new[] { failure }.Concat(recoveryFailures));
            throw;
        }
    }

    /// <summary>
    /// Writes UTF-8 without a BOM to a uniquely named temporary file beside the target, flushes it
    /// to disk, then moves it over the target. The target is replaced only after the full value is
    /// flushed.
    /// </summary>
    public static void WriteTextAtomic(string path, string value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".new-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
            {
                writer.Write(value); writer.Flush(); stream.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists; errors are swallowed so
            // cleanup cannot mask the write's own exception.
            try { File.Delete(temp); } catch { }
        }
    }

    /// <summary>
    /// Swallows every error so that cleanup inside a catch cannot replace the exception being
    /// rethrown.
    /// </summary>
    public static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
    }

    private static string HighestVersion(string candidate, string previous)
    {
        // Parsed before the blank check so an invalid candidate always throws. Strings are
        // returned rather than Version values, keeping the stored spelling.
        var current = ParseReleaseVersion(candidate);
        if (string.IsNullOrWhiteSpace(previous)) return candidate;
        return current >= ParseReleaseVersion(previous) ? candidate : previous;
    }

    /// <summary>
    /// Carries the validated relative path so extraction never uses the entry's raw name.
    /// </summary>
    private sealed record PlannedEntry(ZipArchiveEntry Entry, string RelativePath, bool IsDirectory);

    /// <summary>
    /// Records whether the path existed, whether it was a directory, and the file bytes, so Restore
    /// can recreate that exact state.
    /// </summary>
    private sealed record FileSnapshot(bool Exists, bool WasDirectory, byte[] Bytes)
    {
        public string Text => Exists && !WasDirectory ? Encoding.UTF8.GetString(Bytes).Trim() : "";
        public static FileSnapshot Capture(string path)
        {
            if (Directory.Exists(path)) return new FileSnapshot(true, true, Array.Empty<byte>());
            if (!File.Exists(path)) return new FileSnapshot(false, false, Array.Empty<byte>());
            var bytes = File.ReadAllBytes(path);
            // Same 256-byte limit as ReadSmallTextFile.
            if (bytes.Length > 256) throw new InvalidDataException("Update version state is oversized.");
            return new FileSnapshot(true, false, bytes);
        }
        public void Restore(string path)
        {
            if (WasDirectory)
            {
                if (File.Exists(path)) File.Delete(path);
                Directory.CreateDirectory(path);
                return;
            }
            // A file that did not exist before the commit is removed again, returning a first
            // installation to having no state files.
            if (!Exists) { File.Delete(path); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".restore-" + Guid.NewGuid().ToString("N");
            // Restores through a temporary file and a replacing move, mirroring WriteTextAtomic.
            try { File.WriteAllBytes(temp, Bytes); File.Move(temp, path, overwrite: true); }
            finally { try { File.Delete(temp); } catch { } }
        }
    }
}
