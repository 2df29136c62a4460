// Stand-in for the IDE host: opening and closing the project with the prefab collections its links name.
using SolbeTec.Resources;
using SolbeTec.Resources.YYPSerialiser;

namespace IdeHost
{
    public static class Projects
    {
        // Loads the project and the collections it links to; links that resolve to nothing go to _broken.
        public static GMProject Open(string _yypPath, List<LookupFailDecisionMessage> _broken)
        {
            Close();
            var p = GMProject.Load(Path.GetFullPath(_yypPath));
            ProjectInfo.Current = ProjectInfo.UserProject = p;
            var errors = new List<Exception>();
            foreach (var link in ExtensionsForGMProject.LinksOf(p).Where(l => l != p.PackageIdAndVersionLink).ToList())
            {
                Service.LoadCollection(link, p, ProjectInfo.PrefabCentralPaths, errors);
            }
            lock (Service.Loaded) p.Prefabs.AddRange(Service.Loaded);
            errors.ForEach(e => Host.Log("prefab load failed: " + e.Message));
            p.ResolveForced();
            foreach (var l in p.ForcedLinks.Where(l => l.name == null ? Service.FindCollection(l.link) == null : Service.Resolve(l, p) == null))
            {
                _broken?.Add(new LookupFailDecisionMessage(p.pathToYYP, l));
            }
            foreach (var r in Service.AllProjects().SelectMany(x => x.Resources))
            {
                foreach (var (_, l) in r.Refs().Where(x => Service.Resolve(x.link, r.project) == null))
                {
                    _broken?.Add(new LookupFailDecisionMessage(r.FullPath(), l));
                }
            }
            RemoteResourceTracker.Changed();
            return p;
        }

        // "load" after the missing-links step: the broken references are cleared in memory (saved with the project).
        public static void ClearLinks(List<LookupFailDecisionMessage> _broken)
        {
            foreach (var r in Service.AllProjects().SelectMany(x => x.Resources))
            {
                string referrer = r.FullPath();
                foreach (var (o, l) in r.Refs().ToList().Where(x => _broken.Any(b => b.ReferrerPath == referrer && b.ResourceSymbolicLink.path == x.link.path && b.ResourceSymbolicLink.link == x.link.link)))
                {
                    o.Replace(Newtonsoft.Json.Linq.JValue.CreateNull());
                    r.dirty = true;
                    r.project.SetDirty();
                }
            }
        }

        public static void Close()
        {
            lock (Service.Loaded) Service.Loaded.Clear();
            ProjectInfo.Current = ProjectInfo.UserProject = null;
        }
    }
}
