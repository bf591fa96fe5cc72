// Stand-in for the host InstallUtil.exe, whose Mono counterpart neither creates the installers nor
// passes /name=value. Usage: InstallUtil [/u] [/name=value ...] assembly.dll
// Makes each [RunInstaller(true)] class of the assembly, gives it an InstallContext with the
// parameters, and calls Install or, with /u, Uninstall.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

namespace InstallUtil
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool uninstall = args.Any(a => a.Equals("/u", StringComparison.OrdinalIgnoreCase) || a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase));
            string[] parameters = args.Where(a => a.StartsWith("/") && a.Contains("=")).ToArray();
            Assembly assembly = Assembly.LoadFrom(args.Last());
            foreach (Type type in assembly.GetTypes().Where(t => typeof(Installer).IsAssignableFrom(t) && t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(r => r.RunInstaller)))
            {
                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = new InstallContext();
                foreach (string parameter in parameters)
                {
                    int equals = parameter.IndexOf('=');
                    installer.Context.Parameters[parameter.Substring(1, equals - 1)] = parameter.Substring(equals + 1);
                }
                if (uninstall)
                {
                    installer.Uninstall(new Hashtable());
                }
                else
                {
                    installer.Install(new Hashtable());
                }
                Console.WriteLine("{0} {1}", uninstall ? "Uninstalled" : "Installed", type.FullName);
            }
            return 0;
        }
    }
}
