// Stand-in for the IDE host: the serialiser (prefab collection loading, link resolution), link rewriting and the JSON tree.
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GMSCJsonTree;
using SolbeTec.Resources.Prefabs;
using SolbeTec.Resources.FastSerialisation;
using SolbeTec.Resources.YYPSerialiser.Dynamic;

namespace SolbeTec.Resources.YYPSerialiser
{
    public class SerialiserSettings
    {
        public SerialiserSettings(bool _resolveLinks, bool _resolveDependencies, object _context) { }
    }

    public class SerialisationLoadSuccess<T>
    {
        public T LoadedObject;
    }

    public class SerialisationLoadFailure
    {
        public Exception Exception;
    }

    public static class ExceptionTypes
    {
        public class YYPSerialiserLoadingAggregateException : Exception
        {
            public List<Exception> Exceptions;
            public YYPSerialiserLoadingAggregateException(List<Exception> _e) : base(string.Join("; ", _e.Select(e => e.Message))) => Exceptions = _e;
        }
    }

    public class LookupFailDecisionMessage
    {
        public string ReferrerPath;
        public ResourceSymbolicLink ResourceSymbolicLink;
        public LookupFailDecisionMessage(string _referrer, ResourceSymbolicLink _link) => (ReferrerPath, ResourceSymbolicLink) = (_referrer, _link);
    }

    public static class Service
    {
        // Every prefab collection loaded so far (cleared when the project closes).
        public static readonly List<GMProject> Loaded = new();

        public static PrefabMetadata LoadPrefabMetadataFile(string _path, bool _strict, SerialiserSettings _settings, object _userData) =>
            File.Exists(_path) ? JsonConvert.DeserializeObject<PrefabMetadata>(File.ReadAllText(_path)) : null;

        public static GMProject FindCollection(string _link)
        {
            lock (Loaded) return Loaded.FirstOrDefault(p => p.PackageIdAndVersionLink == _link);
        }

        // Drops the collections loaded from a deleted folder, from the cache and the game, so the next load reads them anew.
        public static void Forget(string _folder)
        {
            string dir = FileIO.ResourceReferencePath(Path.GetFullPath(_folder)) + "/";
            bool Under(GMProject _p) => (FileIO.ResourceReferencePath(Path.GetFullPath(_p.pathToProjectFolder)) + "/").StartsWith(dir);
            lock (Loaded) Loaded.RemoveAll(Under);
            var game = ProjectInfo.UserProject;
            if (game != null)
            {
                lock (game.Prefabs) game.Prefabs.RemoveAll(Under);
            }
        }

        public static List<GMProject> AllProjects()
        {
            lock (Loaded) return Loaded.Prepend(ProjectInfo.UserProject).Where(p => p != null).Distinct().ToList();
        }

        public static ResourceBase Resolve(ResourceSymbolicLink _l, GMProject _from)
        {
            if (_l == null) return null;
            var p = string.IsNullOrEmpty(_l.link) || _l.link == _from?.PackageIdAndVersionLink ? _from : FindCollection(_l.link);
            return p?.FindByPath(_l.path);
        }

        // Metadata of every collection installed under the game's local prefabs folder and the environment one.
        public static List<PrefabMetadata> Installed(GMProject _p) =>
            new[] { _p?.LocalPrefabsPath, ProjectInfo.PrefabCentralPaths.EnvironmentPackagesFolderPath }.Where(Directory.Exists)
                .SelectMany(Directory.GetDirectories).Select(d => LoadPrefabMetadataFile(FileIO.PathCombine(d, "prefab.json"), true, null, null)).Where(m => m != null).ToList();

        public static GMProject LoadCollection(string _link, GMProject _current, PrefabCentralPaths _paths, List<Exception> _errors)
        {
            var have = FindCollection(_link);
            if (have != null) return have;
            string dir = CollectionFolder(_current?.LocalPrefabsPath, _paths, _link);
            if (dir == null)
            {
                _errors.Add(new PrefabLocatorException(_link));
                return null;
            }
            var p = GMProject.Load(FileIO.PathCombine(dir, _link + ".yyp"));
            p.IsCollection = true;
            lock (Loaded) Loaded.Add(p);
            foreach (var l in ExtensionsForGMProject.LinksOf(p).Where(l => l != _link).ToList())
            {
                LoadCollection(l, _current, _paths, _errors);
            }
            p.ResolveForced();
            return p;
        }

