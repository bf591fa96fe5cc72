/*
 * Runs the installer through InstallUtil's Main against a throwaway directory tree, then checks
 * the shortcut it writes, the registration tool calls it makes and the hook time-out it sets. The
 * constructor creates target files, fake registration tools for two framework versions that append
 * their version and arguments to a log, and registry values pointing the shell folders into the
 * tree. Dispose deletes the tree. Test parallelization is switched off for the whole assembly
 * because these tests, like others, change shared registry values, environment variables and the
 * console.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Installer1 as InstallUtil drives it, on a folder made for each test: the registry keys
    /// Windows always has, %windir% with RegAsm stand-ins that log their arguments.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        const string ShellFolders = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";
        /// <summary>
        /// A random folder under the temp path, so each test instance gets its own tree.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string target;
        readonly string log;

        public InstallerTests()
        {
            // Creating target/x86 also creates target, which is its parent.
            target = Path.GetDirectoryName(Dir("target/x86"));
            log = Path.Combine(root, "calls.log");
            foreach (string version in new[] { "v4.0.30319", "v2.0.50727" })
            {
                // The fake tools sit under a windir-relative framework path, and each logs its
                // version name followed by its arguments.
                Script(Path.Combine(Dir("win/Microsoft.NET/Framework/" + version), "RegAsm.exe"), version);
            }
            Registry.SetValue(ShellFolders, "Common Programs", Dir("programs"));
            Registry.SetValue(ShellFolders, "Common Desktop", Dir("desktop"));
            // The time-out value is removed so each test starts with it absent; passing false
            // avoids an exception when the value is already missing.
            Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop").DeleteValue("LowLevelHooksTimeout", false);
            // windir points into the tree so the installer finds the fake tools.
            Environment.SetEnvironmentVariable("windir", Path.Combine(root, "win"));
            File.WriteAllText(Path.Combine(target, "Win8Utils.dll"), "");
            File.WriteAllText(Path.Combine(target, "x86/DNETCapture2.dll"), "");
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        string Dir(string path)
        {
            return Directory.CreateDirectory(Path.Combine(root, path)).FullName;
        }

        void Script(string path, string name)
        {
            // The script appends one line per run to the log, so Calls returns the tool
            // invocations in order.
            File.WriteAllText(path, "#!/bin/sh\necho \"" + name + " $*\" >> " + log + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + path).WaitForExit();
        }

        string[] Calls()
        {
            // No log file means no tool ran.
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        int Run(params string[] args)
        {
            return InstallUtil.Program.Main(args);
        }

        string Shortcut => Path.Combine(root, "desktop/Defect Scribe.lnk");

        /// <summary>
        /// Null when the value is absent.
        /// </summary>
        object Timeout => Registry.GetValue(@"HKEY_CURRENT_USER\Control Panel\Desktop", "LowLevelHooksTimeout", null);

        [Fact]
        public void Install_MakesShortcutRegistersDllsAndSetsHookTimeout()
        {
            // An older menu folder inside the vendor folder; install must remove the parent folder
            // along with it.
            string oldMenu = Dir("programs/Alrelia Software/Defect Scribe");

            // /shortcut=1 asks for the desktop shortcut; the last argument is the assembly that
            // holds the installer.
            Assert.Equal(0, Run("/target=" + target, "/shortcut=1", typeof(UninstallRegisteredDlls.Installer1).Assembly.Location));

            Assert.False(Directory.Exists(Path.GetDirectoryName(oldMenu)));
            // The shortcut is read back as three key=value lines: target, icon and description.
            Assert.Equal(new[] { "TargetPath=" + Path.Combine(target, "DefectScribe.exe"), "IconLocation=" + Path.Combine(target, "DefectScribe.exe"), "Description=Run Defect Scribe" }, File.ReadAllLines(Shortcut));
            // Each DLL is registered with its own framework's tool, in this order: Win8Utils with
            // the v4 tool, then DNETCapture2 with the v2 tool.
            Assert.Equal(new[] { "v4.0.30319 /silent " + target + "/Win8Utils.dll", "v2.0.50727 /silent " + target + "/x86\\DNETCapture2.dll" }, Calls());
            // With no earlier value, install writes 20000.
            Assert.Equal(20000, Timeout);
        }

        [Fact]
        public void Install_WithoutShortcutOne_KeepsTimeoutOtherMenusAndSkipsMissingDlls()
        {
            Dir("programs/Alrelia Software/Other Product");
            // A time-out that is already present must be kept unchanged.
            Registry.SetValue(@"HKEY_CURRENT_USER\Control Panel\Desktop", "LowLevelHooksTimeout", 5000);
            File.Delete(Path.Combine(target, "Win8Utils.dll"));

            // Only the value 1 makes a shortcut; true does not.
            Run("/target=" + target, "/shortcut=true", typeof(UninstallRegisteredDlls.Installer1).Assembly.Location);

            Assert.True(Directory.Exists(Path.Combine(root, "programs/Alrelia Software/Other Product")));
            Assert.False(File.Exists(Shortcut));
            // The missing DLL is skipped rather than handed to the tool.
            Assert.Equal(new[] { "v2.0.50727 /silent " + target + "/x86\\DNETCapture2.dll" }, Calls());
            Assert.Equal(5000, Timeout);
        }

        [Fact]
        public void Uninstall_DeletesShortcutUnregistersRemovesCertificateAndRegistersSibling()
        {
            File.WriteAllText(Shortcut, "");
            // The certificate tool is also a fake script; its removal shows in the log as
            // "certificate remove".
            Script(Path.Combine(target, "AlreliaCertificate.exe"), "certificate");
            string sibling = Dir("qaw/x86");
            File.WriteAllText(Path.Combine(sibling, "DNetCapture2.dll"), "");
            // A second installed product publishes its base folder in the registry; uninstall
            // re-registers that product's capture DLL after unregistering its own.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Alrelia Software\QA Wizard Pro", "baseDir", Path.GetDirectoryName(sibling));
            try
            {
                Run("/u", "/target=" + target, typeof(UninstallRegisteredDlls.Installer1).Assembly.Location);
            }
            finally
            {
                // Deleted in finally so the sibling path does not leak into other tests.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Alrelia Software");
            }

            Assert.False(File.Exists(Shortcut));
            // Order: unregister both DLLs with /u, remove the certificate, then register the
            // sibling's DLL.
            Assert.Equal(new[] { "v4.0.30319 /silent /u " + target + "/Win8Utils.dll", "v2.0.50727 /silent /u " + target + "/x86\\DNETCapture2.dll",
                "certificate remove", "v2.0.50727 /silent " + root + "/qaw/x86\\DNetCapture2.dll" }, Calls());
        }
    }
}
