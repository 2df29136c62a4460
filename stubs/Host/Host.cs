// Stand-in for the IDE host: settings, output log and notifications shared by the stand-in.
using Newtonsoft.Json.Linq;

namespace IdeHost
{
    public class HostSettings
    {
        public string SettingsDir, ProjectPath, UserDirectory, EnvironmentPackages, PackageStore, TempDirectory, MyProjectsDirectory;
        public List<string> Features = new();
        public bool InternalDeveloper, CodeEditor2;

        public static HostSettings Load(string _file)
        {
            string file = Path.GetFullPath(_file);
            var j = JObject.Parse(File.ReadAllText(file));
            string dir = Path.GetDirectoryName(file);
            string P(string key) => j[key] == null ? null : Path.GetFullPath(Path.Combine(dir, (string)j[key]));
            return new HostSettings
            {
                SettingsDir = dir,
                ProjectPath = P("project"),
                UserDirectory = P("userDirectory"),
                EnvironmentPackages = P("environmentPackages"),
                PackageStore = P("packageStore"),
                TempDirectory = P("tempDirectory"),
                MyProjectsDirectory = P("myProjectsDirectory"),
                Features = j["features"]?.ToObject<List<string>>() ?? new(),
                InternalDeveloper = (bool?)j["internalDeveloper"] ?? false,
                CodeEditor2 = (bool?)j["codeEditor2"] ?? false,
            };
        }
    }

    // Trace output goes to the output log.
    class LogTrace : System.Diagnostics.TraceListener
    {
        public override void Write(string _m) => Host.Log(_m);
        public override void WriteLine(string _m) => Host.Log(_m);
    }

    public static class Host
    {
        public static HostSettings Settings = new();
        static readonly List<string> sLog = new(), sNotes = new();

        public static void Load(string _settingsFile)
        {
            Settings = HostSettings.Load(_settingsFile);
            Directory.SetCurrentDirectory(Settings.SettingsDir);
            if (!System.Diagnostics.Trace.Listeners.OfType<LogTrace>().Any())
            {
                System.Diagnostics.Trace.Listeners.Add(new LogTrace());
            }
            foreach (var d in new[] { Settings.UserDirectory, Settings.TempDirectory })
            {
                if (d != null)
                {
                    Directory.CreateDirectory(d);
                }
            }
        }

        public static void Log(string _line)
        {
            lock (sLog) sLog.Add(_line);
        }

        public static List<string> TakeLog() => Take(sLog);

        public static void Notify(string _text)
        {
            lock (sNotes) sNotes.Add(_text);
        }

        public static List<string> TakeNotifications() => Take(sNotes);

        static List<string> Take(List<string> _l)
        {
            lock (_l)
            {
                var r = _l.ToList();
                _l.Clear();
                return r;
            }
        }
    }
}