        // The folder of collection <id>-<version> under the first prefab root holding it (the local prefabs folder, then the environment one), or null.
        internal static string CollectionFolder(string _localPrefabs, PrefabCentralPaths _paths, string _link) =>
            new[] { _localPrefabs, _paths?.EnvironmentPackagesFolderPath }.Where(r => r != null)
                .Select(r => FileIO.PathCombine(r, _link)).FirstOrDefault(d => File.Exists(FileIO.PathCombine(d, _link + ".yyp")));

        // Finds <id>-<version> under the local prefabs folder, then the environment one, loads it and what it links to,
        // and calls back before returning.
        public static void AddPrefabProject(GMProject _current, string _link, PrefabCentralPaths _paths, SerialiserSettings _settings, bool _inBackground,
            Action<SerialisationLoadSuccess<GMProject>> _ok, Action<SerialisationLoadFailure> _fail)
        {
            var errors = new List<Exception>();
            GMProject p = null;
            try
            {
                p = LoadCollection(_link, _current, _paths, errors);
            }
            catch (Exception e)
            {
                errors.Add(e);
            }
            if (errors.Any())
            {
                lock (Loaded) Loaded.Remove(p);
                _fail(new SerialisationLoadFailure { Exception = new ExceptionTypes.YYPSerialiserLoadingAggregateException(errors) });
                return;
            }
            if (_current != null)
            {
                lock (_current.Prefabs) if (!_current.Prefabs.Contains(p)) _current.Prefabs.Add(p);
            }
            _ok(new SerialisationLoadSuccess<GMProject> { LoadedObject = p });
        }

        public static SerialiserFileIORedirect GetFileIOFunctions() => new() { Read = File.ReadAllBytes };

        public static (SerialiserFileId, ResourceBase)[] LoadAdditionalResources(GMProject _host, List<SerialiserFileIdAndContent> _images, PrefabCentralPaths _paths,
            SerialiserSettings _settings, SerialiserFileIORedirect _io) =>
            _images.Select(i => (i.FileId, GMProject.ReadResource(JObject.Parse(Encoding.UTF8.GetString(i.JsonFileContent)), i.FileId.RelPath, _host))).ToArray();
    }

    public class LinkInFile
    {
        public string Library, ResourceName, RelativePath;
        public JsonRecord link;
    }

    public class LinksInFile
    {
        public List<LinkInFile> PrefabLinksInFile;
    }

    public static class LinksParser
    {
        // Objects with a name and a path (other than a folder parent) are references.
        public static IEnumerable<JObject> RefObjects(JObject _root) => _root.Descendants().OfType<JObject>()
            .Where(o => o.Parent is not JProperty { Name: "parent" } && o["name"]?.Type == JTokenType.String && o["path"]?.Type == JTokenType.String);

        public static void SetRelativeLinksToAbsolute(JsonTree _t, string _link)
        {
            foreach (var o in RefObjects(_t.Root).Where(o => string.IsNullOrEmpty((string)o["link"])).ToList())
            {
                o["link"] = _link;
            }
        }

        public static LinksInFile LinksFromTree(JsonTree _t, bool _includeRelative) => new()
        {
            PrefabLinksInFile = RefObjects(_t.Root).Where(o => !string.IsNullOrEmpty((string)o["link"])).Select(o => new LinkInFile
            {
                Library = (string)o["link"], ResourceName = (string)o["name"], RelativePath = (string)o["path"], link = new JsonRecord(o)
            }).ToList()
        };
    }
}

namespace SolbeTec.Resources.YYPSerialiser.Dynamic
{
    public class SerialiserFileId
    {
        public string RelPath, PackageIdAndVersionLink;
        public static SerialiserFileId RelPathInUsersGame(string _path) => new() { RelPath = _path };
    }

    public class SerialiserFileIdAndContent
    {
        public SerialiserFileId FileId;
        public byte[] JsonFileContent;
        public SerialiserFileIdAndContent(SerialiserFileId _id, byte[] _content) => (FileId, JsonFileContent) = (_id, _content);
    }
}

namespace SolbeTec.Resources.FastSerialisation
{
    public class SerialiserFileIORedirect
    {
        public Func<string, byte[]> Read;
    }
}

namespace SolbeTec.Resources.YYPSerialiser.LinkSwizzle
{
    public static class ChangeLinkApplicator
    {
        internal static string IdOf(string _link) => _link.Contains('-') ? _link.Substring(0, _link.LastIndexOf('-')) : _link;

