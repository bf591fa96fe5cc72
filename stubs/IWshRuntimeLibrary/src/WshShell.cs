// Stand-in for the Windows Script Host COM interop (IWshRuntimeLibrary), which no package serves:
// only the shortcut members that the installer calls. Save writes the shortcut's fields to its file
// as "Name=value" lines, in place of a Windows .lnk file.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string IconLocation { get; set; }
        string Description { get; set; }
        void Save();
    }

    public class WshShellClass
    {
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }

        class WshShortcut : IWshShortcut
        {
            readonly string fullName;

            public WshShortcut(string fullName)
            {
                this.fullName = fullName;
            }

            public string TargetPath { get; set; }
            public string IconLocation { get; set; }
            public string Description { get; set; }

            public void Save()
            {
                File.WriteAllLines(fullName, new[] { "TargetPath=" + TargetPath, "IconLocation=" + IconLocation, "Description=" + Description });
            }
        }
    }
}
