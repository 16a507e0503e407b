/*
 * Stands in for the COM object WScript.Shell, which Mono cannot activate. CreateShortcut returns a
 * shortcut whose Save writes, in place of a Windows .lnk, a small text file at its path holding
 * TargetPath, WorkingDirectory and IconLocation, one a line.
 */
using System.IO;

namespace WScript
{
    public class Shell
    {
        public Shortcut CreateShortcut(string path)
        {
            return new Shortcut(path);
        }
    }

    public class Shortcut
    {
        readonly string _path;

        public Shortcut(string path)
        {
            _path = path;
        }

        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllLines(_path, new[] { TargetPath, WorkingDirectory, IconLocation });
        }
    }
}
