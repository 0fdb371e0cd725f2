/*
 * Runs as an installer custom action that, after setup commits, starts a helper program beside the
 * installed assembly and then deals with the desktop runtime the application needs. Commit drives
 * everything. It calls RegisterInStartup, then IsDotNet8Installed decides between offering a
 * restart now and launching the bundled runtime installer with elevation. The other installer
 * stages only pass through to the base class. Paths come either from the assembly's own folder or
 * from fixed Program Files locations.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ClassLibrary1
{
    /// <summary>
    /// RunInstaller(true) lets installer tooling find and run this class during setup.
    /// </summary>
    [RunInstaller(true)]
    public class Installer1 : Installer
    {
        /// <summary>
        /// ApplicationName and ApplicationExePath are passed to RegisterInStartup; the path string
        /// carries the "-auto" argument after the exe name.
        /// </summary>
        private string ApplicationName = "InstaShow VS Assist";
        private string ApplicationExePath = "C:\\Program Files\\InstaShow VS Assist\\InstaShow VS Assist.exe -auto";
        private System.ComponentModel.IContainer components;

        public Installer1()
        {
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }
        public override void Commit(IDictionary savedState)
        {
            // The base commit runs first, before any dialog, restart or runtime setup.
            base.Commit(savedState);
            // Fixed at 1, which selects the .NET 8 branch below.
            var instaShowType = 1;
                RegisterInStartup(ApplicationName, ApplicationExePath, true);
                if (instaShowType == 1)
                {
                    // When the runtime is present, only a restart is needed; otherwise the user is
                    // told to restart and the runtime installer starts.
                    if (IsDotNet8Installed())
                    {
                        // ServiceNotification places the box on the active desktop, and only a Yes
                        // answer leads to a restart.
                        if (MessageBox.Show("Your computer must restart to complete the installation of InstaShow VS Assist.  Click 'Yes' to restart immediately.",
                                "Restart",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Question,
                                MessageBoxDefaultButton.Button1,
                                MessageBoxOptions.ServiceNotification) == DialogResult.Yes)
                        {
                            // Asks the system to restart in five seconds and returns at once, so setup
                            // can finish before shutdown begins.
                            // The arguments mean restart ("-r") with a five-second delay ("-t 5").
                            System.Diagnostics.Process.Start("shutdown.exe", "-r -t 5");
                        }
                    }
                    else
                    {
                        MessageBox.Show("Please restart your computer to complete the installation of InstaShow VS Assist."
                        , "InstaShow VS Assist", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification
                        );
                        var dotNetProcess = new Process();
                        // Looks for dep\windowsdesktop-runtime-8.0.10-win-x64.exe beside this
                        // assembly, so that folder must ship with the installed files.
                        dotNetProcess.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(typeof(Installer1).Assembly.Location), "dep", "windowsdesktop-runtime-8.0.10-win-x64.exe");
                        // The "runas" verb asks Windows for elevation, which brings a consent
                        // prompt; Start returns without waiting for the runtime setup to finish.
                        dotNetProcess.StartInfo.Verb = "runas";
                        dotNetProcess.Start();
                    }
                    
                }
                
            // Alternative path for the 5.0.17 desktop runtime, which counts as present only if
            // both the 5.0.17 folder and the dependency registry key exist.
            if (instaShowType == 0)
            {
                string registryPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\Installer\Dependencies\{20d5df4e-006c-4d6d-a0dc-490d009b9786}";
                // Registry.GetValue returns null when the key is missing, so null here means the
                // dependency entry was not found.
                if (Directory.Exists(@"C:\Program Files\dotnet\shared\Microsoft.WindowsDesktop.App\5.0.17") && Registry.GetValue(registryPath, null, null) != null)
                {
                    if (MessageBox.Show("Your computer must restart to complete the installation of InstaShow VS Assist.  Click 'Yes' to restart immediately.",
                                "Restart",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Question,
                                MessageBoxDefaultButton.Button1,
                                MessageBoxOptions.ServiceNotification) == DialogResult.Yes)
                    {
                        // Blocks this call for five seconds, then shutdown restarts at once with
                        // zero delay.
                        Thread.Sleep(5000);
                        System.Diagnostics.Process.Start("shutdown.exe", "-r -t 0");
                    }
                }
                else
                {
                    MessageBox.Show("Please restart your computer to complete the installation of InstaShow VS Assist."
                        , "InstaShow VS Assist", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification
                        );
                    var dotNetProcess = new Process();
                    // Unlike the .NET 8 branch, this installer path is fixed under Program Files
                    // rather than taken from the assembly folder.
                    dotNetProcess.StartInfo.FileName = "C:\\Program Files\\InstaShow VS Assist\\dep\\windowsdesktop-runtime-5.0.17-win-x64.exe";
                    dotNetProcess.StartInfo.Verb = "runas";
                    dotNetProcess.Start();
                }
            }
        }
        /// <summary>
        /// Returns true only when the 64-bit registry records a shared host version of 8.0.0 or
        /// higher and the 8.0.10 desktop runtime folder exists. For example, a Version of "8.0.10"
        /// with the folder present passes, while "6.0.35" fails. A value that is not a valid
        /// version string makes the Version constructor throw.
        /// </summary>
        private static bool IsDotNet8Installed()
        {
            string dotNetDirectory = @"C:\Program Files\dotnet\shared\Microsoft.WindowsDesktop.App\8.0.10";

            // Registry64 reads the 64-bit view even when this code runs as a 32-bit process.
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey dotNetKey = hklm.OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedhost"))
            {
                if (dotNetKey != null)
                {
                    object version = dotNetKey.GetValue("Version");
                    if (version != null)
                    {
                        Version installedVersion = new Version(version.ToString());
                        Version requiredVersion = new Version("8.0.0");

                        if (Directory.Exists(dotNetDirectory) && installedVersion >= requiredVersion)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
        }

        /// <summary>
        /// Starts explorer.exe with the path of autoBoot.exe in this assembly's folder, so Explorer
        /// opens that program; the method returns right after starting it.
        /// </summary>
        public static void RegisterInStartup(string name, string path, bool onStartOpen)
        {
            var explorerProcess = new Process();

            explorerProcess.StartInfo.FileName = "explorer.exe";
            explorerProcess.StartInfo.Arguments = Path.Combine(Path.GetDirectoryName(typeof(Installer1).Assembly.Location), "autoBoot.exe");
            explorerProcess.Start();
        }
        protected override void Dispose(Boolean disposing)
        {
            // Components are released only during explicit disposal, and only if
            // InitializeComponent created them.
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
