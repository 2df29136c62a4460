// Stand-in for the IDE host: the start order and the console that reads commands from a text input.
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using SolbeTec;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.Plugins;
using SolbeTec.Plugins.PackageManager;
using SolbeTec.Resources;
using SolbeTec.Resources.YYPSerialiser;
using SolbeTec.User;

namespace IdeHost
{
    public static class Start
    {
        static TextWriter sOut;

        public static int Run(string _settingsPath, Type _entryPointType, TextReader _input, TextWriter _output)
        {
            sOut = _output;
            Host.Load(_settingsPath);
            PreferencesManager.Load();
            IDE.WindowManager = new HostWindows();
            WindowManager.MainThread = Environment.CurrentManagedThreadId;
            var broken = new List<LookupFailDecisionMessage>();
            if (Host.Settings.ProjectPath != null)
            {
                Projects.Open(Host.Settings.ProjectPath, broken);
            }
            Plugins.Load(_entryPointType);
            Try(() => Plugins.FireEvent("ide_loaded", Array.Empty<object>()));
            if (broken.Count > 0)
            {
                Try(() => Command.execute("show_missing_links_dialog", broken, (Action<string>)(_r =>
                {
                    if (_r == "close")
                    {
                        IDE.CloseProject(null);
                    }
                    else
                    {
                        Projects.ClearLinks(broken);
                    }
                    Host.Log("missing links: " + _r);
                })));
            }
            string line;
            while ((line = _input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                {
                    continue;
                }
                _output.WriteLine("> " + line);
                if (line == "quit")
                {
                    break;
                }
                Try(() =>
                {
                    string result = Dispatch(line);
                    if (result != null)
                    {
                        _output.WriteLine(result);
                    }
                });
            }
            // quitting closes the open project as the IDE's exit does: its layout closes, a changed project is saved
            if (ProjectInfo.Current != null)
            {
                Try(() => Plugins.FireEvent("close_project_layout", Array.Empty<object>()));
            }
            if (ProjectInfo.Current?.isDirty == true)
            {
                ProjectInfo.Current.Save();
            }
            Plugins.Unload();
            Screen.PrintLog(_output);
            return 0;
        }

        static void Try(Action _work)
        {
            try
            {
                _work();
            }
            catch (Exception e)
            {
                e = e is TargetInvocationException { InnerException: { } i } ? i : e;
                sOut.WriteLine("error: " + (e.GetType() == typeof(Exception) ? "" : e.GetType().Name + ": ") + e.Message);
            }
        }

        static string Dispatch(string _line)
        {
            string[] w = _line.Split(' ', 2);
            string rest = w.Length > 1 ? w[1].Trim() : "";
            string[] r = rest.Split(' ', 2);
            string tail = r.Length > 1 ? r[1].Trim() : "";
            switch (w[0])
            {
                case "show":
                    Screen.Show(sOut);
                    return null;
                case "event":
                    Plugins.FireEvent(r[0], Words(tail).Select(a => (object)FindResource(a) ?? a).ToArray());
                    return "event " + r[0];
                case "command":
                    return "result: " + Format(Command.execute(r[0], Convert(r[0], Words(tail))));
                case "click": return Screen.Click(rest);
                case "type": return Screen.Type(r[0], tail);
                case "pick": return Screen.Pick(r[0], tail);
                case "node": return Screen.Node(r[0], tail);
                case "item": return Screen.Item(r[0], tail);
                case "menu": return Screen.Menu(rest);
                case "drag": return Screen.Drag(rest.Split(','));
                case "answer": return Screen.Answer(rest);
                case "close": return Screen.Close(rest);
                case "package":
                    return r[0] == "update" ? PackageMan.Update(tail) : r[0] == "uninstall" ? PackageMan.Uninstall(tail) : throw new Exception("package update|uninstall");
                case "layout":
                    return r[0] == "save" ? UserPrefs.ProjectLayout.Save() : r[0] == "restore" ? UserPrefs.ProjectLayout.Restore() : throw new Exception("layout save|restore");
            }
            throw new Exception("unknown console command: " + w[0]);
        }

        static List<string> Words(string _s) =>
            Regex.Matches(_s, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();

        static ResourceBase FindResource(string _name)
        {
            var p = ProjectInfo.Current;
            return p == null ? null : p.PrefabProjects().Prepend(p).Select(x => x.FindResourceByName(_name)).FirstOrDefault(x => x != null);
        }

        static object[] Convert(string _command, List<string> _words)
        {
            var ps = Plugins.Method(_command)?.GetParameters();
            if (ps == null)
            {
                return _words.ToArray<object>();
            }
            return _words.Select((a, i) => i < ps.Length ? To(ps[i].ParameterType, a) : a).ToArray();
        }

        static object To(Type _t, string _text)
        {
            if (_t == typeof(string) || _t == typeof(object))
            {
                return _text;
            }
            if (_t == typeof(bool))
            {
                return bool.Parse(_text);
            }
            if (_t.IsPrimitive)
            {
                return System.Convert.ChangeType(_text, _t, System.Globalization.CultureInfo.InvariantCulture);
            }
            if (typeof(GMProject).IsAssignableFrom(_t))
            {
                return ProjectInfo.Current;
            }
            if (typeof(ResourceBase).IsAssignableFrom(_t))
            {
                return FindResource(_text) ?? throw new Exception("no resource " + _text);
            }
            if (_t == typeof(IWindowInterface))
            {
                return IDE.WindowManager;
            }
            if (typeof(Delegate).IsAssignableFrom(_t))
            {
                return Callback(_t);
            }
            if (_t.IsGenericType && _t.GetGenericArguments().Length == 1 && _t.IsAssignableFrom(typeof(List<>).MakeGenericType(_t.GetGenericArguments()[0])))
            {
                var e = _t.GetGenericArguments()[0];
                var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(e));
                foreach (var s in _text.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    list.Add(To(e, s.Trim()));
                }
                return list;
            }
            if (_t == typeof(InstalledPackage))
            {
                return PackageMan.Find(_text);
            }
            throw new Exception("cannot convert '" + _text + "' to " + _t.Name);
        }

        static Delegate Callback(Type _t)
        {
            var invoke = _t.GetMethod("Invoke");
            var ps = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToList();
            Expression call = Expression.Call(typeof(Start).GetMethod(nameof(Called), BindingFlags.NonPublic | BindingFlags.Static),
                Expression.NewArrayInit(typeof(object), ps.Select(p => Expression.Convert(p, typeof(object)))));
            if (invoke.ReturnType != typeof(void))
            {
                var result = invoke.ReturnType == typeof(bool) ? Expression.Constant(true) : (Expression)Expression.Default(invoke.ReturnType);
                call = Expression.Block(call, result);
            }
            return Expression.Lambda(_t, call, ps).Compile();
        }

        static void Called(object[] _args)
        {
            lock (sOut) sOut.WriteLine("callback: " + string.Join(", ", _args.Select(Format)));
        }

        static string Format(object _o)
        {
            if (_o is Task t)
            {
                t.Wait();
                _o = t.GetType().GetProperty("Result")?.GetValue(t);
            }
            return _o switch
            {
                null => "null",
                string s => s,
                ResourceBase r => r.name,
                System.Collections.IDictionary d => "{" + string.Join(", ", d.Keys.Cast<object>().Select(k => Format(k) + ": " + Format(d[k]))) + "}",
                System.Collections.IEnumerable e => "[" + string.Join(", ", e.Cast<object>().Select(Format)) + "]",
                _ => _o.ToString()
            };
        }
    }
}
