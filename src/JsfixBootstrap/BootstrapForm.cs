using System.Diagnostics;
using System.Security.Principal;
using JustSayNotFIX.Security;

namespace JsfixBootstrap;

/// <summary>
/// The bootstrap window: shows the installed version and the last update error, and installs a
/// release package for all users through the same checks as the update helper.
/// </summary>
internal sealed class BootstrapForm : Form
{
    private readonly Label status = new() { Location = new Point(12, 12), Size = new Size(496, 40) };
    private readonly TextBox packageBox = new() { Location = new Point(120, 60), Width = 300 };
    private readonly TextBox versionBox = new() { Location = new Point(120, 92), Width = 120 };

    /// <summary>
    /// The protected helper copy sits directly in the machine install root, outside "app", which
    /// an update replaces, and outside "staging".
    /// </summary>
    public static string InstalledBootstrap => Path.Combine(InstallSecurity.MachineInstallRoot, "JsfixBootstrap.exe");

    public static void EnsureMachineInstallRoot() => Directory.CreateDirectory(InstallSecurity.MachineInstallRoot);

    public BootstrapForm()
    {
        Text = "Bootstrap";
        ClientSize = new Size(520, 126);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        var browse = new Button { Text = "Browse...", Location = new Point(430, 58), Width = 78 };
        browse.Click += Browse;
        var install = new Button { Text = "Install", Location = new Point(430, 90), Width = 78 };
        install.Click += Install;
        Controls.AddRange(new Control[]
        {
            status,
            new Label { Text = "Release package:", Location = new Point(12, 63), AutoSize = true }, packageBox, browse,
            new Label { Text = "Release version:", Location = new Point(12, 95), AutoSize = true }, versionBox, install
        });
        ShowInstalledState();
    }

    private void ShowInstalledState()
    {
        var machineRoot = InstallSecurity.MachineInstallRoot;
        var version = UpdatePackagePolicy.ReadSmallTextFile(Path.Combine(machineRoot, "version.txt"));
        var error = UpdatePackagePolicy.ReadSmallTextFile(Path.Combine(machineRoot, "update-error.txt"));
        status.Text = (version.Length == 0 ? "No version is installed." : $"Installed version: {version}")
            + (error.Length == 0 ? "" : $"{Environment.NewLine}Last update error: {error}");
    }

    private void Browse(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog { Filter = "Release package (*.zip)|*.zip" };
        if (dialog.ShowDialog(this) == DialogResult.OK) packageBox.Text = dialog.FileName;
    }

    private void Install(object? sender, EventArgs e)
    {
        var stagedPath = "";
        try
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                // Installing for all users writes under Program Files, so a standard user restarts
                // the bootstrap elevated; the new instance waits for this one to release the mutex.
                if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                {
                    Process.Start(new ProcessStartInfo(Application.ExecutablePath, $"--wait-for-bootstrap-pid {Environment.ProcessId}")
                    {
                        Verb = "runas",
                        UseShellExecute = true
                    });
                    Close();
                    return;
                }
            }

            EnsureMachineInstallRoot();
            var machineRoot = InstallSecurity.MachineInstallRoot;
            var installRoot = InstallSecurity.MachineApplicationDirectory;
            stagedPath = Path.Combine(machineRoot, "staging", Guid.NewGuid().ToString("N"));
            UpdatePackagePolicy.ExtractValidatedPackage(packageBox.Text, stagedPath);
            // The package must be signed with the same key as this bootstrap, as the helper requires.
            var signerKeyId = AuthenticodeVerifier.GetVerifiedSignerKeyId(Environment.ProcessPath!);
            PackageCatalogVerifier.VerifyProductionPackage(stagedPath, versionBox.Text, signerKeyId);
            UpdatePackagePolicy.CommitStagedApplication(
                stagedPath,
                installRoot,
                Path.Combine(machineRoot, "rollback"),
                Path.Combine(machineRoot, "version.txt"),
                Path.Combine(machineRoot, "highest-version.txt"),
                versionBox.Text);
            Process.Start(new ProcessStartInfo
            {
                FileName = InstallSecurity.MachineApplicationExecutable,
                WorkingDirectory = installRoot,
                UseShellExecute = true
            });
            ShowInstalledState();
        }
        catch (Exception ex)
        {
            // A rejected stage is removed, and the window stays open for another try.
            UpdatePackagePolicy.TryDeleteDirectory(stagedPath);
            status.Text = ex.Message;
        }
    }
}
