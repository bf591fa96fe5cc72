/*
 * Runs as an installer custom action that registers the application's native and managed COM DLLs
 * on install and unregisters them on uninstall. Install and Uninstall read the install directory
 * from the "target" context parameter and build each DLL path from it. They pass each path to a
 * helper that picks regsvr32, the .NET 4.0 RegAsm or the 2.0 RegAsm and runs it silently through
 * ExecuteAndWaitForProgramToFinish, which blocks until the tool exits. Install also clears an old
 * Start menu folder, can add a desktop shortcut and sets a desktop hook timeout. Uninstall deletes
 * the shortcut, then re-registers same-named DLLs from a second directory if the registry names
 * one.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Security.AccessControl;
using System.Security.Permissions;
using Microsoft.Win32;
using IWshRuntimeLibrary;

namespace UninstallRegisteredDlls
{
    /// <summary>
    /// Summary description for Installer1.
    /// </summary>
    [RunInstaller(true)]
    public class Installer1 : System.Configuration.Install.Installer
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only the disposing path releases the designer container; the finalizer path skips
            // it.
            if (disposing)
            {
                if(components != null)
                    components.Dispose();
            }
            // The base class is disposed on both paths.
            base.Dispose(disposing);
        }

		#region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
		#endregion

		#region Installation/Uninstallation Methods

		/// <summary>
		/// InitializeComponent creates the container that Dispose later releases.
		/// </summary>
		public Installer1() : base()
		{
			InitializeComponent();
		}

		[SecurityPermission(SecurityAction.Demand)]
		public override void Install(IDictionary stateSaver)
		{
            // The base Install runs first, so any nested installers finish before the custom steps
            // below.
            base.Install(stateSaver);
			
            // The old Start menu group is removed whether or not a desktop shortcut is requested.
            RemoveOldStartMenu();
				
			// Every DLL path below is built from this directory; the x86 entries append a
			// backslash-separated relative part through Path.Combine.
			string defectScribeDir = Context.Parameters["target"];
			
			string shouldCreateShortcut = Context.Parameters["shortcut"];
			// Only the exact string "1" requests the shortcut; a missing (null) or any other value
			// skips it.
			if (shouldCreateShortcut == "1")
			{
				CreateShortcut(defectScribeDir);
			}

			// Each registration helper checks File.Exists first, so a DLL missing from the target
			// directory is skipped instead of failing the install.
			string pgmrx120Dll = Path.Combine(defectScribeDir, "PgmrX120.dll");
			RegisterDllWithRegSvr32(pgmrx120Dll);

            string win8utilsDllPath = Path.Combine(defectScribeDir, "Win8Utils.dll");
            RegisterDllWithRegAsm40(win8utilsDllPath);

            string x86dnetCapture11DllPath = Path.Combine(defectScribeDir, "x86\\DNETCapture11.dll");
            RegisterDllWithRegAsm20(x86dnetCapture11DllPath);

            string x86dnetCapture2DllPath = Path.Combine(defectScribeDir, "x86\\DNETCapture2.dll");
            RegisterDllWithRegAsm20(x86dnetCapture2DllPath);

            using (RegistryKey desktopKey = Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop", true))
            {
                // GetValue returns the default 0 when the value is absent, so both a missing value
                // and an explicit 0 lead to writing 20000; any existing non-zero value such as
                // 5000 is left unchanged.
                int hookTimeout = (int)desktopKey.GetValue("LowLevelHooksTimeout", 0);
                if (hookTimeout == 0)
                {
                    desktopKey.SetValue("LowLevelHooksTimeout", 20000);
                }
            }
        }

		/// <summary>
		/// Reads the all-users Programs folder from Shell Folders and falls back to the literal
		/// default path if that value is missing. The application subfolder is deleted recursively.
		/// The parent folder is then removed only if it has no files and no subfolders left, so
		/// content that other software keeps there survives.
		/// </summary>
		private void RemoveOldStartMenu()
		{
            using (RegistryKey machineKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders"))
            {
                string commonProgramsStartMenuPath = machineKey.GetValue("Common Programs", @"C:\ProgramData\Microsoft\Windows\Start Menu\Programs").ToString();
                string alreliaFolder = Path.Combine(commonProgramsStartMenuPath, "Alrelia Software");
                if (Directory.Exists(alreliaFolder))
                {
                    string defectScribeFolder = Path.Combine(alreliaFolder, "Defect Scribe");
                    if (Directory.Exists(defectScribeFolder))
                    {
                        Directory.Delete(defectScribeFolder, true);
                    }

                    DirectoryInfo dirInfo = new DirectoryInfo(alreliaFolder);
                    if ((dirInfo.GetFiles().Length == 0) && (dirInfo.GetDirectories().Length == 0))
                    {
                        dirInfo.Delete();
                    }
                }
            }
		}

		/// <summary>
		/// Uses the Windows Script Host shell object to create or overwrite a .lnk file at the path
		/// from GetShortcutPath. The shortcut's icon comes from the executable itself, and nothing
		/// is written to disk until Save runs.
		/// </summary>
		private void CreateShortcut(string defectScribeDir)
		{
			WshShellClass wshShell = new WshShellClass();
			string shortcutPath = GetShortcutPath();
			IWshShortcut shortcut = (IWshShortcut)wshShell.CreateShortcut(shortcutPath);
			shortcut.TargetPath = Path.Combine(defectScribeDir, "DefectScribe.exe");
			shortcut.IconLocation = shortcut.TargetPath;
			shortcut.Description = "Run Defect Scribe";
			shortcut.Save();
		}

        /// <summary>
        /// Prefers the all-users desktop from Shell Folders and falls back to the current user's
        /// desktop if that value is missing or empty. Install and Uninstall both call this method,
        /// so the shortcut is deleted from the same place it was created, provided the registry
        /// value has not changed in between.
        /// </summary>
        private static string GetShortcutPath()
        {
            string desktopPath = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", "Common Desktop", string.Empty) as string;
            if (string.IsNullOrEmpty(desktopPath))
            {
                desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }

            string shortcutPath = Path.Combine(desktopPath, "Defect Scribe.lnk");

            return shortcutPath;
        }

		[SecurityPermission(SecurityAction.Demand)]
		public override void Uninstall(IDictionary savedState)
		{
            // If no shortcut was requested at install, the File.Exists check simply skips the
            // delete.
            string shortcutPath = GetShortcutPath();

            // Delete existing shortcut
            if (File.Exists(shortcutPath))
            {
                File.Delete(shortcutPath);
            }

			string defectScribeDir = Context.Parameters["target"];

			// Unregistration mirrors Install: it uses the same files and the same tool for each
			// file, and skips any file that is absent.
			string pgmrx120Dll = Path.Combine(defectScribeDir, "PgmrX120.dll");
			UnregisterDllWithRegSvr32(pgmrx120Dll);

            string win8utilsDll = Path.Combine(defectScribeDir, "Win8Utils.dll");
            UnregisterDllWithRegAsm40(win8utilsDll);

            string x86dnetCapture11Dll = Path.Combine(defectScribeDir, "x86\\DNETCapture11.dll");
            UnregisterDllWithRegAsm20(x86dnetCapture11Dll);

            string x86dnetCapture2Dll = Path.Combine(defectScribeDir, "x86\\DNETCapture2.dll");
            UnregisterDllWithRegAsm20(x86dnetCapture2Dll);

            // The certificate tool runs with "remove" only if it exists in the target directory,
            // and the call blocks until the tool exits.
            string certificateExePath = Path.Combine(defectScribeDir, "AlreliaCertificate.exe");
            if (File.Exists(certificateExePath))
            {
                ExecuteAndWaitForProgramToFinish(certificateExePath, "remove");
            }

			// Runs the uninstall steps of any nested installers.
			base.Uninstall(savedState);

            // The Wow6432Node key is checked first and the native key second. If neither has a
            // value, qawBaseDir stays empty and the re-registration block is skipped.
            string qawBaseDir = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Alrelia Software\QA Wizard Pro", "baseDir", string.Empty) as string;
            if (string.IsNullOrEmpty(qawBaseDir))
            {
                qawBaseDir = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Alrelia Software\QA Wizard Pro", "baseDir", string.Empty) as string;
            }

            // The same DLL names are registered again from this directory after this application's
            // copies were unregistered above.
            if (!string.IsNullOrEmpty(qawBaseDir) && Directory.Exists(qawBaseDir))
            {
                // Reregister Qaw's files

                string win8utilsDllPath = Path.Combine(qawBaseDir, "win8utils.dll");
                RegisterDllWithRegAsm40(win8utilsDllPath);

                string pgmrx120DllPath = Path.Combine(qawBaseDir, "PgmrX120.dll");
                RegisterDllWithRegSvr32(pgmrx120DllPath);

                string x86dnetCapture11DllPath = Path.Combine(qawBaseDir, "x86\\DNetCapture11.dll");
                RegisterDllWithRegAsm20(x86dnetCapture11DllPath);

                string x86dnetCapture2DllPath = Path.Combine(qawBaseDir, "x86\\DNetCapture2.dll");
                RegisterDllWithRegAsm20(x86dnetCapture2DllPath);
            }

		}
		
        /// <summary>
        /// Runs RegAsm with /silent; quoting the path keeps a path with spaces as one argument.
        /// Does nothing if either the DLL or the 4.0 RegAsm is missing.
        /// </summary>
        private void RegisterDllWithRegAsm40(string dllPath)
        {
            if (File.Exists(dllPath))
            {
                string regAsmExePath = GetRegAsm40ExePath();
                if (!string.IsNullOrEmpty(regAsmExePath))
                {
                    ExecuteAndWaitForProgramToFinish(regAsmExePath, string.Format("/silent \"{0}\"", dllPath));
                }
            }

        }

        /// <summary>
        /// Same as registration except for /u, with the same two existence checks.
        /// </summary>
        private void UnregisterDllWithRegAsm40(string dllPath)
        {
            if (File.Exists(dllPath))
            {
                string regAsmExePath = GetRegAsm40ExePath();
                if (!string.IsNullOrEmpty(regAsmExePath))
                {
                    ExecuteAndWaitForProgramToFinish(regAsmExePath, string.Format("/silent /u \"{0}\"", dllPath));
                }
            }
        }

        /// <summary>
        /// Builds %windir%\Microsoft.NET\Framework\v4.0.30319\RegAsm.exe, the 32-bit Framework
        /// folder, and returns it only if the file exists. Otherwise it returns an empty string,
        /// which callers treat as "skip".
        /// </summary>
        private string GetRegAsm40ExePath()
        {
            string regAsmExe = string.Empty;
            string winDir = Environment.ExpandEnvironmentVariables(@"%windir%");
            if (!string.IsNullOrEmpty(winDir) && Directory.Exists(winDir))
            {
                string regAsmExePath = Path.Combine(winDir, @"Microsoft.NET\Framework\v4.0.30319\RegAsm.exe");
                if (File.Exists(regAsmExePath))
                {
                    regAsmExe = regAsmExePath;
                }
            }

            return regAsmExe;
        }

        private void RegisterDllWithRegAsm20(string dllPath)
        {
            if (File.Exists(dllPath))
            {
                string regAsmExePath = GetRegAsm20ExePath();
                if (!string.IsNullOrEmpty(regAsmExePath))
                {
                    ExecuteAndWaitForProgramToFinish(regAsmExePath, string.Format("/silent \"{0}\"", dllPath));
                }
            }
        }

        private void UnregisterDllWithRegAsm20(string dllPath)
        {
            if (File.Exists(dllPath))
            {
                string regAsmExePath = GetRegAsm20ExePath();
                if (!string.IsNullOrEmpty(regAsmExePath))
                {
                    ExecuteAndWaitForProgramToFinish(regAsmExePath, string.Format("/silent /u \"{0}\"", dllPath));
                }
            }
        }

        /// <summary>
        /// Same lookup for the v2.0.50727 RegAsm, so the 2.0 helpers also do nothing when that tool
        /// is absent.
        /// </summary>
        private string GetRegAsm20ExePath()
        {
            string regAsmExe = string.Empty;
            string winDir = Environment.ExpandEnvironmentVariables(@"%windir%");
            if (!string.IsNullOrEmpty(winDir) && Directory.Exists(winDir))
            {
                string regAsmExePath = Path.Combine(winDir, @"Microsoft.NET\Framework\v2.0.50727\RegAsm.exe");
                if (File.Exists(regAsmExePath))
                {
                    regAsmExe = regAsmExePath;
                }
            }

            return regAsmExe;
        }


        /// <summary>
        /// The /s switch makes regsvr32 run without showing its result message box. The call is
        /// skipped when the DLL is absent.
        /// </summary>
        private void RegisterDllWithRegSvr32(string dllPath)
        {
            if (File.Exists(dllPath))
            {
                ExecuteAndWaitForProgramToFinish(GetRegSvr32Path(), string.Format("/s \"{0}\"", dllPath));
            }

        }

        private void UnregisterDllWithRegSvr32(string dllPath)
        {
            if (File.Exists(dllPath))
            {
                ExecuteAndWaitForProgramToFinish(GetRegSvr32Path(), string.Format("/s /u \"{0}\"", dllPath));
            }
        }

        /// <summary>
        /// Returns regsvr32.exe in the system folder whenever that folder exists, without checking
        /// that the file itself is there; otherwise it returns an empty string.
        /// </summary>
        private string GetRegSvr32Path()
        {
            string regSvrPath = string.Empty;
            string sysDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
            if (Directory.Exists(sysDir))
            {
                regSvrPath = Path.Combine(sysDir, "regsvr32.exe");
            }
            return regSvrPath;
        }

        /// <summary>
        /// Starts the tool directly, without the shell and with no window, with standard output
        /// redirected. It blocks until the tool exits and returns the exit code, or -1 if the
        /// process had not exited.
        /// </summary>
        private int ExecuteAndWaitForProgramToFinish(string exeToRun, string arguments)
        {
            int exitCode = -1;

            System.Diagnostics.Process proc = new System.Diagnostics.Process();
            proc.StartInfo.FileName = exeToRun;
            proc.StartInfo.Arguments = arguments;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.RedirectStandardOutput = true;
            
            // Start the process
            proc.Start();

            // Wait for the process to end and return the exit code  
            proc.WaitForExit();

            if (proc.HasExited)
            {
                exitCode = proc.ExitCode;
            }

            // Close frees the process resources, so the exit code must be read before this call.
            proc.Close();

            return exitCode;
        }

		#endregion
	}
}
