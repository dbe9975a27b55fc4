/*
 * Tests the program end to end: each test builds a throwaway copy of the stub setup tree with the
 * built program inside it, runs it, then checks the files, registry and output it leaves behind.
 * Layout builds the tree, Run starts the program as a separate Mono process with its config,
 * registry and PATH pointed into that tree, and Installed gives paths in the installed service
 * folder under the redirected config. The fresh-install test instead calls InitService in its own
 * application domain and sets the same environment on the test process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace BoxClientInitService.Tests
{
    /// <summary>
    /// Each job run in a temporary copy of stubs/setup, with ApplicationData at root/config and the
    /// registry at root/registry. The tests of one class run one after another.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Four folders up from the test assembly's base directory, where the stubs tree sits
        /// beside the test build output.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));

        static string Layout()
        {
            // A new GUID per call, formatted as 32 hex digits with no hyphens, keeps every test's
            // tree apart from the others.
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Program.CopyFolder(Path.Combine(Stubs, "setup"), root);
            Directory.CreateDirectory(Path.Combine(root, "BoxClientInitService"));
            // The program runs from root/BoxClientInitService, and the tests expect paths one
            // level up from there, such as root\vcamera.
            File.Copy(typeof(Program).Assembly.Location, Path.Combine(root, "BoxClientInitService", "BoxClientInitService.exe"));
            return root;
        }

        /// <summary>
        /// Runs the program under Mono and returns its output and that of the programs it starts,
        /// which hold its output open until they end.
        /// </summary>
        static string Run(string root, string iomap = "all")
        {
            // The path is quoted because the temp folder may contain spaces.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(root, "BoxClientInitService", "BoxClientInitService.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // Mono takes ApplicationData from XDG_CONFIG_HOME, so installed files land under
            // root/config.
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(root, "config");
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
            info.EnvironmentVariables["MONO_IOMAP"] = iomap;
            // ':' is the Unix PATH separator, and putting Stubs first makes programs the service
            // starts, such as regsvr32, resolve there before any system copy.
            info.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process process = Process.Start(info))
                return process.StandardOutput.ReadToEnd();
        }

        /// <summary>
        /// Creates the folder on every call so tests can write into it before the program has run.
        /// With the default "" Path.Combine returns the folder itself.
        /// </summary>
        static string Installed(string root, string file = "")
        {
            string folder = Path.Combine(root, "config", "TbBoxService");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, file);
        }

        [Fact]
        public void VcameraIsRegisteredUnlessItAlreadyIsInTheVcameraFolder()
        {
            string root = Layout();
            // The stub regsvr32 commands show up in the captured output, with Windows-style paths
            // built on root.
            string output = Run(root);
            Assert.Contains("regsvr32 " + root + "\\vcamera\\vcamera.ax /s", output);
            Assert.Contains("regsvr32 " + root + "\\vcamera\\vcamera64.ax /s", output);

            root = Layout();
            // Set on the test process so Registry.ClassesRoot writes into the same store the child
            // run reads.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey("CLSID\\{F1ACC04C-32D6-4C0F-A483-74074B63C245}\\InprocServer32"))
                key.SetValue("", root + "\\vcamera/vcamera.ax");
            // Under MONO_IOMAP=all Path.GetDirectoryName turns every '\' into '/', so the folder it
            // gives never matches the program's own; without it, it splits only at '/'.
            Assert.DoesNotContain("regsvr32", Run(root, ""));
        }

        [Fact]
        public void UninstallerIsCopiedToCommonApplicationData()
        {
            string root = Layout();
            // A fresh GUID means equal contents can only come from this run's copy.
            string mark = Guid.NewGuid().ToString();
            File.WriteAllText(Path.Combine(root, "TbBoxService", "TbBoxServiceUninstall.exe"), mark);
            File.WriteAllText(Path.Combine(root, "TbBoxService", "TbBoxServiceUninstall.exe.config"), mark + ".config");
            Run(root);
            // CommonApplicationData is not redirected into root, so this test reads and writes
            // outside the temporary tree.
            string programData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TbBoxService");
            Assert.Equal(mark, File.ReadAllText(Path.Combine(programData, "TbBoxServiceUninstall.exe")));
            Assert.Equal(mark + ".config", File.ReadAllText(Path.Combine(programData, "TbBoxServiceUninstall.exe.config")));
        }

        [Fact]
        public void UpgradeReplacesTheInstalledFilesWhenTheSetupIsNewer()
        {
            string root = Layout();
            File.WriteAllText(Installed(root, "TbBoxService.exe"), "old");
            // Version 1 is below the setup's version, so the upgrade path is taken.
            File.WriteAllText(Installed(root, "version.txt"), "1");
            File.WriteAllText(Installed(root, "other.txt"), "kept");
            // Read before the run, because the setup folder is deleted afterwards.
            string setupService = File.ReadAllText(Path.Combine(root, "TbBoxService", "TbBoxService.exe"));
            Run(root);
            Assert.Equal(setupService, File.ReadAllText(Installed(root, "TbBoxService.exe")));
            // other.txt survives, so upgrading overwrites files rather than clearing the folder.
            Assert.Equal("kept", File.ReadAllText(Installed(root, "other.txt")));
            Assert.False(Directory.Exists(Path.Combine(root, "TbBoxService")));
        }

        [Fact]
        public void SameVersionOnlyRemovesTheSetupFolder()
        {
            string root = Layout();
            File.WriteAllText(Installed(root, "TbBoxService.exe"), "installed");
            // Version 2 equals the setup's, so nothing is copied.
            File.WriteAllText(Installed(root, "version.txt"), "2");
            Run(root);
            Assert.Equal("installed", File.ReadAllText(Installed(root, "TbBoxService.exe")));
            // The helper never reaches the installed folder when versions match.
            Assert.False(File.Exists(Installed(root, "CalraLorServiceUpdate.exe")));
            Assert.False(Directory.Exists(Path.Combine(root, "TbBoxService")));
        }

        /// <summary>
        /// Main cannot reach a fresh install under Mono, so InitService runs in an application domain
        /// of its own that is based in the layout's BoxClientInitService folder, as the program is.
        /// </summary>
        [Fact]
        public void FreshInstallCopiesTheServiceAndRunsItsHelperWithInstall()
        {
            string root = Layout();
            // The helper writes what it was asked beside itself.
            File.WriteAllText(Path.Combine(root, "TbBoxService", "CalraLorServiceUpdate.exe"), "#!/bin/sh\necho \"$@\" > \"${0%/*}/asked.txt\"\n");
            // An application domain shares the process environment, so these are set on the test
            // process itself.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            // The trailing '/' marks ApplicationBase as a folder.
            AppDomain domain = AppDomain.CreateDomain("setup", null, new AppDomainSetup { ApplicationBase = Path.Combine(root, "BoxClientInitService") + "/" });
            domain.DoCallBack(Program.InitService);
            AppDomain.Unload(domain);

            string asked = Installed(root, "asked.txt");
            // The helper runs on its own, so this polls up to 100 × 100 ms = 10 s for asked.txt to
            // appear and for the setup folder to go.
            for (int i = 0; i < 100 && (!File.Exists(asked) || Directory.Exists(Path.Combine(root, "TbBoxService"))); i++)
                Thread.Sleep(100);
            // Trim drops the newline that echo appends.
            Assert.Equal("install", File.ReadAllText(asked).Trim());
            Assert.True(File.Exists(Installed(root, "TbBoxService.exe")));
            Assert.False(Directory.Exists(Path.Combine(root, "TbBoxService")));
        }
    }
}
