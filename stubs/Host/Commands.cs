// Stand-in for the IDE host: the host's own commands, on the settings' folders and the package store.
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.PackageManager;
using SolbeTec.Resources;
using SolbeTec.Resources.YYPSerialiser.LinkSwizzle;

namespace IdeHost
{
    public static class HostCommands
    {
        public static object Run(string _name, object[] _args)
        {
            if (_name.StartsWith("open_") && _name.EndsWith("_editor"))
            {
                Host.Log(_name + ": " + string.Join(", ", _args.Select(Name)));
                return null;
            }
            Host.Log("command " + _name + ": unknown");
            return null;
        }

        public static void open_package_manager(string _tab, string _name = null)
        {
            Host.Log("package manager opened: " + _tab + (_name == null ? "" : ", " + _name));
        }

        public static void set_selected_resources(ResourceBase _res) => Host.Log("selected resources: " + Name(_res));

        public static void on_prefab_uninstall(string _id, string _yyp) => Host.Log("prefab uninstalled: " + _id);

        public static void close_project_ss() => IDE.CloseProject(null);

        public static Task<bool> ReinstallPrefabCollectionAsync(string _id) => Task.Run(() => Install(_id));

        static string Name(object _o) => _o switch
        {
            ResourceBase r => r.name,
            System.Collections.IEnumerable e and not string => string.Join(", ", e.Cast<object>().Select(Name)),
            _ => _o?.ToString()
        };

        static string Archive(string _id, out InstalledPackage _package)
        {
            foreach (var p in PackageMan.Installed())
            {
                // A full "<PackageId>-<Version>" or a plain package id (any version).
                var f = PackageFileLocator.GetFilesWithExtension(p, ".yymps").FirstOrDefault(x => Path.GetFileNameWithoutExtension(x) is var n
                    && (n.Equals(_id, StringComparison.OrdinalIgnoreCase) || ChangeLinkApplicator.IdOf(n).Equals(_id, StringComparison.OrdinalIgnoreCase)));
                if (f != null)
                {
                    _package = p;
                    return f;
                }
            }
            _package = null;
            return null;
        }

        public static PackageFinder.Result FindPrefabPackageInfoFromPrefabId(string _id)
        {
            return Archive(_id, out var p) == null ? null : new PackageFinder.Result { Source = PackageMan.Store, Package = PackageMan.Info(p) };
        }

        static bool Install(string _id)
        {
            string file = Archive(_id, out _);
            if (file == null)
            {
                Host.Log("install " + _id + ": not in the package store");
                return false;
            }
            string dest = Path.Combine(Host.Settings.EnvironmentPackages, _id);
            if (Directory.Exists(dest))
            {
                Directory.Delete(dest, true);
            }
            string error = null;
            ZipUtil.ExtractZipArchive(file, dest, ref error, _ => { });
            Host.Log("install " + _id + ": " + (error ?? "done"));
            return error == null;
        }

        static void Ask(string _message, string[] _args, Action<bool> _answer)
        {
            ConfirmDialog.ShowDialog("YesNoDialog", r => _answer(r == ConfirmDialog.eResult.Yes), _message, "PackageMan_Title", null, true, -1, _args, false);
        }

        public static void OfferToDeleteProject(string _yyp, Action<bool> _done)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(_yyp));
            Ask("PrefabLib_ConfirmDelete", new[] { Path.GetFileName(dir) }, yes =>
            {
                if (yes)
                {
                    Directory.Delete(dir, true);
                    Host.Log("deleted " + dir);
                }
                _done?.Invoke(yes);
            });
        }

        public static void OfferToReinstallPrefabCollection(string _yyp, Action<bool> _done)
        {
            string id = Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(_yyp)));
            Ask("PrefabLib_ConfirmReinstall", new[] { id }, yes => _done?.Invoke(yes && Install(id)));
        }

        public static void HandleMissingPrefabs(List<string> _ids, string _yyp, Action<Dictionary<string, bool>> _done)
        {
            var found = _ids.Where(i => Archive(i, out _) != null).ToList();
            var result = _ids.ToDictionary(i => i, _ => false);
            if (found.Count == 0)
            {
                _done?.Invoke(result);
                return;
            }
            Ask("PrefabLib_InstallMissing", new[] { string.Join(", ", found) }, yes =>
            {
                if (yes)
                {
                    found.ForEach(i => result[i] = Install(i));
                }
                _done?.Invoke(result);
            });
        }
    }
}
