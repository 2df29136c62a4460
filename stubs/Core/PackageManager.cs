// Stand-in for the IDE host: the package manager over the package store folder.
using IdeHost;
using Newtonsoft.Json.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.PackageManager
{
    public class PackageSource
    {
        public string Name, Folder;

        public override string ToString() => Name;
    }

    public class InstalledPackage
    {
        public string Name, DisplayName, Folder;
        public List<string> Dependencies = new();
        public bool HasDependencies => Dependencies.Count > 0;

        public override string ToString() => Name;
    }

    public class PackageInfo
    {
        public string Name, DisplayName;
        public InstalledPackage InstalledPackage;

        public override string ToString() => DisplayName;
    }

    public class UpdatePackagesResult
    {
        public bool Success;
        public PackageInfo Package;
        public PackageSource Source;
    }

    public static class PackageFinder
    {
        public class Result
        {
            public PackageSource Source;
            public PackageInfo Package;

            public override string ToString() => Source + ": " + Package;
        }
    }

    public static class PackageFileLocator
    {
        public static IReadOnlyList<string> GetFilesWithExtension(InstalledPackage _package, string _ext)
        {
            return Directory.GetFiles(_package.Folder, "*", SearchOption.AllDirectories)
                .Where(f => f.EndsWith(_ext, StringComparison.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.Ordinal).ToList();
        }
    }

    public static class PackageMan
    {
        public static WeakEventStruct<Action<UpdatePackagesResult>> OnPackageCompleteUpdate = new();
        public static WeakEventStruct<Func<PackageSource, InstalledPackage, bool>> OnUninstallPackageBegin = new();
        public static WeakEventStruct<Action<PackageSource, PackageInfo>> OnUninstallPackage = new();

        internal static PackageSource Store => new() { Name = Path.GetFileName(Host.Settings.PackageStore), Folder = Host.Settings.PackageStore };

        internal static List<InstalledPackage> Installed()
        {
            var list = new List<InstalledPackage>();
            if (!Directory.Exists(Store.Folder))
            {
                return list;
            }
            foreach (var dir in Directory.GetDirectories(Store.Folder).OrderBy(d => d, StringComparer.Ordinal))
            {
                string file = Path.Combine(dir, "package.json");
                if (File.Exists(file))
                {
                    list.Add(Read(dir));
                }
            }
            return list;
        }

        internal static InstalledPackage Find(string _name) => Installed().FirstOrDefault(p => p.Name == _name) ?? throw new Exception("no installed package " + _name);

        static InstalledPackage Read(string _dir)
        {
            var j = JObject.Parse(File.ReadAllText(Path.Combine(_dir, "package.json")));
            return new InstalledPackage
            {
                Name = (string)j["name"],
                DisplayName = (string)j["displayName"] ?? (string)j["name"],
                Folder = _dir,
                Dependencies = j["dependencies"]?.ToObject<List<string>>() ?? new(),
            };
        }

        internal static PackageInfo Info(InstalledPackage _p) => new() { Name = _p.Name, DisplayName = _p.DisplayName, InstalledPackage = _p };

        public static IEnumerable<InstalledPackage> GetInstalledPackageDependencies(PackageSource _source, InstalledPackage _package)
        {
            var all = Installed();
            var result = new List<InstalledPackage>();
            void Add(InstalledPackage p)
            {
                foreach (var d in p.Dependencies)
                {
                    var dep = all.FirstOrDefault(x => x.Name == d);
                    if (dep != null && !result.Any(x => x.Name == d))
                    {
                        Add(dep);
                        result.Add(dep);
                    }
                }
            }
            Add(_package);
            return result;
        }

        internal static string Update(string _folder)
        {
            var src = Read(Path.GetFullPath(_folder));
            string dest = Path.Combine(Store.Folder, src.Name);
            if (Directory.Exists(dest))
            {
                Directory.Delete(dest, true);
            }
            FileIO.CopyFolder(src.Folder, dest);
            var pkg = Read(dest);
            OnPackageCompleteUpdate.Throw(new UpdatePackagesResult { Success = true, Package = Info(pkg), Source = Store });
            return "package installed: " + pkg.Name;
        }

        internal static string Uninstall(string _name)
        {
            var pkg = Find(_name);
            if (OnUninstallPackageBegin.Throw(Store, pkg).Contains(false))
            {
                return "package uninstall refused: " + _name;
            }
            Directory.Delete(pkg.Folder, true);
            OnUninstallPackage.Throw(Store, Info(pkg));
            return "package uninstalled: " + _name;
        }
    }
}
