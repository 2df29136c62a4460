// Stand-in for the IDE host: the project and resource model, loaded from the plain JSON files on disk.
using Newtonsoft.Json.Linq;
using SolbeTec.Resources.YYPSerialiser;
using SolbeTec.Resources.YYPSerialiser.Dynamic;

namespace SolbeTec.Resources
{
    public interface IAmPrefabbable
    {
        bool isPrefabSelectable { get; }
    }

    public interface IResourceContainer
    {
        void AddResource(ResourceBase _res);
    }

    public enum ContainerSorting
    {
        AtoZFoldersFirst
    }

    public class ResourceSymbolicLink
    {
        public string link, name, path;
    }

    public class PackageIdAndVersion
    {
        public string Id, Version;
        public string Serialisation => Id == null ? null : Id + "-" + Version;
    }

    public class ResourceBase : IAmPrefabbable
    {
        public string name, path, resourceType;
        public List<string> tags = new();
        public GMProject project;
        public ResourceBase parent;
        public JObject Json = new();
        public bool dirty;

        public virtual bool isPrefabSelectable => true;
        public string DebugBrowserSummary => $"{resourceType} {name} ({project?.name})";
        public static string ToUnixSeparators(string _p) => FileIO.ResourceReferencePath(_p);

        // Directory of the .yy relative to its project folder, e.g. "objects/obj_x".
        public string GetDirectory() => FileIO.FolderName(path) ?? "";
        public string FullPath() => FileIO.PathCombine(project.pathToProjectFolder, path);
        public string GetHostedFilePath() => FullPath();
        public string GetUnixStyleRelPathToYY(string _name) => $"{path.Split('/')[0]}/{_name}/{_name}.yy";
        public ResourceSymbolicLink PrefabResourceSymbolicLink() => new() { link = project.PackageIdAndVersionLink, name = name, path = path };
        public void PostDeserialise(GMProject _p) => project = _p;

        public bool IsPrivateToPrefab()
        {
            var e = project.mPrefabMetadata?.Exports.FirstOrDefault(x => x.AssetName == name && x.ResourceType == resourceType);
            return e == null || e.IsDependency;
        }

        // Every object in the file with name and path (other than the folder parent) is a reference.
        public IEnumerable<(JObject obj, ResourceSymbolicLink link)> Refs() =>
            LinksParser.RefObjects(Json).Select(o => (o, new ResourceSymbolicLink { link = (string)o["link"], name = (string)o["name"], path = (string)o["path"] }));

        public IEnumerable<ResourceBase> Targets() => Refs().Select(r => Service.Resolve(r.link, project)).Where(r => r != null);

        // Resources that refer to this one.
        public IEnumerable<ResourceBase> references => Service.AllProjects().SelectMany(p => p.Resources).Where(r => r.Targets().Contains(this));

        public void ChangeReferences(ResourceBase _old, ResourceBase _new)
        {
            foreach (var (o, l) in Refs().ToList())
            {
                if (Service.Resolve(l, project) == _old)
                {
                    o["name"] = _new.name;
                    o["path"] = _new.path;
                    if (_new.project == project) o.Remove("link");
                    else o["link"] = _new.project.PackageIdAndVersionLink;
                    dirty = true;
                }
            }
        }

        public void RemoveResourceFromProject()
        {
            project.Resources.Remove(this);
            project.SetDirty();
            RemoteResourceTracker.Changed();
        }

        public GhostInfo ResourceGhostInfo
        {
            get
            {
                var f = FileIO.PathCombine(FileIO.FolderName(FullPath()), "yy.ghost.origin");
                if (!File.Exists(f)) return null;
                var j = JObject.Parse(File.ReadAllText(f));
                return new GhostInfo { BackLinkSerialiserFileId = new SerialiserFileId { PackageIdAndVersionLink = (string)j["link"], RelPath = (string)j["path"] } };
            }
        }

        public bool IsGhost() => ResourceGhostInfo != null;
        public bool IsGhostedBy(GMProject _game) => ExtensionsForGMProject.GetFastIsGhostedByFunctionForGame(_game)(this);
    }

    public class GhostInfo
    {
        public SerialiserFileId BackLinkSerialiserFileId;
    }

    public class GMObject : ResourceBase
    {
        public GMSprite spriteId => Service.Resolve(Json["spriteId"] is JObject o ? o.ToObject<ResourceSymbolicLink>() : null, project) as GMSprite;
        public List<GMEvent> eventList => (Json["eventList"] as JArray ?? new JArray()).OfType<JObject>()
            .Select(e => new GMEvent { name = $"{e["eventType"]}_{e["eventNum"]}", resourceType = "GMEvent", project = project, parent = this, Json = e }).ToList();
    }

    public class GMEvent : ResourceBase
    {
        public override bool isPrefabSelectable => false;
    }

