// Stand-in for the IDE host: a project (.yyp) with its folders, resources, included files and forced prefab references.
using System.Collections.Immutable;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolbeTec.Resources.YYPSerialiser;

namespace SolbeTec.Resources
{
    public class GMProject : ResourceBase
    {
        public string pathToYYP;
        public string pathToProjectFolder => FileIO.FolderName(pathToYYP);
        public string LocalPrefabsPath => FileIO.PathCombine(pathToProjectFolder, "prefabs");
        public PrefabMetadata mPrefabMetadata;
        public bool isDirty, IsCollection;
        public List<ResourceBase> Resources = new();
        public List<GMFolder> Folders = new();
        public List<GMIncludedFile> IncludedFiles = new();
        public List<ResourceSymbolicLink> ForcedLinks = new();
        public List<ResourceBase> ForcedPrefabProjectReferences = new();
        public readonly List<GMProject> Prefabs = new();

        public override bool isPrefabSelectable => false;
        public PackageIdAndVersion PackageIdAndVersion => new() { Id = mPrefabMetadata?.PackageId, Version = mPrefabMetadata?.Version };
        public string PackageIdAndVersionLink => PackageIdAndVersion.Serialisation;
        public bool IsPrefabProject() => mPrefabMetadata != null;
        public bool IsGameProject() => !IsCollection;
        public ImmutableArray<GMProject> PrefabProjects() { lock (Prefabs) return Prefabs.ToImmutableArray(); }
        public void SetDirty() => isDirty = true;

        public static GMProject Load(string _yyp)
        {
            var j = JObject.Parse(File.ReadAllText(_yyp));
            var p = new GMProject { pathToYYP = FileIO.ResourceReferencePath(_yyp), resourceType = "GMProject", Json = j };
            p.name = (string)j["name"] ?? Path.GetFileNameWithoutExtension(_yyp);
            p.project = p;
            string dir = p.pathToProjectFolder;
            if (File.Exists(FileIO.PathCombine(dir, "prefab.json")))
            {
                p.mPrefabMetadata = Service.LoadPrefabMetadataFile(FileIO.PathCombine(dir, "prefab.json"), true, null, null);
                p.mPrefabMetadata.PathToYYP = p.pathToYYP;
                p.mPrefabMetadata.Project = p;
            }
            foreach (var f in j["Folders"] ?? new JArray())
            {
                p.Folders.Add(new GMFolder { name = (string)f["name"], path = (string)f["folderPath"], resourceType = "GMFolder", project = p });
            }
            foreach (var f in p.Folders)
            {
                var up = FileIO.FolderName(f.path);
                f.parent = p.Folders.FirstOrDefault(x => x.path == up + ".yy") ?? (ResourceBase)p;
            }
            foreach (var r in j["resources"] ?? new JArray())
            {
                string rp = (string)r["id"]?["path"];
                string file = FileIO.PathCombine(dir, rp);
                if (rp == null || !File.Exists(file))
                {
                    IdeHost.Host.Log($"missing resource file {file}");
                    continue;
                }
                p.Resources.Add(ReadResource(JObject.Parse(File.ReadAllText(file)), rp, p));
            }
            foreach (var f in j["IncludedFiles"] ?? new JArray())
            {
                p.IncludedFiles.Add(new GMIncludedFile { name = (string)f["name"], filePath = (string)f["filePath"], resourceType = "GMIncludedFile", project = p, parent = p });
            }
            p.mPrefabMetadata?.FindExports(p);
            p.ForcedLinks = j["ForcedPrefabReferences"]?.ToObject<List<ResourceSymbolicLink>>() ?? new();
            return p;
        }

        public static ResourceBase ReadResource(JObject _j, string _path, GMProject _p)
        {
            string kind = (string)_j["resourceType"] ?? "";
            var t = typeof(ResourceBase).Assembly.GetType("SolbeTec.Resources." + kind);
            var r = t != null && t.IsSubclassOf(typeof(ResourceBase)) ? (ResourceBase)Activator.CreateInstance(t) : new ResourceBase();
            r.name = (string)_j["%Name"] ?? (string)_j["name"];
            r.path = _path;
            r.resourceType = kind;
            r.project = _p;
            r.Json = _j;
            r.tags = _j["tags"]?.ToObject<List<string>>() ?? new();
            string pp = (string)(_j["parent"] as JObject)?["path"];
            r.parent = _p.Folders.FirstOrDefault(f => f.path == pp) ?? (ResourceBase)_p;
            return r;
        }

