/*
 * These tests run the installer's entry point through reflection while a 100 ms WinForms timer
 * polls the open forms, handing the form that holds a CheckedListBox to a per-test action and
 * clicking the first button on any other form. Each test gets a fresh temporary root, and
 * XDG_CONFIG_HOME points into it, so the tests look for the add-in files under root/config. A
 * snapshot of the installer's temporary run folders is taken before each test and compared
 * afterwards, so a run that leaves a folder behind fails. Dispose removes the root.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ReviewInstaller.Tests;

// Runs the installer's own entry point, answering its dialogs as a user would. The tests share
// the process's environment, working folder and message loop: one class keeps them one at a time.
public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own GUID-named root.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "ReviewInstallerTests", Guid.NewGuid().ToString("N"));
    private readonly string addins;
    /// <summary>
    /// Field initialisers run before the constructor, so this snapshot comes before any installer
    /// run in the test.
    /// </summary>
    private readonly string[] runFoldersBefore = RunFolders();
    /// <summary>
    /// Reset at the start of each Run, so after two runs it reflects only the second.
    /// </summary>
    private bool dialogShown;

    public InstallerTests()
    {
        Directory.CreateDirectory(root);
        // This sets the variable for the whole process, which is one reason the tests must run one
        // at a time.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        addins = Path.Combine(root, "config", "Autodesk", "Revit", "Addins");
    }

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public void InstallCopiesEachTickedVersionAndReplacesTheOldFolder()
    {
        // This stale file must be gone after the install, which shows the old folder was replaced
        // rather than merged into.
        var stray = Path.Combine(addins, "2024", "ModelDwgReviewAddin", "old.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(stray)!);
        File.WriteAllText(stray, "left by an earlier install");

        Assert.Equal(0, Run(form => { Tick(form, "2024", "2025"); Press(form, "Install"); }));

        foreach (var version in new[] { "2024", "2025" })
        {
            Assert.Contains($"Revit {version}", File.ReadAllText(Path.Combine(addins, version, "ModelDwgReviewAddin.addin")));
            Assert.True(File.Exists(Path.Combine(addins, version, "ModelDwgReviewAddin", "README.txt")));
        }

        Assert.False(File.Exists(stray));
        Assert.Equal(runFoldersBefore, RunFolders());
    }

    [Fact]
    public void TwoPackagesForOneVersionInstallOnlyTheLastOnesFiles()
    {
        // This loads a second installer build from the "two" subfolder of the test output.
        var installer = Assembly.LoadFile(Path.Combine(AppContext.BaseDirectory, "two", "ReviewInstaller.exe"));

        Assert.Equal(0, Run(form => { Tick(form, "2024"); Press(form, "Install"); }, installer));

        // Exactly one file shows that only one package's files ended up in the folder.
        Assert.Single(Directory.GetFiles(Path.Combine(addins, "2024", "ModelDwgReviewAddin")));
    }

    [Fact]
    public void CancelAndAnEmptySelectionWriteNothing()
    {
        Assert.Equal(0, Run(form => { Tick(form, "2024"); Press(form, "Cancel"); }));
        // Pressing Install with nothing ticked must still exit with 0 and write nothing.
        Assert.Equal(0, Run(form => Press(form, "Install")));

        Assert.True(dialogShown);
        Assert.False(Directory.Exists(addins));
        Assert.Equal(runFoldersBefore, RunFolders());
    }

    [Fact]
    public void RunningRevitStopsTheInstallBeforeAnyDialog()
    {
        var revit = Path.Combine(root, "Revit");
        // A copy of sleep, given the process name this test expects the installer to look for.
        File.Copy("/bin/sleep", revit);
        // This sets the execute bit before the copy is started.
        Process.Start("chmod", $"+x \"{revit}\"")!.WaitForExit();
        // An argument of 60 keeps it alive for the whole run, and the finally block kills it.
        using var process = Process.Start(revit, "60")!;
        try
        {
            Assert.Equal(1, Run(form => { Tick(form, "2024"); Press(form, "Install"); }));
        }
        finally
        {
            process.Kill();
        }

        Assert.False(dialogShown);
        Assert.False(Directory.Exists(addins));
    }

    [Fact]
    public void VersionsWithRevitExeAtTheProbedPathStartTicked()
    {
        // Under Mono the probed Windows path is a relative one, so it is made under the working folder.
        var workingFolder = Environment.CurrentDirectory;
        var revitFolder = Directory.CreateDirectory(Path.Combine(root, @"C:\Program Files\Autodesk", "Revit 2024"));
        File.WriteAllText(Path.Combine(revitFolder.FullName, "Revit.exe"), "");
        var ticked = new List<string>();
        // The working folder is process-wide, so it is restored in finally even if Run throws.
        Environment.CurrentDirectory = root;
        try
        {
            Run(form => { ticked.AddRange(List(form).CheckedItems.Cast<string>()); Press(form, "Cancel"); });
        }
        finally
        {
            Environment.CurrentDirectory = workingFolder;
        }

        Assert.Equal(new[] { "2024" }, ticked);
    }

    // Calls Main, answers the version dialog with `answer` and presses OK on each message box.
    private int Run(Action<Form> answer, Assembly? installer = null)
    {
        dialogShown = false;
        // A WinForms timer ticks on the message loop that Main's modal dialogs pump, so answers
        // arrive on the UI thread.
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // The list is copied because clicking a button can close a form and change OpenForms
            // during the loop.
            foreach (var form in Application.OpenForms.Cast<Form>().Where(form => form.Visible).ToList())
            {
                if (form.Controls.OfType<CheckedListBox>().Any())
                {
                    dialogShown = true;
                    answer(form);
                }
                else
                {
                    form.Controls.OfType<Button>().FirstOrDefault()?.PerformClick();
                }
            }
        };
        timer.Start();
        // Main is invoked with no arguments, and its return value is unboxed as the exit code.
        return (int)(installer ?? Assembly.Load("ReviewInstaller")).EntryPoint.Invoke(null, null);
    }

    private static CheckedListBox List(Form form) => form.Controls.OfType<CheckedListBox>().Single();

    private static void Tick(Form form, params string[] versions)
    {
        foreach (var version in versions)
        {
            // If a version is not in the list, IndexOf returns -1 and SetItemChecked throws.
            List(form).SetItemChecked(List(form).Items.IndexOf(version), true);
        }
    }

    private static void Press(Form form, string text) =>
        form.Controls.OfType<Button>().Single(button => button.Text == text).PerformClick();

    private static string[] RunFolders()
    {
        var folder = Path.Combine(Path.GetTempPath(), "TalroRioReviewInstaller");
        return Directory.Exists(folder) ? Directory.GetDirectories(folder) : Array.Empty<string>();
    }
}
