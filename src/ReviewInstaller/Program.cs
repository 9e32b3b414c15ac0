/*
 * Installs a Revit add-in from zip archives embedded in this executable as manifest resources.
 * Main stops if a Revit process is running, builds one Payload per resource whose name carries a
 * version tag, and lets the user tick Revit years in a dialog. Each chosen payload is written to a
 * per-run temp folder, extracted, checked for the .addin manifest and add-in folder, and copied
 * into the current user's Revit Addins folder for that year. Any exception ends in an error
 * message box and exit code 1; success or cancel returns 0.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;

namespace ReviewInstaller;

/// <summary>
/// One embedded package: the resource name used to open it, the file name it is written under in
/// temp, the upper-cased tag such as R25 that names its extraction folder, and the four-character
/// Revit year it targets.
/// </summary>
internal sealed record Payload(
    string ResourceName,
    string ResourceFileName,
    string ShortVersion,
    string RevitVersion);

internal static class Program
{
    private const string ProductName = "A.nD Plus Review";
    private const string AddinFileName = "ModelDwgReviewAddin.addin";
    private const string FolderName = "ModelDwgReviewAddin";
    /// <summary>
    /// Prefers the informational version, then the assembly version cut to major.minor.build; it
    /// appears in the dialog title and the completion message.
    /// </summary>
    private static readonly string InstallerVersion =
        Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)
        ?? "0.1.12";

    [STAThread]
    private static int Main()
    {
        ApplicationConfiguration.Initialize();

        try
        {
            // Checked before any UI, so an open Revit ends in the catch below with exit code 1.
            EnsureRevitClosed();
            var payloads = GetPayloads();
            if (payloads.Count == 0)
            {
                throw new InvalidOperationException("No Review installer payload was found.");
            }

            // Empty means the dialog was cancelled or nothing was ticked; both exit quietly with 0
            // and nothing written.
            var selectedVersions = SelectVersions(payloads);
            if (selectedVersions.Count == 0)
            {
                return 0;
            }

            var tempRoot = Path.Combine(Path.GetTempPath(), "TalroRioReviewInstaller", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempRoot);
            try
            {
                // Every payload of a ticked year is installed, in year order; if two share a year,
                // the later one overwrites the earlier in the Addins folder.
                foreach (var payload in payloads.Where(item => selectedVersions.Contains(item.RevitVersion)))
                {
                    Install(payload, tempRoot);
                }
            }
            finally
            {
                // Runs whether Install succeeded or threw; TryDeleteDirectory swallows its own
                // errors, so a failed cleanup never replaces the install exception.
                TryDeleteDirectory(tempRoot);
            }

            ShowMessage(
                $"{ProductName} v{InstallerVersion} installation completed.\n\nRevit versions: {string.Join(", ", selectedVersions)}",
                "A.nD Plus Review Installer",
                MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception ex)
        {
            ShowMessage("Installation failed.\n\n" + ex.Message, "A.nD Plus Review Installer", MessageBoxIcon.Error);
            return 1;
        }
    }

    private static void ShowMessage(string text, string caption, MessageBoxIcon icon)
    {
        // MessageBox.Show picks its owner via Form.ActiveForm — when no form of this
        // process is active, the modal renders as a borderless panel skipping the caption.
        // Pin a tiny off-screen TopMost form as owner so the caption/title bar always draws.
        using var owner = new Form
        {
            TopMost = true,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.Manual,
            Size = new Size(1, 1),
            Location = new Point(-32000, -32000),
        };
        // The owner is shown before MessageBox.Show uses it, and the using declaration disposes it
        // after the box closes.
        owner.Show();
        MessageBox.Show(owner, text, caption, MessageBoxButtons.OK, icon);
    }

    private static List<Payload> GetPayloads()
    {
        // Resources without a version tag yield null and are dropped; the rest are ordered by the
        // year string.
        return Assembly.GetExecutingAssembly().GetManifestResourceNames()
            .Select(TryCreatePayload)
            .Where(payload => payload is not null)
            .Select(payload => payload!)
            .OrderBy(payload => payload.RevitVersion)
            .ToList();
    }

    private static Payload? TryCreatePayload(string resourceName)
    {
        // Takes the first segment, splitting on dots, dashes and underscores, that is R followed
        // by two characters parsing as an integer; for a name like App.Payloads.R25.zip that is
        // R25.
        var shortVersion = resourceName.Split('.', '-', '_')
            .FirstOrDefault(part => part.Length == 3 && part.StartsWith("R", StringComparison.OrdinalIgnoreCase) && int.TryParse(part[1..], out _));

        if (shortVersion is null)
        {
            return null;
        }

        // The file name starts at the first case-insensitive match of the tag, so the example
        // gives ResourceFileName R25.zip, ShortVersion R25 and RevitVersion 2025.
        var markerIndex = resourceName.IndexOf(shortVersion, StringComparison.OrdinalIgnoreCase);
        var resourceFileName = resourceName[markerIndex..];
        return new Payload(resourceName, resourceFileName, shortVersion.ToUpperInvariant(), "20" + shortVersion[1..]);
    }

    private static List<string> SelectVersions(List<Payload> payloads)
    {
        using var form = new Form
        {
            Text = ProductName + " Installer v" + InstallerVersion,
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new Size(440, 340),
        };

        var label = new Label
        {
            Text = "Select Revit versions to install the Review panel.",
            AutoSize = false,
            Left = 16,
            Top = 16,
            Width = 408,
            Height = 24,
            Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
        };

        var list = new CheckedListBox
        {
            Left = 16,
            Top = 54,
            Width = 408,
            Height = 210,
            CheckOnClick = true,
        };

        // Each distinct year appears once, pre-ticked when IsRevitInstalled finds that Revit on
        // disk.
        foreach (var version in payloads.Select(item => item.RevitVersion).Distinct().Order())
        {
            list.Items.Add(version, IsRevitInstalled(version));
        }

        var install = new Button
        {
            Text = "Install",
            DialogResult = DialogResult.OK,
            Left = 246,
            Top = 286,
            Width = 84,
            Height = 30,
        };

        var cancel = new Button
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel,
            Left = 340,
            Top = 286,
            Width = 84,
            Height = 30,
        };

        form.Controls.AddRange(new Control[] { label, list, install, cancel });
        // Enter triggers Install and Escape triggers Cancel; each button's DialogResult closes the
        // modal ShowDialog.
        form.AcceptButton = install;
        form.CancelButton = cancel;

        if (form.ShowDialog() != DialogResult.OK)
        {
            return new List<string>();
        }

        // Items were added as year strings, so the ticked ones cast straight back.
        return list.CheckedItems.Cast<string>().ToList();
    }

    private static bool IsRevitInstalled(string version)
    {
        var programFiles = @"C:\Program Files\Autodesk";
        // Looks only for Revit.exe under C:\Program Files\Autodesk\Revit <year>; the result only
        // sets the default tick.
        return File.Exists(Path.Combine(programFiles, $"Revit {version}", "Revit.exe"));
    }

    private static void Install(Payload payload, string tempRoot)
    {
        // The embedded zip is written to disk first because ZipFile.OpenRead takes a path.
        var payloadZip = Path.Combine(tempRoot, payload.ResourceFileName);
        using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(payload.ResourceName)
            ?? throw new InvalidOperationException($"Unable to open resource: {payload.ResourceName}"))
        using (var output = File.Create(payloadZip))
        {
            resource.CopyTo(output);
        }

        var extractDir = Path.Combine(tempRoot, payload.ShortVersion);
        // Each payload extracts into its short-version folder under a fresh GUID temp root, so
        // runs never collide with each other. An earlier payload for the same version is cleared
        // first, so its files are not copied along with this one's.
        if (Directory.Exists(extractDir))
        {
            Directory.Delete(extractDir, recursive: true);
        }

        using (var archive = ZipFile.OpenRead(payloadZip))
        {
            archive.ExtractToDirectory(extractDir, overwriteFiles: true);
        }

        // A package must hold the manifest and the add-in folder at its root; otherwise the error
        // names the Revit year and nothing in Addins has been touched yet.
        var payloadAddin = Path.Combine(extractDir, AddinFileName);
        var payloadFolder = Path.Combine(extractDir, FolderName);
        if (!File.Exists(payloadAddin) || !Directory.Exists(payloadFolder))
        {
            throw new InvalidOperationException($"Installer package structure is invalid for Revit {payload.RevitVersion}.");
        }

        // Target is the roaming per-user Autodesk\Revit\Addins\<year> folder, created if absent.
        var addinsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Autodesk",
            "Revit",
            "Addins",
            payload.RevitVersion);
        Directory.CreateDirectory(addinsDir);

        var targetAddin = Path.Combine(addinsDir, AddinFileName);
        var targetFolder = Path.Combine(addinsDir, FolderName);

        // Removing the old folder and manifest first keeps files dropped from a newer package from
        // lingering, since CopyDirectory only adds and overwrites.
        if (Directory.Exists(targetFolder))
        {
            Directory.Delete(targetFolder, recursive: true);
        }

        if (File.Exists(targetAddin))
        {
            File.Delete(targetAddin);
        }

        CopyDirectory(payloadFolder, targetFolder);
        File.Copy(payloadAddin, targetAddin, overwrite: true);
    }

    private static void CopyDirectory(string sourceDir, string destinationDir)
    {
        // Files at this level are copied with overwrite, then each subfolder is mirrored by a
        // recursive call.
        Directory.CreateDirectory(destinationDir);

        foreach (var file in Directory.GetFiles(sourceDir))
        {
            File.Copy(file, Path.Combine(destinationDir, Path.GetFileName(file)), overwrite: true);
        }

        foreach (var directory in Directory.GetDirectories(sourceDir))
        {
            CopyDirectory(directory, Path.Combine(destinationDir, Path.GetFileName(directory)));
        }
    }

    private static void EnsureRevitClosed()
    {
        // Matches any local process named Revit, whatever its version.
        if (Process.GetProcessesByName("Revit").Any())
        {
            throw new InvalidOperationException("Close Revit before running this installer.");
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
            // Best effort cleanup in system temp.
        }
    }
}