        // Turns the forced links into resources once the collections are loaded.
        public void ResolveForced()
        {
            ForcedPrefabProjectReferences = ForcedLinks.Select(l => l.name == null ? Service.FindCollection(l.link) : Service.Resolve(l, this)).Where(r => r != null).ToList();
        }

        public void AddForcedPrefabReference(ResourceBase _r)
        {
            if (_r != null && !ForcedPrefabProjectReferences.Contains(_r))
            {
                ForcedPrefabProjectReferences.Add(_r);
                SetDirty();
                RemoteResourceTracker.Changed();
            }
        }

        public void RemoveForcedPrefabReference(ResourceBase _r)
        {
            if (ForcedPrefabProjectReferences.Remove(_r))
            {
                ForcedLinks.RemoveAll(l => l.link == _r.project.PackageIdAndVersionLink && l.path == (_r is GMProject ? null : _r.path));
                SetDirty();
                RemoteResourceTracker.Changed();
            }
        }

        public IEnumerable<ResourceBase> GetResources(ContainerSorting _s) => ChildrenOf(this);

        // The folders and resources directly under _parent (this project or one of its folders), folders first, then by name.
        internal IEnumerable<ResourceBase> ChildrenOf(ResourceBase _parent) =>
            Folders.Concat(Resources).Where(r => r.parent == _parent).OrderBy(r => r is GMFolder ? 0 : 1).ThenBy(r => r.name, StringComparer.OrdinalIgnoreCase);

        public List<ResourceBase> GetResourcesByType<T>() => Resources.Where(r => r is T).ToList();

        public ResourceBase FindResourceByName(string _name) => Resources.FirstOrDefault(r => r.name == _name);

        public ResourceBase FindByPath(string _path) => Resources.FirstOrDefault(r => r.path == _path);

        public string GetDistinctRenamedResourceName(string _name)
        {
            string n = _name;
            for (int i = 1; Resources.Any(r => r.name == n); i++)
            {
                n = _name + i;
            }
            return n;
        }

        public static bool ResourceIsSuitableForCustomisation(ResourceBase _r) => _r.project.IsCollection && _r is not GMProject && _r is not GMIncludedFile;
        public static bool ResourceIsSuitableForDuplication(ResourceBase _r) => ResourceIsSuitableForCustomisation(_r);

        public IResourceContainer IdempotentCreateFoldersForPath(string _path)
        {
            ResourceBase at = this;
            string fp = "folders";
            foreach (var part in _path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                fp += "/" + part;
                var f = Folders.FirstOrDefault(x => x.path == fp + ".yy");
                if (f == null)
                {
                    Folders.Add(f = new GMFolder { name = part, path = fp + ".yy", resourceType = "GMFolder", project = this, parent = at });
                    SetDirty();
                }
                at = f;
            }
            return at as IResourceContainer ?? throw new ArgumentException("empty folder path");
        }

        public void AddResourceToStorage(ResourceBase _r, bool generateID, bool triggerResourceAdded)
        {
            _r.project = this;
            if (!Resources.Contains(_r)) Resources.Add(_r);
            _r.dirty = true;
            SetDirty();
            if (triggerResourceAdded)
            {
                IdeHost.Host.Log($"resource added: {_r.name}");
                RemoteResourceTracker.Changed();
            }
        }

        // Writes the .yyp and every changed resource file.
        public void Save()
        {
            string dir = pathToProjectFolder;
            foreach (var r in Resources.Where(r => r.dirty))
            {
                r.Json["%Name"] = r.Json["name"] = r.name;
                r.Json["parent"] = r.parent is GMFolder f ? new JObject { ["name"] = f.name, ["path"] = f.path } : new JObject { ["name"] = name, ["path"] = FileIO.GetFileName(pathToYYP) };
                Directory.CreateDirectory(FileIO.FolderName(r.FullPath()));
                File.WriteAllText(r.FullPath(), r.Json.ToString(Formatting.Indented));
                r.dirty = false;
            }
            Json["name"] = name;
            WriteLists(Json, Resources, Folders, IncludedFiles);
            Json["ForcedPrefabReferences"] = new JArray(ForcedPrefabProjectReferences.Select(r => r is GMProject c
                ? new JObject { ["link"] = c.PackageIdAndVersionLink }
                : new JObject { ["name"] = r.name, ["path"] = r.path, ["link"] = r.project.PackageIdAndVersionLink }));
            File.WriteAllText(pathToYYP, Json.ToString(Formatting.Indented));
            if (mPrefabMetadata != null && !IsCollection)
            {
                File.WriteAllText(FileIO.PathCombine(dir, "prefab.json"), JsonConvert.SerializeObject(mPrefabMetadata, Formatting.Indented));
            }
            isDirty = false;
            IdeHost.Host.Log($"saved project {pathToYYP}");
        }

