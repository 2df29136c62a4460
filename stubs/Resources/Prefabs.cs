// Stand-in for the IDE host: prefab metadata, ghosts, remote resources, dependency arcs and the prefab reports.
using System.Collections.Immutable;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GMSCJsonTree;
using SolbeTec.Graph;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources.YYPSerialiser;

namespace SolbeTec.Resources
{
    public class PrefabExportMetadata
    {
        public string AssetName, ResourceType, DisplayName, Description, FolderPath, ImageFileName;
        public bool IsDependency;
        public List<string> Dependencies = new();
        public int ResourceVersion;
        [JsonIgnore] public ResourceBase Asset;
    }

    public class PrefabMetadata
    {
        public string PackageId, Version, DisplayName, Description, Author;
        public List<PrefabExportMetadata> Exports = new();
        [JsonIgnore] public string PathToYYP;
        [JsonIgnore] public GMProject Project;
        [JsonIgnore] public string PackageIdAndVersion => PackageId + "-" + Version;

        public void FindExports(GMProject _p)
        {
            foreach (var e in Exports)
            {
                e.Asset = _p?.Resources.FirstOrDefault(r => r.name == e.AssetName && r.resourceType == e.ResourceType);
            }
        }
    }

    public static class ExtensionsForResourceBaseFileSystem
    {
        public record ResourceCustomisationChainNode(string Path, string ResourcePath, string Filename);

        // The prefab resource's own folder, then each ghost of it in the open game (by yy.ghost.origin).
        public static List<ResourceCustomisationChainNode> GetResourceCustomisationFolderChainFromFolder(string _folder, string _resourcePath, string _pathToYYP)
        {
            var chain = new List<ResourceCustomisationChainNode> { new(_folder, _resourcePath, null) };
            var game = ProjectInfo.UserProject;
            string link = Path.GetFileNameWithoutExtension(_pathToYYP);
            foreach (var r in game?.Resources.ToList() ?? new())
            {
                var g = r.ResourceGhostInfo?.BackLinkSerialiserFileId;
                if (g != null && g.PackageIdAndVersionLink == link && g.RelPath == _resourcePath)
                {
                    chain.Add(new(game.pathToProjectFolder, r.GetDirectory(), r.name));
                }
            }
            return chain;
        }
    }

    public static class RemoteResourceTracker
    {
        // The listeners, and those that have not yet heard of a change made since they registered.
        static readonly List<Action> sCallbacks = new();
        static readonly List<Action> sUnheard = new();

        public static void Changed() { lock (sCallbacks) sUnheard.AddRange(sCallbacks.Except(sUnheard)); }
        public static void RegisterCallback(Action _callback) { lock (sCallbacks) sCallbacks.Add(_callback); }
        public static void UnregisterCallback(Action _callback) { lock (sCallbacks) { sCallbacks.Remove(_callback); sUnheard.Remove(_callback); } }

        public static void NotifyInterest()
        {
            List<Action> l;
            lock (sCallbacks)
            {
                l = sUnheard.ToList();
                sUnheard.Clear();
            }
            l.ForEach(a => a());
        }

        // The prefab resources the open game links to (transitively) and its forced resource references (not whole collections).
        public static ImmutableArray<ResourceBase> GetRemoteResources(object _interested)
        {
            var game = ProjectInfo.UserProject;
            if (game == null) return ImmutableArray<ResourceBase>.Empty;
            var found = game.ForcedPrefabProjectReferences.Where(r => r is not GMProject).ToList();
            var todo = new Queue<ResourceBase>(game.Resources.Concat(found));
            var seen = new HashSet<ResourceBase>(todo);
            while (todo.Count > 0)
            {
                foreach (var t in todo.Dequeue().Targets().Where(t => t.project != game && seen.Add(t)))
                {
                    found.Add(t);
                    todo.Enqueue(t);
                }
            }
            return found.Distinct().ToImmutableArray();
        }
    }

    public static class ExtensionsForGMProject
    {
        public record CollectionAlternative(string Version, bool InUse);
        public record PackageAlternativeVersions(string PackageID, CollectionAlternative[] CollectionAlternatives);

        public class GamePrefabReport
        {
            public List<GMProject> PrefabsDirectlyNeeded;
            public List<PackageAlternativeVersions> Alternatives = new();

            // Packages the game uses with two or more versions installed or in use, versions in ascending order.
            public static GamePrefabReport From(GMProject _p)
            {
                var r = new GamePrefabReport { PrefabsDirectlyNeeded = Direct(_p) };
                var used = _p.PrefabsTransitivelyNeeded();
                var installed = Service.Installed(_p);
                foreach (var id in used.Select(c => c.mPrefabMetadata.PackageId).Distinct())
                {
                    var vers = installed.Where(m => m.PackageId == id).Select(m => m.Version).Concat(used.Where(c => c.mPrefabMetadata.PackageId == id).Select(c => c.mPrefabMetadata.Version))
                        .Distinct().OrderBy(v => Version.TryParse(v, out var x) ? x : new Version()).ToArray();
                    if (vers.Length > 1)
                    {
                        r.Alternatives.Add(new(id, vers.Select(v => new CollectionAlternative(v, used.Any(c => c.PackageIdAndVersionLink == id + "-" + v))).ToArray()));
                    }
                }
                return r;
            }
        }

        public static GamePrefabReport GetGamePrefabReport(this GMProject _p) => GamePrefabReport.From(_p);