        // Rewrites every "link" in the project's .yyp and .yy files (not its prefabs folder); returns how many changed.
        public static int RewriteLinks(string _yypPath, string _fileName, Func<string, string> _map)
        {
            string dir = FileIO.FolderName(_yypPath), skip = FileIO.PathCombine(dir, "prefabs") + "/";
            int n = 0;
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Select(FileIO.ResourceReferencePath))
            {
                var name = FileIO.GetFileName(f);
                if (f.StartsWith(skip) || (_fileName != null ? name != _fileName : !name.EndsWith(".yy") && !name.EndsWith(".yyp"))) continue;
                var j = (JContainer)JToken.Parse(File.ReadAllText(f));
                int before = n;
                foreach (var o in j.DescendantsAndSelf().OfType<JObject>().Where(o => o["link"]?.Type == JTokenType.String))
                {
                    string to = _map((string)o["link"]);
                    if (to != null && to != (string)o["link"])
                    {
                        o["link"] = to;
                        n++;
                    }
                }
                if (n != before) File.WriteAllText(f, j.ToString(Formatting.Indented));
            }
            return n;
        }

        public static Func<string, string> Redirect(string _from, string _to) => l => l == _from ? _to : IdOf(l) == _from ? _to + l.Substring(_from.Length) : null;

        // Runs a rewrite; a failure is logged as "<_what> failed" and counts nothing.
        internal static (bool, int) Try(string _what, Func<int> _f)
        {
            try
            {
                return (true, _f());
            }
            catch (Exception e)
            {
                IdeHost.Host.Log(_what + " failed: " + e.Message);
                return (false, 0);
            }
        }

        // Points every link to any version of the package at <packageId>-<version> when that collection is installed.
        public static (bool, int) ApplyLinkChange(string _yypPath, PrefabCentralPaths _paths, string _packageId, string _target)
        {
            bool found = Service.CollectionFolder(FileIO.PathCombine(FileIO.FolderName(_yypPath), "prefabs"), _paths, _target) != null;
            return found ? Try("link change", () => RewriteLinks(_yypPath, null, l => IdOf(l) == _packageId ? _target : null)) : (false, 0);
        }

        public static (bool, int) ApplyLinkChangeByDirectScan(string _yypPath, string _from, string _to) => Try("link change", () => RewriteLinks(_yypPath, null, Redirect(_from, _to)));
    }

    public static class ChangeGhostLinkApplicator
    {
        public static (bool, int) ApplyGhostLinkChange(string _yypPath, string _from, string _to) =>
            ChangeLinkApplicator.Try("ghost link change", () => ChangeLinkApplicator.RewriteLinks(_yypPath, "yy.ghost.origin", ChangeLinkApplicator.Redirect(_from, _to)));
    }
}

namespace GMSCJsonTree
{
    public class JsonTree
    {
        public JObject Root;
        public JsonTree(JObject _root) => Root = _root;
        public JsonRecord Record => new(Root);
        public byte[] ToUtf8JsonFileImage() => Encoding.UTF8.GetBytes(Root.ToString(Formatting.Indented));
    }

    public class JsonRecord
    {
        public JObject O;
        public JsonRecord(JObject _o) => O = _o;
        public bool ContainsFieldName(string _name) => O.ContainsKey(_name);

        public JsonRecord Replace(string _name, object _value)
        {
            O[_name] = _value is GMSCJsonLibrary.GMString s ? new JValue(s.Value) : JValue.CreateNull();
            return this;
        }

        public JsonRecord Remove(string _name)
        {
            O.Remove(_name);
            return this;
        }
    }

    public static class GMSCJsonReader
    {
        public static JsonTree ParseToDynamicTree(byte[] _data, string _what)
        {
            try
            {
                return new JsonTree(JObject.Parse(Encoding.UTF8.GetString(_data)));
            }
            catch (JsonException e)
            {
                throw new Exception($"{_what}: {e.Message}", e);
            }
        }
    }
}

namespace GMSCJsonLibrary
{
    public class GMString
    {
        public string Value;
        public static GMString Of(string _s) => new() { Value = _s };
    }
}

namespace Core.TextData.TextSerialiser
{
    public static class JSONSerialiseInfo
    {
        public static readonly JsonSerializerSettings DefaultSettings = new();
    }
}