    public class GMSprite : ResourceBase
    {
        public List<string> GetCompositePaths() => (Json["frames"] as JArray ?? new JArray()).Select(f => (string)f["name"] + ".png").ToList();
    }

    public class GMScript : ResourceBase { }
    public class GMShader : ResourceBase { }
    public class GMNotes : ResourceBase { }
    public class GMExtension : ResourceBase { }

    public class GMFont : ResourceBase
    {
        public bool usesSDF => (bool?)Json["usesSDF"] ?? false;
        public override bool isPrefabSelectable => false;
    }

    public class GMSound : ResourceBase
    {
        public override bool isPrefabSelectable => false;
    }

    public class GMRLayer : ResourceBase
    {
        public string effectType => (string)Json["effectType"];
        public override bool isPrefabSelectable => false;
    }

    public class GMRoom : ResourceBase
    {
        public IEnumerable<GMRLayer> AllLayers() => Json.Descendants().OfType<JProperty>().Where(p => p.Name == "layers").SelectMany(p => p.Value.OfType<JObject>())
            .Select(l => new GMRLayer { name = (string)l["name"], resourceType = (string)l["resourceType"], project = project, parent = this, Json = l });
    }

    public class GMRoomUI : GMRoom
    {
        public IEnumerable<GMRLayer> GetUILayers() => AllLayers();
    }

    public class GMIncludedFile : ResourceBase
    {
        public string filePath;
        public override bool isPrefabSelectable => false;
    }

    public class GMFolder : ResourceBase, IResourceContainer
    {
        public override bool isPrefabSelectable => false;
        public string GetPath() => path;
        public void AddResource(ResourceBase _res)
        {
            _res.parent = this;
            _res.dirty = true;
        }

        public IEnumerable<ResourceBase> GetResources(ContainerSorting _s) => project.ChildrenOf(this);
    }

    public static class ProjectInfo
    {
        public static GMProject Current, UserProject;
        public static PrefabCentralPaths PrefabCentralPaths => new() { EnvironmentPackagesFolderPath = IdeHost.Host.Settings.EnvironmentPackages };
    }

    public static class ProjectManager
    {
        public static GMProject Current => ProjectInfo.Current;
    }

    public class PrefabCentralPaths
    {
        public string EnvironmentPackagesFolderPath;
    }

    public class IDEAssetData
    {
        public Type type;
        public string localisedName, singularName, fontIcon;
        static readonly Type[] Kinds = { typeof(GMObject), typeof(GMSprite), typeof(GMScript), typeof(GMShader), typeof(GMNotes), typeof(GMExtension), typeof(GMRoom), typeof(GMFont), typeof(GMSound), typeof(GMFolder) };
        public static IDEAssetData GetData<T>() => GetData(typeof(T).Name);
        public static IDEAssetData GetData(string _type) => new()
        {
            type = Kinds.FirstOrDefault(k => k.Name == _type) ?? typeof(ResourceBase),
            localisedName = "ResourceType_" + _type,
            singularName = "ResourceTypeSingular_" + _type,
            fontIcon = "icon_" + _type.Substring(2).ToLower()
        };
        public static List<IDEAssetData> All => Kinds.Select(k => GetData(k.Name)).ToList();
    }

    public static class ResourcesHelper
    {
        public static string GetResourceIcon(ResourceBase _res) => IDEAssetData.GetData(_res.GetType().Name).fontIcon;
        public static List<IDEAssetData> GetPrimaryResourceTypes(bool _includeDerived) => IDEAssetData.All.Where(d => d.type != typeof(GMFolder)).ToList();
    }

    public static class TagsManager
    {
        public static IEnumerable<string> AllTags => Service.AllProjects().SelectMany(p => p.Resources).SelectMany(r => r.tags).Distinct();
    }

    public static class RoomEffectsManager
    {
        public static readonly Dictionary<string, string> Effects = new();

        // Effect collections are <maker's id>.gm<effectType>-<version>, effectType _effect_<name> / _filter_<name>.
        public static void LoadFilterEffects(string _folder)
        {
            var id = FileIO.GetFileName(_folder ?? "").Split('-')[0];
            string type = id.Substring(id.LastIndexOf(".gm") + 3);
            if (id.Contains(".gm") && (type.StartsWith("_effect") || type.StartsWith("_filter")))
            {
                lock (Effects)
                {
                    if (Effects.GetValueOrDefault(type) != _folder) IdeHost.Host.Log("room effect loaded: " + type);
                    Effects[type] = _folder;
                }
            }
        }

        public static void VerifyFilterEffects()
        {
            lock (Effects)
            {
                foreach (var k in Effects.Where(e => !Directory.Exists(e.Value)).Select(e => e.Key).ToList())
                {
                    Effects.Remove(k);
                    IdeHost.Host.Log("room effect dropped: " + k);
                }
            }
        }

        public static string GetEffectDef(string _effectType)
        {
            lock (Effects) return Effects.GetValueOrDefault(_effectType);
        }
    }
}
