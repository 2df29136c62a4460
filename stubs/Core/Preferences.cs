// Stand-in for the IDE host: preferences, registered by type and kept in the user directory.
using System.Reflection;
using IdeHost;
using Newtonsoft.Json.Linq;

namespace SolbeTec.Core.Utils.Preferences
{
    [AttributeUsage(AttributeTargets.Property)]
    public class PrefsAttribute : Attribute
    {
        public string Key, Caption, CustomJavaScript;
        public int Order;

        public PrefsAttribute(string _key, int _order, string _caption, string customJavaScript = null)
        {
            Key = _key;
            Order = _order;
            Caption = _caption;
            CustomJavaScript = customJavaScript;
        }
    }

    public class CertificatePreferences
    {
        public class Certificate
        {
            public string CertificateFile { get; set; }
            public string CertificatePassword { get; set; }
        }

        [Prefs("machine.Certificates", 10, "certificate")]
        public Certificate CertSettings { get; set; } = new();
    }

    public static class PreferencesManager
    {
        static readonly Dictionary<string, JToken> sValues = new();
        static readonly Dictionary<Type, object> sInstances = new();
        const string FileName = "preferences.json";

        static IEnumerable<(PropertyInfo p, string key)> Props(Type _t) =>
            _t.GetProperties().Select(p => (p, p.GetCustomAttribute<PrefsAttribute>()?.Key)).Where(x => x.Key != null);

        internal static void Load()
        {
            string file = Path.Combine(Host.Settings.UserDirectory, FileName);
            lock (sValues)
            {
                sValues.Clear();
                if (File.Exists(file))
                {
                    foreach (var kv in JObject.Parse(File.ReadAllText(file)))
                    {
                        sValues[kv.Key] = kv.Value;
                    }
                }
            }
            Register(typeof(CertificatePreferences));
        }

        public static void Register(Type _type)
        {
            object inst = Activator.CreateInstance(_type, true);
            lock (sValues)
            {
                foreach (var (p, key) in Props(_type))
                {
                    if (sValues.TryGetValue(key, out var v))
                    {
                        p.SetValue(inst, v.ToObject(p.PropertyType));
                    }
                    else
                    {
                        sValues[key] = p.GetValue(inst) is { } val ? JToken.FromObject(val) : JValue.CreateNull();
                    }
                }
                sInstances[_type] = inst;
            }
        }

        public static void Unregister(Type _type)
        {
            lock (sValues) sInstances.Remove(_type);
        }

        public static T Get<T>()
        {
            lock (sValues) return (T)sInstances[typeof(T)];
        }

        public static T Get<T>(string _key)
        {
            lock (sValues) return sValues.TryGetValue(_key, out var v) ? v.ToObject<T>() : default;
        }

        public static void Set<T>(string _key, T _value)
        {
            lock (sValues)
            {
                sValues[_key] = JToken.FromObject(_value);
                foreach (var (t, inst) in sInstances)
                {
                    foreach (var (p, key) in Props(t).Where(x => x.key == _key))
                    {
                        p.SetValue(inst, _value);
                    }
                }
            }
        }

        public static void Save(string _dir, bool _wait)
        {
            var o = new JObject();
            lock (sValues)
            {
                foreach (var kv in sValues)
                {
                    o[kv.Key] = kv.Value;
                }
            }
            string dir = MacroExpansion.Expand(_dir);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, FileName), o.ToString());
            Host.Log("preferences saved");
        }
    }
}
