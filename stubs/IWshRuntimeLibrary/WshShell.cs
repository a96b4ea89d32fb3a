// Stand-in for the Windows Script Host Object Model (IWshRuntimeLibrary) off Windows. A shortcut
// file holds its settings as plain Name=value lines in place of the binary link format.
using System.Collections.Generic;
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string WorkingDirectory { get; set; }
        string IconLocation { get; set; }
        int WindowStyle { get; set; }
        string Arguments { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string PathLink)
        {
            // Any path is accepted here and always gives this text-file shortcut, whereas the
            // Windows Script Host rejects paths not ending in .lnk or .url and gives a URL
            // shortcut object for .url.
            return new WshShortcut(PathLink);
        }
    }

    class WshShortcut : IWshShortcut
    {
        private readonly string path;
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();

        public WshShortcut(string path)
        {
            this.path = path;
            if (!File.Exists(path))
                return;
            foreach (var line in File.ReadAllLines(path))
            {
                int i = line.IndexOf('=');
                if (i > 0)
                    settings[line.Substring(0, i)] = line.Substring(i + 1);
            }
        }

        private string Get(string name)
        {
            string value;
            return settings.TryGetValue(name, out value) ? value : "";
        }

        public string TargetPath { get { return Get("TargetPath"); } set { settings["TargetPath"] = value; } }
        public string WorkingDirectory { get { return Get("WorkingDirectory"); } set { settings["WorkingDirectory"] = value; } }
        public string IconLocation { get { return Get("IconLocation"); } set { settings["IconLocation"] = value; } }
        public int WindowStyle { get { int n; return int.TryParse(Get("WindowStyle"), out n) ? n : 1; } set { settings["WindowStyle"] = value.ToString(); } }
        public string Arguments { get { return Get("Arguments"); } set { settings["Arguments"] = value; } }

        public void Save()
        {
            var lines = new List<string>();
            foreach (var setting in settings)
                lines.Add(setting.Key + "=" + setting.Value);
            File.WriteAllLines(path, lines);
        }
    }
}
