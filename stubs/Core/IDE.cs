// Stand-in for the IDE host: the IDE class, inspector, notifications and layout preferences.
using System.Globalization;
using System.Xml;
using IdeHost;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec
{
    public static class IDE
    {
        public class UserInfo
        {
            public bool InternalDeveloper => Host.Settings.InternalDeveloper;
        }

        public static IWindowInterface WindowManager;
        public static UserInfo CurrentUser = new();
        public static bool IsCodeEditor2Enabled => Host.Settings.CodeEditor2;

        public static bool IsFeatureEnabled(string _name, bool _default = true) => Host.Settings.Features.Contains(_name);

        public static void Analytics_Send(string _event, params string[] _data)
        {
            Host.Log("analytics: " + _event + " " + string.Join(", ", _data));
        }

        public static void SpawnNewIDE(string _path)
        {
            Host.Log("spawn new IDE: " + _path);
        }

        public static void SaveProjectIncremental(Action<bool, Exception> _done)
        {
            try
            {
                ProjectInfo.Current.Save();
            }
            catch (Exception e)
            {
                _done(false, e);
                return;
            }
            _done(true, null);
        }

        public static void CloseProject(Action _continuation, bool _skipSavePrompt = false)
        {
            IdeHost.Plugins.FireEvent("close_project_layout", Array.Empty<object>());
            Projects.Close();
            Host.Log("project closed");
            _continuation?.Invoke();
        }
    }
}

namespace SolbeTec.Inspector
{
    public static class InspectorManager
    {
        public static void OpenInspector(ResourceBase _res) => Host.Log("inspector open: " + _res?.name);

        public static void InspectSingle(ResourceBase _res) => Host.Log("inspect: " + _res?.name);

        public static void InspectMultiple(List<ResourceBase> _res) => Host.Log("inspect: " + string.Join(", ", _res.Select(r => r?.name)));
    }
}

namespace SolbeTec.User.Notifications
{
    public class Notification
    {
        public string Text;
    }

    public static class NotificationManager
    {
        public static Notification CreateLocalisedNotification(string _category, string _key, string[] _args)
        {
            return new Notification { Text = _category + ": " + _key + " " + string.Join(" ", _args) };
        }

        public static void AddNotification(Notification _n) => Host.Notify(_n.Text);
    }
}

namespace SolbeTec.User
{
    public static class UserPrefs
    {
        public class WindowInfo
        {
            public string name;
            public GUIMeasurement left, top, width, height;

            public WindowInfo(string _name)
            {
                name = _name;
            }

            public WindowInfo(Window _window, string _name, bool _docked, int _index)
            {
                name = _name;
                (left, top, width, height) = (_window.Left, _window.Top, _window.Width, _window.Height);
            }

            public WindowInfo LoadLayout(XmlNode _node)
            {
                if (_node is not XmlElement e || e.Name != name)
                {
                    return null;
                }
                GUIMeasurement M(string a)
                {
                    var v = e.GetAttribute(a).Split(' ');
                    return new GUIMeasurement(float.Parse(v[0], CultureInfo.InvariantCulture), Enum.Parse<eGUIMeasurementMode>(v[1]));
                }
                (left, top, width, height) = (M("left"), M("top"), M("width"), M("height"));
                return this;
            }

            public void SaveLayout(XmlDocument _doc, XmlElement _parent)
            {
                var e = _doc.CreateElement(name);
                void M(string a, GUIMeasurement m) => e.SetAttribute(a, m.Value.ToString(CultureInfo.InvariantCulture) + " " + m.Mode);
                M("left", left);
                M("top", top);
                M("width", width);
                M("height", height);
                _parent.AppendChild(e);
            }
        }

        public static class ProjectLayout
        {
            record Entry(GUIBase Window, object Owner, Action<XmlDocument, XmlElement> Save, string Command);

            static readonly List<Entry> sEntries = new();

            static string File => Path.Combine(Host.Settings.UserDirectory, "layout.xml");

            public static void RegisterForSave(GUIBase _window, object _owner, Action<XmlDocument, XmlElement> _save, string _command)
            {
                lock (sEntries) sEntries.Add(new Entry(_window, _owner, _save, _command));
                _window.OnDestroyed.DoEveryTime(_g =>
                {
                    lock (sEntries) sEntries.RemoveAll(x => x.Window == _window);
                });
            }

            public static string Save()
            {
                var doc = new XmlDocument();
                var root = doc.CreateElement("Layout");
                doc.AppendChild(root);
                List<Entry> list;
                lock (sEntries) list = sEntries.ToList();
                foreach (var x in list)
                {
                    var e = doc.CreateElement("Entry");
                    e.SetAttribute("command", x.Command);
                    root.AppendChild(e);
                    x.Save(doc, e);
                }
                doc.Save(File);
                return "layout saved: " + list.Count + " window(s)";
            }

            public static string Restore()
            {
                var doc = new XmlDocument();
                doc.Load(File);
                int n = 0;
                foreach (XmlElement e in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                {
                    IdeHost.Plugins.FireEvent(e.GetAttribute("command"), new object[] { e.FirstChild });
                    n++;
                }
                return "layout restored: " + n + " window(s)";
            }
        }
    }
}