        public static IEnumerable<string> LinksOf(GMProject _p) =>
            _p.Resources.SelectMany(r => r.Refs()).Select(x => x.link.link).Concat(_p.ForcedLinks.Select(l => l.link))
                .Concat(_p.ForcedPrefabProjectReferences.Select(r => r.project.PackageIdAndVersionLink)).Where(l => !string.IsNullOrEmpty(l)).Distinct();

        static List<GMProject> Direct(GMProject _p) => LinksOf(_p).Select(Service.FindCollection).Where(c => c != null && c != _p).ToList();

        public static List<GMProject> PrefabsTransitivelyNeeded(this GMProject _p)
        {
            var all = new List<GMProject>();
            var todo = new Queue<GMProject>(new[] { _p });
            while (todo.Count > 0)
            {
                foreach (var c in Direct(todo.Dequeue()).Where(c => c != _p && !all.Contains(c)))
                {
                    all.Add(c);
                    todo.Enqueue(c);
                }
            }
            return all;
        }

        // For resources from a package the game already uses at another version: the version the game uses.
        public static List<PackageIdAndVersion> PreferredPackages(GMProject _p, IEnumerable<ResourceBase> _res)
        {
            var used = _p.PrefabsTransitivelyNeeded();
            return _res.Where(r => r?.project?.mPrefabMetadata != null && r.project.IsCollection)
                .SelectMany(r => used.Where(c => c.mPrefabMetadata.PackageId == r.project.mPrefabMetadata.PackageId && c != r.project))
                .Distinct().Select(c => c.PackageIdAndVersion).ToList();
        }

        public static Func<ResourceBase, bool> GetFastIsGhostedByFunctionForGame(GMProject _game)
        {
            var set = (_game?.Resources.ToList() ?? new()).Select(r => r.ResourceGhostInfo?.BackLinkSerialiserFileId).Where(g => g != null)
                .Select(g => (g.PackageIdAndVersionLink, g.RelPath)).ToHashSet();
            return r => r?.project?.PackageIdAndVersionLink != null && set.Contains((r.project.PackageIdAndVersionLink, r.GetDirectory()));
        }

        // Arcs from each resource to the prefab resources it references, walked forwards from the roots and
        // backwards to the resources of the same collection that reference them.
        public static DependencyArcs GetArcsListForDependencyGraph(this IEnumerable<ResourceBase> _roots)
        {
            var arcs = new DependencyArcs();
            var todo = new Queue<ResourceBase>(_roots);
            var seen = new HashSet<ResourceBase>(todo);
            void Add(ResourceBase _from, ResourceBase _to, ResourceBase _next)
            {
                if (!arcs.Arcs.Contains((_from, _to))) arcs.Arcs.Add((_from, _to));
                if (seen.Add(_next)) todo.Enqueue(_next);
            }
            while (todo.Count > 0)
            {
                var n = todo.Dequeue();
                foreach (var t in n.Targets().Where(t => t.project.IsCollection))
                {
                    Add(n, t, t);
                }
                foreach (var r in n.project.Resources.Where(r => r.Targets().Contains(n)))
                {
                    Add(r, n, r);
                }
            }
            return arcs;
        }
    }

    public static class ImportDependencyManager
    {
        // Resources the given ones reference (transitively) inside their collections, not already given.
        public static HashSet<ResourceBase> GetAdditionalDependenciesOnly(HashSet<ResourceBase> _res)
        {
            var extra = new HashSet<ResourceBase>();
            var todo = new Queue<ResourceBase>(_res);
            while (todo.Count > 0)
            {
                var n = todo.Dequeue();
                foreach (var t in n.Targets().Where(t => t.project == n.project && !_res.Contains(t) && extra.Add(t)))
                {
                    todo.Enqueue(t);
                }
            }
            return extra;
        }
    }

    public static class ConflictResolutionManager
    {
        public class Result
        {
            public Dictionary<ResourceBase, string> ReplacementMap = new();
        }

        // Names already taken in the host get a numbered free name; the answer comes back at once.
        public static Window HandleResourceNameConflictsUI(GMProject _host, IWindowInterface _wm, HashSet<ResourceBase> _res, Action<Result> _done)
        {
            var r = new Result();
            foreach (var x in _res.Where(x => _host.FindResourceByName(x.name) != null))
            {
                r.ReplacementMap[x] = _host.GetDistinctRenamedResourceName(x.name);
                IdeHost.Host.Log($"name conflict: {x.name} -> {r.ReplacementMap[x]}");
            }
            _done(r);
            return null;
        }
    }
}

namespace SolbeTec.Resources.Prefabs
{
    public class PrefabLocatorException : Exception
    {
        public string PrefabId;
        public PrefabLocatorException(string _id) : base("Prefab collection not found: " + _id) => PrefabId = _id;
    }

    public class GhostLinkFile
    {
        public string link, path;
        public static GhostLinkFile Of(string _link, string _path) => new() { link = _link, path = _path };
        public JsonTree GetJsonTree() => new(JObject.FromObject(this));
    }
}

namespace SolbeTec.Graph
{
    public class DependencyArcs
    {
        public List<(SolbeTec.Resources.ResourceBase from, SolbeTec.Resources.ResourceBase to)> Arcs = new();
        public HashSet<SolbeTec.Resources.ResourceBase> ToHashSetOfAllNodes() => Arcs.SelectMany(a => new[] { a.from, a.to }).ToHashSet();
        public bool ArcExistsFromTo(SolbeTec.Resources.ResourceBase _from, SolbeTec.Resources.ResourceBase _to) => Arcs.Contains((_from, _to));
    }
}
