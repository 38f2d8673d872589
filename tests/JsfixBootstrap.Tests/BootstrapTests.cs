/*
 * Runs the built bootstrap as a separate mono process and checks only its exit code, its stderr
 * and what it leaves on disk. Each test instance gets its own temporary working directory, which
 * is the process's working directory and is deleted again in Dispose. The tests cover three
 * behaviours: the window stays open, a rejected staged update writes the error file and removes
 * its stage, and a stage outside "staging" is refused and left in place.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace JsfixBootstrap.Tests;

/// <summary>
/// Starts the built bootstrap under Mono in a fresh working directory, where the machine install
/// root is "JustSayNotFIX" (Program Files is empty there).
/// </summary>
public sealed class BootstrapTests : IDisposable
{
    /// <summary>
    /// Single throws if the test assembly carries no "BootstrapExe" metadata entry or carries more
    /// than one, so a missing build setting fails every test here.
    /// </summary>
    private static readonly string BootstrapExe = typeof(BootstrapTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == "BootstrapExe").Value!;

    /// <summary>
    /// xUnit builds a new instance for each test, so no two tests share this directory.
    /// </summary>
    private readonly string workDirectory = Directory.CreateTempSubdirectory("bootstrap-").FullName;

    private string InstallRoot => Path.Combine(workDirectory, "JustSayNotFIX");

    public void Dispose() => Directory.Delete(workDirectory, true);

    private Process Start(params string[] args)
    {
        var startInfo = new ProcessStartInfo("mono") { WorkingDirectory = workDirectory, RedirectStandardError = true };
        // The path is made absolute in the test process first, because mono would otherwise
        // resolve a relative path against workDirectory.
        startInfo.ArgumentList.Add(Path.GetFullPath(BootstrapExe));
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        return Process.Start(startInfo)!;
    }

    [Fact]
    public void WindowStartsAndStaysOpen()
    {
        using var process = Start();
        // Still running after five seconds counts as success, and the process tree is killed so
        // that Dispose can delete the directory.
        var exited = process.WaitForExit(5_000);
        if (!exited) process.Kill(entireProcessTree: true);
        // Stderr is read only after the process has exited, because ReadToEnd on a live process
        // would block until it ends.
        Assert.False(exited, "The bootstrap window closed: " + (exited ? process.StandardError.ReadToEnd() : ""));
    }

    [Fact]
    public void RejectedStagedUpdateWritesErrorAndRemovesStage()
    {
        var staging = Path.Combine(InstallRoot, "staging");
        var stage = Directory.CreateDirectory(Path.Combine(staging, "stage")).FullName;
        // The stage lies inside "staging" but is empty, so the update is expected to fail at a
        // stage that the bootstrap itself is allowed to delete.
        using var process = Start("--apply-staged-update", stage, "1.2.3", Environment.ProcessId.ToString(),
            Path.Combine(staging, "ready-test"));
        process.WaitForExit();

        Assert.Equal(1, process.ExitCode);
        Assert.StartsWith("Transactional update failed (", File.ReadAllText(Path.Combine(InstallRoot, "update-error.txt")));
        Assert.False(Directory.Exists(stage));
    }

    [Fact]
    public void StagedUpdateOutsideStagingIsRefusedAndKept()
    {
        var outside = Directory.CreateDirectory(Path.Combine(workDirectory, "outside")).FullName;
        // The arguments keep the same shape as the test above, and only the stage path lies
        // outside "staging", so a failing run must leave that folder alone.
        using var process = Start("--apply-staged-update", outside, "1.2.3", Environment.ProcessId.ToString(),
            Path.Combine(InstallRoot, "staging", "ready-test"));
        process.WaitForExit();

        Assert.Equal(1, process.ExitCode);
        Assert.True(Directory.Exists(outside));
    }
}
