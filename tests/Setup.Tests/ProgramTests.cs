/*
 * Runs the setup program's entry point in-process and checks the log it writes to the temp folder.
 * A Windows Forms timer closes every open form and counts each close. Each test places a
 * PowerShell script, and sometimes an install-mode file, in the payload folder or beside the test
 * binary. It then checks the log lines, whether the script's ran.txt marker exists, and how many
 * forms were closed. The constructor creates the payload folder and deletes the old log, and
 * Dispose removes what the tests wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace LanviDor.Setup.Tests;

public class ProgramTests : IDisposable
{
    private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "LanviDor-Setup.log");
    private static readonly string PayloadDir = Path.Combine(AppContext.BaseDirectory, "Payload");
    /// <summary>
    /// Counts forms closed by the timer; xUnit builds a new instance per test, so it starts at zero
    /// each time.
    /// </summary>
    private int boxes;

    public ProgramTests()
    {
        Directory.CreateDirectory(PayloadDir);
        File.Delete(LogPath);
    }

    public void Dispose()
    {
        Directory.Delete(PayloadDir, true);
        File.Delete(Path.Combine(AppContext.BaseDirectory, "Install-LanviDor.ps1"));
        File.Delete(Path.Combine(AppContext.BaseDirectory, "install-mode.txt"));
        File.Delete(Path.Combine(AppContext.BaseDirectory, "ran.txt"));
    }

    // Runs LanviDor-Setup's entry point, answering each message box as a user clicking OK.
    private string RunSetup()
    {
        using var timer = new Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            // The list is copied first because closing a form removes it from OpenForms during the
            // loop.
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                boxes++;
                form.Close();
            }
        };
        timer.Start();
        Assembly.Load("LanviDor-Setup").EntryPoint.Invoke(null, null);
        return File.ReadAllText(LogPath);
    }

    /// <summary>
    /// The script writes ran.txt in its working directory and exits with exitCode, which the setup
    /// is expected to log.
    /// </summary>
    private static void WriteScript(string dir, int exitCode) =>
        File.WriteAllText(Path.Combine(dir, "Install-LanviDor.ps1"), $"Set-Content ran.txt ok\nexit {exitCode}\n");

    [Fact]
    public void LaunchRunsThePayloadScriptAndLogsItsPidAndExitCode()
    {
        WriteScript(PayloadDir, 7);

        var log = RunSetup();

        Assert.Contains("PayloadDir=" + PayloadDir, log);
        Assert.Contains("PowerShell pid ", log);
        Assert.Contains("PowerShell termine (code 7)", log);
        Assert.True(File.Exists(Path.Combine(PayloadDir, "ran.txt")));
        Assert.Equal(0, boxes);
    }

    [Fact]
    public void ScriptBesideTheExeComesFirstAndOtherInstallModesGoOn()
    {
        WriteScript(PayloadDir, 1);
        // Both places hold a script, but only the one beside the binary exits 0 and leaves its
        // marker there.
        WriteScript(AppContext.BaseDirectory, 0);
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "install-mode.txt"), "self-contained");

        var log = RunSetup();

        Assert.Contains("PowerShell termine (code 0)", log);
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "ran.txt")));
    }

    [Fact]
    public void PrerequisiteGateRefusesFrameworkDependentWithoutDesktopRuntime8()
    {
        WriteScript(PayloadDir, 0);
        // Padding and mixed case check that the mode value is matched after trimming, ignoring
        // case.
        File.WriteAllText(Path.Combine(PayloadDir, "install-mode.txt"), "  Framework-Dependent\n");

        var log = RunSetup();

        Assert.Contains("Runtime .NET Desktop 8 manquant.", log);
        Assert.DoesNotContain("PowerShell pid", log);
        Assert.False(File.Exists(Path.Combine(PayloadDir, "ran.txt")));
        Assert.Equal(2, boxes);
    }

    [Fact]
    public void FailureReportLogsAMissingInstallScript()
    {
        // No script is written anywhere, so one form is expected and no PowerShell line is logged.
        var log = RunSetup();

        Assert.Contains("Script installateur introuvable", log);
        Assert.DoesNotContain("PowerShell pid", log);
        Assert.Equal(1, boxes);
    }
}