        // The .yyp's lists of resources, folders and included files.
        internal static void WriteLists(JObject _yyp, IEnumerable<ResourceBase> _res, IEnumerable<GMFolder> _folders, IEnumerable<GMIncludedFile> _files)
        {
            _yyp["resources"] = new JArray(_res.Select(r => new JObject { ["id"] = new JObject { ["name"] = r.name, ["path"] = r.path } }));
            _yyp["Folders"] = new JArray(_folders.Select(f => new JObject { ["name"] = f.name, ["folderPath"] = f.path }));
            _yyp["IncludedFiles"] = new JArray(_files.Select(f => new JObject { ["name"] = f.name, ["filePath"] = f.filePath }));
        }

        public void Delete()
        {
            if (Directory.Exists(pathToProjectFolder)) Directory.Delete(pathToProjectFolder, true);
        }

        // How often each resource is used: once for each game resource, once more per reference to it (collections included).
        public Dictionary<ResourceBase, int> ResourceUsageFrequencyTable(bool _includeRemote)
        {
            var t = new Dictionary<ResourceBase, int>();
            var todo = new Queue<ResourceBase>(Resources);
            var seen = new HashSet<ResourceBase>(Resources);
            foreach (var r in Resources)
            {
                t[r] = 1;
            }
            while (todo.Count > 0)
            {
                foreach (var x in todo.Dequeue().Targets())
                {
                    t[x] = t.GetValueOrDefault(x) + 1;
                    if (_includeRemote && seen.Add(x)) todo.Enqueue(x);
                }
            }
            return t;
        }

        // A new project holding just the given resources (and their folders), for export.
        public GMProject MakeExportProject(HashSet<ResourceBase> _res)
        {
            var p = new GMProject { name = name, pathToYYP = pathToYYP, resourceType = "GMProject", mPrefabMetadata = mPrefabMetadata };
            p.project = p;
            p.Resources.AddRange(_res.Where(r => r is not GMFolder && r is not GMIncludedFile));
            p.Folders.AddRange(_res.OfType<GMFolder>());
            p.IncludedFiles.AddRange(_res.OfType<GMIncludedFile>());
            return p;
        }

        public record DuplicationItem(ResourceBase Resource, string AssetBrowserPath);

        // Copies prefab resources into this project: files copied, links between copies made local, other links kept absolute.
        public List<ResourceBase> DuplicateInto(List<DuplicationItem> _items, object _unused, Dictionary<ResourceBase, string> _renames)
        {
            var newOf = _items.ToDictionary(i => i.Resource, i =>
            {
                var n = _renames != null && _renames.TryGetValue(i.Resource, out var rn) ? rn : GetDistinctRenamedResourceName(i.Resource.name);
                return (name: n, path: i.Resource.GetUnixStyleRelPathToYY(n));
            });
            var made = new List<ResourceBase>();
            foreach (var i in _items)
            {
                var src = i.Resource;
                var (n, p) = newOf[src];
                var j = (JObject)src.Json.DeepClone();
                var copy = ReadResource(j, p, this);
                foreach (var (o, l) in copy.Refs().ToList())
                {
                    var target = Service.Resolve(l, src.project);
                    if (target != null && newOf.TryGetValue(target, out var nt))
                    {
                        o.Remove("link");
                        o["name"] = nt.name;
                        o["path"] = nt.path;
                    }
                    else if (l.link == null && src.project != this)
                    {
                        o["link"] = src.project.PackageIdAndVersionLink;
                    }
                }
                copy.name = n;
                IdempotentCreateFoldersForPath(i.AssetBrowserPath).AddResource(copy);
                string to = FileIO.FolderName(copy.FullPath());
                FileIO.CopyFolder(FileIO.FolderName(src.FullPath()), to);
                File.Delete(FileIO.PathCombine(to, FileIO.GetFileName(src.path)));
                File.Delete(FileIO.PathCombine(to, "yy.ghost.origin"));
                AddResourceToStorage(copy, true, true);
                made.Add(copy);
            }
            Save();
            return made;
        }
    }
}
