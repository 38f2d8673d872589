/*
 * Applies a staged, signed update to the machine-wide install, or otherwise shows the bootstrap
 * window, all under one global mutex. Main may first wait for an earlier bootstrap process, then
 * takes the mutex without blocking and sends the apply command to BootstrapUpdateHelper.Run. Run
 * checks its arguments and paths, verifies the package against the helper's own signer and rejects
 * rollbacks. It then writes the ready file, waits for the running application to exit, verifies
 * again, commits and relaunches. On failure it records only the exception type and deletes the
 * staged directory; if the application may already be stopped, it relaunches the existing install
 * after verifying it.
 */
using System.Security.Principal;
using JustSayNotFIX.Security;

namespace JsfixBootstrap;

internal static class BootstrapUpdateHelper
{
    private const string ApplyCommand = "--apply-staged-update";

    /// <summary>
    /// The comparison is ordinal, so only the exact first argument selects update mode and case
    /// variants fall through to the UI.
    /// </summary>
    public static bool IsApplyCommand(string[] args) =>
        args.Length > 0 && string.Equals(args[0], ApplyCommand, StringComparison.Ordinal);

    public static int Run(string[] args)
    {
        // This is set just before the wait. From then on, a failure must try to relaunch the
        // installed application.
        var applicationStopped = false;
        try
        {
            // The expected layout is exactly five entries: command, staged directory, version
            // string, PID of the running application and readiness file path. The PID must be
            // positive and not this process's own.
            if (args.Length != 5 || !int.TryParse(args[3], out var pid) || pid <= 0 || pid == Environment.ProcessId)
                throw new InvalidDataException("Invalid transactional update arguments.");

            var machineRoot = InstallSecurity.MachineInstallRoot;
            var installRoot = InstallSecurity.MachineApplicationDirectory;
            var stagingRoot = Path.Combine(machineRoot, "staging");
            var stagedPath = Path.GetFullPath(args[1]);
            // The staged directory must be a direct child of staging: staging\pkg passes, but
            // staging\a\pkg fails because its parent is not the staging root. Trailing separators
            // are trimmed so both sides compare alike.
            if (!InstallSecurity.IsPathWithin(stagedPath, stagingRoot) ||
                !string.Equals(Path.GetDirectoryName(stagedPath)?.TrimEnd(Path.DirectorySeparatorChar),
                    Path.GetFullPath(stagingRoot).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The staged update path is outside the protected staging root.");
            var readyPath = Path.GetFullPath(args[4]);
            // The ready file follows the same direct-child rule, and its name must also begin with
            // "ready-".
            if (!InstallSecurity.IsPathWithin(readyPath, stagingRoot) ||
                !string.Equals(Path.GetDirectoryName(readyPath), Path.GetFullPath(stagingRoot), StringComparison.OrdinalIgnoreCase) ||
                !Path.GetFileName(readyPath).StartsWith("ready-", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The update readiness path is outside protected staging.");

            var helperPath = Environment.ProcessPath ?? throw new InvalidOperationException("Cannot resolve the update helper executable.");
            // Only a helper running from the installed bootstrap location may commit, and that
            // helper's signer key is what the package is verified against.
            if (!string.Equals(Path.GetFullPath(helperPath), Path.GetFullPath(BootstrapForm.InstalledBootstrap), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Transactional update must run from the protected helper path.");

            BootstrapForm.EnsureMachineInstallRoot();
            var signerKeyId = AuthenticodeVerifier.GetVerifiedSignerKeyId(helperPath);
            PackageCatalogVerifier.VerifyProductionPackage(stagedPath, args[2], signerKeyId);
            // The version is checked against both the current and the highest recorded versions
            // read from the install root.
            UpdatePackagePolicy.EnsureNotRollback(args[2], [
                UpdatePackagePolicy.ReadSmallTextFile(Path.Combine(machineRoot, "version.txt")),
                UpdatePackagePolicy.ReadSmallTextFile(Path.Combine(machineRoot, "highest-version.txt"))
            ]);
            // This file is written only after every pre-stop check has passed, and the wait for
            // the application starts after it.
            UpdatePackagePolicy.WriteTextAtomic(readyPath, "ready");
            applicationStopped = true;
            WaitForApplication(pid, installRoot);

            // Never commit package payload that was last trusted before the UI
            // process was stopped, even if the pre-stop catalog check passed.
            PackageCatalogVerifier.VerifyProductionPackage(stagedPath, args[2], signerKeyId);
            UpdatePackagePolicy.CommitStagedApplication(
                stagedPath,
                installRoot,
                Path.Combine(machineRoot, "rollback"),
                Path.Combine(machineRoot, "version.txt"),
                Path.Combine(machineRoot, "highest-version.txt"),
                args[2]);
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = InstallSecurity.MachineApplicationExecutable,
                WorkingDirectory = installRoot,
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(startInfo);
            return 0;
        }
        catch (Exception ex)
        {
            // The failure is recorded before cleanup and relaunch, so the record is written even
            // if those steps go wrong.
            WriteSanitizedFailure(ex);
            CleanupRejectedStage(args);
            if (applicationStopped)
                TryLaunchVerifiedInstalledApplication();
            return 1;
        }
    }

    /// <summary>
    /// The current install directory is verified against version.txt with the helper's signer
    /// before launch. Any exception, including a failed verification, is swallowed and nothing
    /// starts.
    /// </summary>
    private static void TryLaunchVerifiedInstalledApplication()
    {
        try
        {
            var helperPath = Environment.ProcessPath;
            var signerKeyId = AuthenticodeVerifier.GetVerifiedSignerKeyId(helperPath!);
            var installRoot = InstallSecurity.MachineApplicationDirectory;
            var version = UpdatePackagePolicy.ReadSmallTextFile(Path.Combine(InstallSecurity.MachineInstallRoot, "version.txt"));
            PackageCatalogVerifier.VerifyProductionPackage(installRoot, version, signerKeyId);
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = InstallSecurity.MachineApplicationExecutable,
                WorkingDirectory = installRoot,
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(startInfo);
        }
        catch { }
    }

    private static void CleanupRejectedStage(string[] args)
    {
        // Without a staged-path argument there is nothing to delete.
        if (args.Length < 2) return;
        try
        {
            var stagedPath = Path.GetFullPath(args[1]);
            var stagingRoot = Path.Combine(InstallSecurity.MachineInstallRoot, "staging");
            // Run's direct-child rule applies here too, so only a directory immediately under
            // staging is ever removed.
            if (InstallSecurity.IsPathWithin(stagedPath, stagingRoot) &&
                string.Equals(Path.GetDirectoryName(stagedPath), Path.GetFullPath(stagingRoot), StringComparison.OrdinalIgnoreCase))
                UpdatePackagePolicy.TryDeleteDirectory(stagedPath);
        }
        catch { }
    }

    private static void WaitForApplication(int pid, string expectedDirectory)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has this id. That exception
            // is caught below, so an application that has already exited counts as stopped.
            using var process = System.Diagnostics.Process.GetProcessById(pid);
            var processPath = process.MainModule?.FileName;
            // The helper waits only if the PID belongs to the expected executable, not to any
            // process that happens to reuse the id.
            if (processPath == null || !InstallSecurity.IsExpectedExecutable(processPath, Path.GetDirectoryName(expectedDirectory)!))
                throw new InvalidDataException("The update wait PID is not the installed application.");
            // The wait lasts up to 120 000 ms, which is two minutes. A timeout aborts the update
            // through Run's failure path.
            if (!process.WaitForExit(120_000))
                throw new TimeoutException("The application did not exit for transactional update.");
        }
        catch (ArgumentException)
        {
        }
    }

    private static void WriteSanitizedFailure(Exception exception)
    {
        try
        {
            // Only the type name is stored, for example "Transactional update failed
            // (TimeoutException)."; the message text never is. Write errors are ignored so they
            // cannot replace the original failure.
            UpdatePackagePolicy.WriteTextAtomic(
                Path.Combine(InstallSecurity.MachineInstallRoot, "update-error.txt"),
                $"Transactional update failed ({exception.GetType().Name}).");
        }
        catch { }
    }
}

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // This runs before the mutex is taken, so a bootstrap started by an exiting predecessor
        // gives it time to release the mutex.
        WaitForPreviousBootstrap(args);
        using var mutex = new Mutex(false, @"Global\JustSayNotFIX_Bootstrap");
        var acquired = false;
        try
        {
            // With a zero timeout a second instance does not queue; it returns 0 at once. An
            // abandoned mutex passes ownership to this thread, so it counts as acquired.
            try { acquired = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) return 0;
            if (BootstrapUpdateHelper.IsApplyCommand(args))
                return BootstrapUpdateHelper.Run(args);
            ApplicationConfiguration.Initialize();
            Application.Run(new BootstrapForm());
            return 0;
        }
        finally
        {
            // The release happens only when the mutex is owned, because ReleaseMutex throws on a
            // mutex this thread does not own.
            if (acquired)
            {
                try { mutex.ReleaseMutex(); }
                catch { }
            }
        }
    }

    private static void WaitForPreviousBootstrap(string[] args)
    {
        // Any other argument shape skips the wait, so normal launches start immediately.
        if (args.Length != 2 ||
            !string.Equals(args[0], "--wait-for-bootstrap-pid", StringComparison.Ordinal) ||
            !int.TryParse(args[1], out var pid) ||
            pid <= 0 ||
            pid == Environment.ProcessId)
            return;
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(pid);
            // The wait lasts at most 30 000 ms. After a timeout or a missing process, startup
            // continues and may then fail to get the mutex.
            process.WaitForExit(30_000);
        }
        catch { }
    }
}
