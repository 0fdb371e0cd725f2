/*
 * Runs Installer1's Install and then Rollback, Uninstall or Commit on one shared Hashtable, and
 * sets the registry Version value and the runtime folder for each case to choose which branch
 * Commit takes. Each test gets its own temporary log file through STUB_LOG, and the Commit tests
 * assert on the lines found in it. Dispose removes the registry tree, the folder and the log
 * afterwards.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ClassLibrary1.Tests
{
    // Runs Installer1 as its host does (a new Installer1, Install, then the next call with the same
    // saved state), with the stand-ins of stubs/ writing to a log of each test's own.
    public class Installer1Tests : IDisposable
    {
        private const string SharedHost = @"HKEY_LOCAL_MACHINE\SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedhost";
        private const string RuntimeFolder = @"C:\Program Files\dotnet\shared\Microsoft.WindowsDesktop.App\8.0.10";
        private readonly string log = Path.GetTempFileName();
        /// <summary>
        /// This is the exact log line every Commit test expects, built from the folder that
        /// Installer1's assembly was loaded from.
        /// </summary>
        private readonly string helper = "explorer.exe " + Path.Combine(Path.GetDirectoryName(typeof(Installer1).Assembly.Location), "autoBoot.exe");

        public Installer1Tests()
        {
            // xUnit builds a new instance for each test, so each test points this process-wide
            // variable at its own fresh file.
            Environment.SetEnvironmentVariable("STUB_LOG", log);
        }

        public void Dispose()
        {
            // Passing false avoids an exception when a test never created the key.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\dotnet", false);
            // Non-recursive Delete only works on an empty folder, which is how the tests create
            // it.
            if (Directory.Exists(RuntimeFolder)) Directory.Delete(RuntimeFolder);
            File.Delete(log);
        }

        [Fact]
        public void RollbackAfterInstall()
        {
            var state = new Hashtable();
            var installer = new Installer1();
            installer.Install(state);
            // The same Hashtable that Install filled is passed on, and the test passes as long as
            // no exception escapes.
            installer.Rollback(state);
        }

        [Fact]
        public void UninstallAfterInstall()
        {
            var state = new Hashtable();
            var installer = new Installer1();
            installer.Install(state);
            installer.Uninstall(state);
        }

        [Theory]
        [InlineData("Yes")]
        [InlineData("No")]
        public void CommitWithRuntimeAsksToRestart(string answer)
        {
            Registry.SetValue(SharedHost, "Version", "8.0.10");
            Directory.CreateDirectory(RuntimeFolder);
            // When the answer is No, no shutdown line should appear, so the wait is for the
            // explorer.exe helper line instead.
            var lines = Commit(answer, answer == "Yes" ? "shutdown.exe" : "explorer.exe");
            Assert.Contains(helper, lines);
            Assert.Equal(answer == "Yes", lines.Contains("shutdown.exe -r -t 5"));
            Assert.DoesNotContain(lines, line => line.StartsWith("windowsdesktop"));
        }

        [Theory]
        [InlineData(null, false)]
        [InlineData("7.0.20", true)]
        [InlineData("8.0.10", false)]
        public void CommitWithoutRuntimeStartsItsInstaller(string version, bool folder)
        {
            // All three cases should count as a missing runtime: no version at all, an older
            // version with the folder present, and a matching version with no folder.
            if (version != null) Registry.SetValue(SharedHost, "Version", version);
            if (folder) Directory.CreateDirectory(RuntimeFolder);
            var lines = Commit("OK", "windowsdesktop-runtime-8.0.10-win-x64.exe");
            Assert.Contains(helper, lines);
            // The exact match means the installer line is its name plus a trailing space, with no
            // arguments.
            Assert.Contains("windowsdesktop-runtime-8.0.10-win-x64.exe ", lines);
            Assert.DoesNotContain(lines, line => line.StartsWith("shutdown.exe"));
        }

        // Answers each message box with the button named, and returns the log once the stand-in
        // named has written to it, or after ten seconds.
        private string[] Commit(string button, string awaited)
        {
            // A Forms timer ticks through this thread's message loop, which keeps running inside a
            // modal message box, so it can answer while Install or Commit blocks.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // The forms are copied first because clicking or closing them changes OpenForms
                // while the loop runs.
                foreach (Form box in Application.OpenForms.Cast<Form>().ToArray())
                {
                    var answer = box.Controls.OfType<Button>().FirstOrDefault(b => b.Text == button);
                    if (answer != null) answer.PerformClick(); else box.Close();
                }
            };
            timer.Start();
            try
            {
                var state = new Hashtable();
                var installer = new Installer1();
                installer.Install(state);
                installer.Commit(state);
            }
            finally
            {
                // Stopping the timer in finally keeps it from ticking on after a failure.
                timer.Stop();
            }
            // The loop polls at most 100 times, 100 ms apart, which gives launched programs up to
            // 10 seconds to write after Commit returns.
            for (int i = 0; i < 100 && !File.ReadAllLines(log).Any(line => line.StartsWith(awaited + " ")); i++)
                Thread.Sleep(100);
            return File.ReadAllLines(log);
        }
    }
}
