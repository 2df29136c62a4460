// Stand-in for the IDE host: plug-in loading, modules, events and Command.execute dispatch.
using System.Reflection;
using System.Runtime.ExceptionServices;
using CorePlugins;
using CorePlugins.Attributes;
using SolbeTec;
using SolbeTec.Plugins;

namespace IdeHost
{
    public static class Plugins
    {
        static IPlugin sPlugin;
        static List<PluginFunction> sFunctions = new();
        static readonly List<object> sModules = new();
        static readonly Dictionary<string, MethodInfo> sMethods = new();
        static readonly List<(string ev, MethodInfo m)> sEventMethods = new();

        public static void Load(Type _entryPoint)
        {
            sEventMethods.Clear();
            lock (sModules) sModules.Clear();
            sPlugin = (IPlugin)Activator.CreateInstance(_entryPoint);
            sPlugin.Initialise(out sFunctions);
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            foreach (var t in _entryPoint.Assembly.GetTypes())
            {
                foreach (var m in t.GetMethods(all))
                {
                    var a = m.GetCustomAttribute<PluginFunctionAttribute>();
                    if (a == null)
                    {
                        continue;
                    }
                    sMethods[a.Name] = m;
                    if (!string.IsNullOrEmpty(a.Event))
                    {
                        sEventMethods.Add((a.Event, m));
                    }
                }
            }
            Host.Log("plug-in loaded: " + sPlugin.Name);
        }

        public static void Unload()
        {
            sPlugin?.Unload();
            Host.Log("plug-in unloaded: " + sPlugin?.Name);
            sPlugin = null;
        }

        public static List<object> LiveModules()
        {
            lock (sModules) return sModules.ToList();
        }

        internal static void Deactivate(object _module)
        {
            lock (sModules) sModules.Remove(_module);
        }

        public static void FireEvent(string _name, object[] _args)
        {
            _args ??= Array.Empty<object>();
            foreach (var f in sFunctions.Where(f => f.Event == _name && f.Action == "create").ToList())
            {
                var module = Activator.CreateInstance(f.ModuleType);
                lock (sModules) sModules.Add(module);
                ((IProvideIDE)module).Initialise(new ModulePackage { WindowManager = IDE.WindowManager, Params = _args });
            }
            foreach (var (ev, m) in sEventMethods.Where(x => x.ev == _name).ToList())
            {
                foreach (var target in Targets(m))
                {
                    Invoke(m, target, _args);
                }
            }
        }

        public static MethodInfo Method(string _name) => sMethods.GetValueOrDefault(_name) ?? typeof(HostCommands).GetMethod(_name, BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);

        public static object Execute(string _name, object[] _args)
        {
            _args ??= Array.Empty<object>();
            var m = Method(_name);
            if (m != null && m.Name != nameof(HostCommands.Run))
            {
                var target = Targets(m).FirstOrDefault();
                if (!m.IsStatic && target == null)
                {
                    Host.Log("command " + _name + ": no live module");
                    return null;
                }
                return Invoke(m, target, _args);
            }
            return HostCommands.Run(_name, _args);
        }

        static IEnumerable<object> Targets(MethodInfo _m)
        {
            if (_m.IsStatic)
            {
                return new object[] { null };
            }
            return LiveModules().Where(x => _m.DeclaringType.IsInstanceOfType(x));
        }

        static object Invoke(MethodInfo _m, object _target, object[] _args)
        {
            var ps = _m.GetParameters();
            var args = ps.Select((p, i) => i < _args.Length ? _args[i] : p.HasDefaultValue ? p.DefaultValue : null).ToArray();
            try
            {
                return _m.Invoke(_target, args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                return null;
            }
        }
    }
}
