/*
 * Copies prefab resources chosen in the asset browser into a host project as ghosts, and redirects
 * their prefab links to the new copies. CustomiseJob's constructor grows the chosen set to a fixed
 * point over the dependency arcs to decide which resources must become ghosts. It then gives each
 * new ghost a distinct host name, rewrites each source .yy tree to use the new names, and builds
 * an ordered list of file commands. CustomiseItemsAsGhostsIntoProject runs those commands, then
 * CompleteItemGhosting loads the rewritten images as resource models, files them under folders and
 * adds them to storage, and finally the project is saved. Several of the job's lists share the
 * order of sourcesOfNewGhosts, and later steps pair their entries by index.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Resources.ExecutableCommandFramework;
using SolbeTec.Resources.Prefabs;
using SolbeTec.Resources.FastSerialisation;
using SolbeTec.Resources.YYPSerialiser;
using SolbeTec.Resources.YYPSerialiser.Dynamic;
using GMSCJsonLibrary;
using GMSCJsonTree;
using static SolbeTec.Resources.FileIO;

namespace SolbeTec.Plugins.PrefabPlugin
{
    public static class PrefabCustomisationModule
    {
        // Mechanism for preparing a copy of all out-referenced PREFAB VIEW resources, and plugging them into host, in a
        // Customise-as-Ghosts operation.
        //
        // resourceToPathDictionary is the targeted-item to targeted-treatment-path map offered by the Asset Browser.
        //
        // May throw exceptions if an attempted file-io operation failed.
        //
        public static void CustomiseItemsAsGhostsIntoProject(Dictionary<ResourceBase, string> resourceToPathDictionary, GMProject hostProject)
        {
            // The loader reads the source resource's .yy bytes from its full path. The job's
            // constructor calls it once per new ghost, so read or parse failures throw here,
            // before any file command runs.
            var job = new CustomiseJob(resourceToPathDictionary, hostProject,
                                   oldRes => ReadDataFile(oldRes.FullPath()));

            //
            // Execute file-system tasks (all sequential) synchronously.  Any exceptions are passed up.
            //
            Runner.RunSequence(job.allFileSystemOperationCommands, Runner.StandardTraceAction);


            //
            // Create the resource models representing the new ghosts and plug them into host
            //
            var serialiserRedirections = Service.GetFileIOFunctions();
            // This step comes after the command run: the rewritten .yy files and origin files are
            // written first. A failing command throws before any ghost model is added to the host
            // project.
            CompleteItemGhosting(hostProject, job, ProjectInfo.PrefabCentralPaths, serialiserRedirections);


            //
            // Save persistent state
            // 
            hostProject.Save();
        }


        public static void CompleteItemGhosting(
                GMProject hostProject,
                CustomiseJob job,
                PrefabCentralPaths prefabCentralPaths,
                SerialiserFileIORedirect serialiserFileSystemAccessFunctions)
        {
            var noResolutionNecessary = new SerialiserSettings(false, false, null);

            // The images keep the order of sourcesOfNewGhosts, because the job built them by
            // selecting over that list. The loop at the end relies on this to pair each loaded
            // ghost with its source by index.
            var yyFileImages = job.updatedYYFileImagesWithLinkRedirections.Select(tuple => tuple.Item2)
                                      .ToList();


            
            string subfolderNameOf(ResourceBase res)
            {
                // Example: an empty directory gives "resource"; otherwise the result of
                // FileIO.FolderName on the directory becomes the last segment of the default asset
                // browser path.
                var dir = res.GetDirectory();
                string dirName;
                if (String.IsNullOrEmpty(dir))
                    // Sprites have blank directories BUT the .yy save path is "sprites" when not a ghost (remains "" when a ghost)
                    dirName = "resource";
                else
                    dirName = FileIO.FolderName(dir);

                return dirName;
            }

            // Returns an array of tuples whose Item2 is the new resource model, one entry expected
            // per image.
            var newGhostInstances = Service.LoadAdditionalResources(hostProject, yyFileImages,
                                                                    prefabCentralPaths, noResolutionNecessary,
                                                                    serialiserFileSystemAccessFunctions);

            string rootPrefabsFolderName = Language.GetString("PrefabLibrary_Folder_CustomisedPrefabItems");
            string dependenciesFolderName = Language.GetString("PrefabLibrary_Folder_CustomisedPrefabItemsDependencies");
            string assetBrowserPathFor(ResourceBase prefabRes)
            {
                var prefabDisplayName = prefabRes.project.mPrefabMetadata.DisplayName;
                // Example: for a source whose prefab project has display name Trees and an empty
                // directory, the path is "<root>/Trees/resource". Here <root> is the string looked
                // up above.
                var path = $"{rootPrefabsFolderName}/{prefabDisplayName}/{subfolderNameOf(prefabRes)}";

                return path;
            }


            IResourceContainer GetRegularFolder(ResourceBase prefabRes)
            {
                // A path the user chose in the asset browser takes precedence. Resources absent
                // from that map, such as ones added by the dependency closure in
                // GetMustTakeAndRemaining, fall back to the per-prefab default path.
                if (job.ResourceToPathDictionary.TryGetValue(prefabRes, out var path))
                {
                    var newFolder = hostProject.IdempotentCreateFoldersForPath(path);
                    return newFolder;
                }
                else
                {
                    var path2 = assetBrowserPathFor(prefabRes);
                    var newFolder = hostProject.IdempotentCreateFoldersForPath(path2);
                    return newFolder;
                }
            }

            IResourceContainer GetInternalFolder(ResourceBase prefabRes)
            {
                var prefabDirPath = assetBrowserPathFor(prefabRes);
                // Private dependencies nest one level below the default prefab folder, as in
                // "<root>/Trees/resource/<deps>", and never use a user-chosen path.
                var path = $"{prefabDirPath}/{dependenciesFolderName}";
                var newFolder = hostProject.IdempotentCreateFoldersForPath(path);
                return newFolder;
            }

            IResourceContainer parentForResource(ResourceBase prefabRes)
            {
                var hide = prefabRes.IsPrivateToPrefab();

                if (!hide)
                    return GetRegularFolder(prefabRes);
                
                return GetInternalFolder(prefabRes);
            }

            //
            // A catch-all trap for this scenario should be moot - once all syslinks confirmed ghosted into game
            // But we must at least preclude the scenario where not enough ghost imports were made

            var nSourcesOfNewGhosts = job.sourcesOfNewGhosts.Count();
            // Only counts are compared. Correct pairing further rests on LoadAdditionalResources
            // returning ghosts in the same order as the images it was given.
            if (nSourcesOfNewGhosts != newGhostInstances.Length)
                throw new Exception("Mismatch lengths of containers?");


            for (int i = 0; i < nSourcesOfNewGhosts; i++)
            {
                // Item2 is the loaded ghost; job.sourcesOfNewGhosts[i] is the prefab resource it
                // was made from, and it decides which folder the ghost goes in.
                var prefabRes = newGhostInstances[i].Item2;
                // PostDeserialise runs before the ghost is placed in a folder or storage. Storage
                // is then asked to generate an ID and trigger the resource-added notification.
                prefabRes.PostDeserialise(hostProject);
                parentForResource(job.sourcesOfNewGhosts[i])
                    .AddResource(prefabRes);

                hostProject.AddResourceToStorage(prefabRes, generateID: true, triggerResourceAdded: true);
            }
        }




        /// <summary>
        /// Concatenates the inner sequences in their given order, which the file command list
        /// depends on.
        /// </summary>
        static IEnumerable<T> Flatten<T>(IEnumerable<IEnumerable<T>> enumerables)
        => enumerables.SelectMany(x => x);




        static SerialiserFileIdAndContent GetGhostYYFileImage(
                GMProject hostProject, ResourceBase oldRes,
                List<LinkChange> linkChangesList,
                Func<ResourceBase, byte[]> loadResourceYYFileImage)
        {
            // Parses the original .yy bytes into an editable tree; the label names the resource
            // and its prefab project.
            var tree = GMSCJsonReader.ParseToDynamicTree(loadResourceYYFileImage(oldRes),
                                                         $"File image of {oldRes.name} in {oldRes.project.name}");

            // First throws if oldRes has no LinkChange. Every entry of sourcesOfNewGhosts has one,
            // because GetRedirectedLinksNeededFrom adds a change for each AdviseGhost item with no
            // existing ghosts.
            var redirectedLink = linkChangesList.First(rr => oldRes == rr.SourceInstance).NewLink;
            

            //
            // Customise the newly created instance to be of prefab project ghost type
            //
            var rec = tree.Record;
            // Nulling parent detaches the copy from its source parent, and %Name becomes the
            // renamed host name so the file matches its new link.
            if (rec.ContainsFieldName("parent"))
                rec.Replace("parent", null);

            if (rec.ContainsFieldName("%Name"))
                rec.Replace("%Name", GMString.Of(redirectedLink.name));

            //
            // First - convert all relative links to absolute form - must happen in the original source tree, in order
            // to break up the sorted and toposorted sequence and allow replacement
            //
            var pkgPrefabIdAndVersion = oldRes.project.mPrefabMetadata.PackageIdAndVersion;
            // Relative links become absolute using the prefab's package id and version. This lets
            // the loop below match them against LinkChange.OldLink, which the LinkChange
            // constructor requires to be fully qualified.
            LinksParser.SetRelativeLinksToAbsolute(tree, pkgPrefabIdAndVersion);


            //
            // Next - perform link redirection from child project to host project
            //
            var absLinksInFile = LinksParser.LinksFromTree(tree, false);
            // Example: a link with library L, name spr_a and path P matches a change whose OldLink
            // has link L, name spr_a and path P. It gets that change's new name and host path, and
            // its link field is removed, making it host-relative. Links with no match, such as
            // links to resources kept as links, stay absolute.
            foreach (var absLink in absLinksInFile.PrefabLinksInFile)
            {
                // In this mapping, more-depended-on items should come before less-depended-on items (if original source is
                // a project image)
                IEnumerable<LinkChange> links = linkChangesList.Where(linkChange => linkChange.OldLink.link == absLink.Library &&
                                                                                     linkChange.OldLink.name == absLink.ResourceName &&
                                                                                     linkChange.OldLink.path == absLink.RelativePath);
                if (!links.Any())
                    continue;

                // Single throws if more than one change matches the same old link.
                var newSymLinkInHost = links.Single().NewLink;
                //
                // Do the swap
                //
                absLink.link
                    .Remove("link")
                    .Replace("name", GMString.Of(newSymLinkInHost.name))
                    .Replace("path", GMString.Of(newSymLinkInHost.path));
            }


            var jsonFileImage = tree.ToUtf8JsonFileImage();

            // The file id uses the new link path, the same relative path that the constructor's
            // save command writes under the host project folder.
            var outputFileId = SerialiserFileId.RelPathInUsersGame(redirectedLink.path);
            
            return new SerialiserFileIdAndContent(outputFileId, jsonFileImage);
        }


        

       


        // Debug only function atm
        static void Trace(IEnumerable<string> list)
        {
            // Writes each report line to the System.Diagnostics.Trace listeners, one line per
            // string.
            foreach (var line in list)
                System.Diagnostics.Trace.WriteLine(line);
        }

        /// <summary>
        /// Lazily yields a header, then one indented line per treatment, such as "   |
        /// &lt;summary&gt;  ==&gt;  New ghost".
        /// </summary>
        static IEnumerable<string> DebugProcessingListReport(List<ResourceTreatment> processingList)
        {
            yield return "Process list for this Customise-as-ghost operation:";

            foreach (var item in processingList)
            {
                yield return $"   | {item.GetDescription()}";
            }
        }


        static List<LinkChange> GetRedirectedLinksNeededFrom(GMProject hostProject, List<ResourceTreatment> workItems)
        {
            var actions = new List<LinkChange>();
                
            // Only AdviseGhost items with no existing ghosts produce a change; AdviseLink items
            // with no ghosts are skipped, and both existing-ghost cases throw. CustomiseJob builds
            // every treatment with null ExistingGhostInstances, so those throwing cases don't
            // arise from it.
            foreach (var @case in workItems)
            {
                switch (@case.HandlingAdvise)
                {
                    case HandlingAdvice.AdviseGhost when null == @case.ExistingGhostInstances:
                        {
                            var oldLink = @case.PrefabInstance.PrefabResourceSymbolicLink();

                            // The new name is distinct within the host project, and the path is
                            // derived from that name, so the new link's name and path agree.
                            var renamedLink = hostProject.GetDistinctRenamedResourceName(oldLink.name);

                            // Setting link to null makes the new link project-relative, as
                            // LinkChange requires; the old link must carry a link value or the
                            // LinkChange constructor throws.
                            var newLink = new ResourceSymbolicLink
                                          {
                                              link = null,
                                              name = renamedLink,
                                              path = @case.PrefabInstance.GetUnixStyleRelPathToYY(renamedLink)
                                          };

                            actions.Add(new LinkChange(@case.PrefabInstance, oldLink, newLink));
                            break;
                        }
                    case HandlingAdvice.AdviseGhost:
                        {
                            //
                            // Even though the prefab came out of project, it turns out there was a ghost already inside
                            // host project, so we don't need to import a new one
                            //
                            throw new Exception("Resource customisation links to existing ghosts are not supported in this release of GameMaker");
                        }
                    case HandlingAdvice.AdviseLink when null == @case.ExistingGhostInstances:
                        {
                            // No action
                            break;
                        }
                    case HandlingAdvice.AdviseLink:
                        throw new Exception("Resource customisation links to existing ghosts are not supported in this release of GameMaker");
                    default:
                        // Any value other than the two HandlingAdvice members is rejected.
                        throw new ArgumentException();
                }
            }

            return actions;
        }



        public enum HandlingAdvice
        {
            /// <summary>
            ///     Advice that this resource SHOULD BE customised-as-ghost, and placed in host (if it's not already).
            ///     This could apply to an individual node, or mid-object within a tree.
            /// </summary>
            AdviseGhost,
            /// <summary>
            ///     Advice that this resource may remain as a prefab-link.  Treatment at customise stage is no action needed.
            /// </summary>
            AdviseLink,
        }



        public record struct ResourceTreatment(HandlingAdvice HandlingAdvise, ResourceBase PrefabInstance, ResourceBase[] ExistingGhostInstances)
        {
            public string GetDescription()
            {
                // Joins the browser summary with the chosen outcome; an unrecognised advice value
                // returns only the error text, without the summary.
                var desc = $"{PrefabInstance.DebugBrowserSummary}  ==>  ";

                if (HandlingAdvise == HandlingAdvice.AdviseGhost)
                {
                    desc += (null == ExistingGhostInstances) ? "New ghost" : "Somehow use existing ghost(s)";
                }
                else if (HandlingAdvise == HandlingAdvice.AdviseLink)
                {
                    desc += (null == ExistingGhostInstances) ? "Keep as prefab link" : "Could have been prefab link, ghost(s) exist already -- sort out";
                }
                else
                    return "Unrecognised enum case!";

                return desc;
            }
        }



        static (HashSet<ResourceBase> thoseThatMustBeGhosts, HashSet<ResourceBase> thoseThatCanRemainAsForeignLinks) GetMustTakeAndRemaining(IEnumerable<ResourceBase> roots)
        {
            // allNodes is every node found in the arcs; the roots start as ghosts and every other
            // node starts as a possible link.
            var arcs = roots.GetArcsListForDependencyGraph();

            var allNodes = arcs.ToHashSetOfAllNodes();                  // Forwards+backwards
            var initialTakeNotLinkResults = roots.ToHashSet();          // Forwards
            var outOriginIfCompletelyInHostResults = allNodes.Except(initialTakeNotLinkResults).ToHashSet();  // Backwards

            var thoseThatMustBeGhosts = initialTakeNotLinkResults;
            var thoseThatCanRemainAsForeignLinks = outOriginIfCompletelyInHostResults;

            // Fixed-point loop: each pass moves every remaining node that has an arc to a ghost
            // into the ghost set, until a pass moves none. Example: with roots {A} and arcs A→B,
            // C→A, D→C, pass one moves C, pass two moves D, and pass three moves nothing, giving
            // ghosts {A, C, D} and links {B}. The loop ends because the remaining set shrinks on
            // every non-empty pass.
            while (true)
            {
                var ToMove = new HashSet<ResourceBase>();

                foreach (var sLink in thoseThatCanRemainAsForeignLinks)
                {
                    foreach (var orgTakeOut in thoseThatMustBeGhosts)
                    {
                        if (arcs.ArcExistsFromTo(sLink, orgTakeOut))
                        {
                            ToMove.Add(sLink);
                        }
                    }
                }

                // An empty ToMove means the sets are stable.
                if (0 == ToMove.Count)
                    break;

                // Moved nodes leave the remaining set, so later passes never test them again.
                thoseThatMustBeGhosts = thoseThatMustBeGhosts.Union(ToMove).ToHashSet();
                thoseThatCanRemainAsForeignLinks = thoseThatCanRemainAsForeignLinks.Except(ToMove).ToHashSet();
            }

            // The two sets are disjoint and together cover the roots plus every node of the graph.
            return (thoseThatMustBeGhosts, thoseThatCanRemainAsForeignLinks);
        }



        /// <summary>
        /// Immutable record of one redirection. The constructor requires a source in a prefab
        /// project, a name and a path on both links, a fully qualified OldLink (link set) and a
        /// project-relative NewLink (link empty), and throws ArgumentException otherwise.
        /// </summary>
        public class LinkChange
        {
            public readonly ResourceBase SourceInstance;
            public readonly ResourceSymbolicLink OldLink;
            public readonly ResourceSymbolicLink NewLink;

            public LinkChange(ResourceBase sourceInstance, ResourceSymbolicLink oldLink, ResourceSymbolicLink newLink)
            {
                if (null == sourceInstance.project.mPrefabMetadata)
                    throw new ArgumentException("LinkChange record: Source resource must be in a prefab collection");

                if (String.IsNullOrEmpty(oldLink.name) || String.IsNullOrEmpty(newLink.name))
                    throw new ArgumentException("LinkChange record missing resource name(s)");

                if (String.IsNullOrEmpty(oldLink.path) || String.IsNullOrEmpty(newLink.path))
                    throw new ArgumentException("LinkChange record missing resource path(s)");

                if (String.IsNullOrEmpty(oldLink.link))
                    throw new ArgumentException("LinkChange record must have fully-qualified oldLink, not project-relative");

                if (!String.IsNullOrEmpty(newLink.link))
                    throw new ArgumentException("LinkChange record must have project-relative newLink (ie: relative to target game)");

                SourceInstance = sourceInstance;
                OldLink = oldLink;
                NewLink = newLink;
            }
        }



        //
        // The user chooses resources to ghost-customise from an asset browser GUI.  These are TREATED as G HOSTS.
        // All in-outbound ties, being non-ghost out-references (so far git prefabs), are REDIRECTED into host.
        //
        public class CustomiseJob
        {
            /// <summary>
            /// Keys are the chosen resources and become the roots of the ghost set; values are the
            /// asset browser paths used for their folders.
            /// </summary>
            public Dictionary<ResourceBase, string> ResourceToPathDictionary;
            /// <summary>
            /// Both treatment lists are built with null ExistingGhostInstances.
            /// </summary>
            public List<ResourceTreatment> thoseThatMustBeGhosts;
            public List<ResourceTreatment> thoseThatCanRemainAsForeignLinks;
            public List<ResourceTreatment> processingDecisionList;
            /// <summary>
            /// Holds one LinkChange per new ghost, looked up by source instance in
            /// GetGhostYYFileImage and newLinkFor.
            /// </summary>
            public List<LinkChange> nodeIdentitiesTable;
            public List<ResourceBase> sourcesOfNewGhosts;   // Just the .Left part of the above, filtered.
            /// <summary>
            /// Pairs each source with its rewritten image, in sourcesOfNewGhosts order.
            /// </summary>
            public List<(ResourceBase, SerialiserFileIdAndContent)> updatedYYFileImagesWithLinkRedirections;
            public List<IExecutableCommand> createTargetResourceFolderCommands;
            public List<IExecutableCommand> saveGhostLinkFileCommands;
            public List<IExecutableCommand> saveAdjustedYYFileCommands;       // For tasks other than saving data cache
            public List<IExecutableCommand> allFileSystemOperationCommands;


            public CustomiseJob(Dictionary<ResourceBase, string> resourceToPathDictionary, GMProject hostProject, Func<ResourceBase, byte[]> oldResourceLoader)
            {
                this.ResourceToPathDictionary = resourceToPathDictionary;

                //
                // We have two sets of nodes: those that MUST take root; and those that CAN take root.
                //
                // Those that can take root but don't have to, may instead choose to remain being links.
                //
                #region "Figure out advice that each node can take given a job"

                var (thoseThatMustBeGhosts, thoseThatCanRemainAsForeignLinks) = GetMustTakeAndRemaining(ResourceToPathDictionary.Keys.ToList());

                //
                // Produce lists of 'in-out' love-arc and 'out-in' out-of-the-way arc lists.
                this.thoseThatMustBeGhosts = thoseThatMustBeGhosts.Select(r => new ResourceTreatment(HandlingAdvice.AdviseGhost, r, null)).ToList();

                this.thoseThatCanRemainAsForeignLinks = thoseThatCanRemainAsForeignLinks.Select(r => new ResourceTreatment(HandlingAdvice.AdviseLink, r, null)).ToList();

                // Ghost treatments come first, then link treatments; the order within each group
                // follows hash set enumeration.
                this.processingDecisionList = this.thoseThatMustBeGhosts.Concat(this.thoseThatCanRemainAsForeignLinks).ToList();
                #endregion


                //
                // From past decisions about ghost-customisation, work out the map of :
                //      in a customisation job for a prefab --
                //      import this outbound foreign link ref, treat it as this target
                //
                this.nodeIdentitiesTable = GetRedirectedLinksNeededFrom(hostProject, this.processingDecisionList);
                


                // These are the NEWLY CREATED prefab ghost instances, which are created directly inside host
                // These ghosts will be host-relative
                this.sourcesOfNewGhosts = processingDecisionList.Where(item => (item.HandlingAdvise == HandlingAdvice.AdviseGhost) &&
                                                                              (null == item.ExistingGhostInstances)).Select(x => x.PrefabInstance).ToList();

                // Every new ghost's source file is read and rewritten now, during construction,
                // through oldResourceLoader.
                updatedYYFileImagesWithLinkRedirections = sourcesOfNewGhosts.Select(oldRes =>
                                                                                        (oldRes, GetGhostYYFileImage(hostProject, oldRes, this.nodeIdentitiesTable, oldResourceLoader))
                                                                                    ).ToList();

                saveAdjustedYYFileCommands = updatedYYFileImagesWithLinkRedirections.Select(tuple =>
                                                                                        {
                                                                                            // The target is the host folder joined with the
                                                                                            // source's relative yy path for the new name, which
                                                                                            // matches the new link path. The content was
                                                                                            // computed in the previous step; the lambda only
                                                                                            // hands it over when the command runs.
                                                                                            var pathToFile = FileIO.PathCombine(hostProject.pathToProjectFolder, tuple.Item1.GetUnixStyleRelPathToYY(newLinkFor(tuple.Item1).name));
                                                                                            return FileIOCommand.WriteDataFile(pathToFile, () => tuple.Item2.JsonFileContent);
                                                                                        })
                                                                                    .ToList();


                // Creates one folder per ghost, at the folder of its new link path, so the yy and
                // origin writes that follow have a place to land.
                createTargetResourceFolderCommands = sourcesOfNewGhosts.Select(oldRes => FileIOCommand.CreateFolder(PathCombine(hostProject.pathToProjectFolder, FileIO.FolderName(newLinkFor(oldRes).path))))
                                                                        .ToList();


                // Declared after its first use, which a local function allows; Single throws
                // unless exactly one change has this source.
                ResourceSymbolicLink newLinkFor(ResourceBase prefabInstance) => this.nodeIdentitiesTable.Single(x => prefabInstance == x.SourceInstance).NewLink;


                // Writes a yy.ghost.origin file into the folder of each ghost's new link path. The
                // file records the prefab's package id and version and its directory with Unix
                // separators, and its image is built only when the command runs.
                saveGhostLinkFileCommands = sourcesOfNewGhosts.Select(prefabResource =>
                                                  {
                                                      var pathToGhostFile = PathCombine(hostProject.pathToProjectFolder,
                                                                                        FileIO.FolderName(newLinkFor(prefabResource).path),
                                                                                        "yy.ghost.origin");

                                                      byte[] fileImage()
                                                      {
                                                          var dirUri = prefabResource.project.mPrefabMetadata.PackageIdAndVersion;
                                                          var remainingPath = ResourceBase.ToUnixSeparators(prefabResource.GetDirectory());

                                                          var ghostFile = GhostLinkFile.Of(dirUri, remainingPath);

                                                          return ghostFile.GetJsonTree().ToUtf8JsonFileImage();
                                                      }

                                                      return FileIOCommand.WriteDataFile(pathToGhostFile, fileImage);
                                                  }).ToList();

                // Order matters: watching of the host stops first, folders exist before files are
                // written into them, and watching resumes last.
                allFileSystemOperationCommands = Flatten(new IEnumerable<IExecutableCommand>[]
                                                         {
                                                             new IExecutableCommand[] { FileWatcherCommands.DisableWatchingOf(hostProject, hostProject) },
                                                             createTargetResourceFolderCommands,
                                                             saveAdjustedYYFileCommands,
                                                             saveGhostLinkFileCommands,
                                                             new IExecutableCommand[] { FileWatcherCommands.EnableWatchingOf(hostProject, hostProject) },
                                                         })
                                             .ToList();
            }
        }
    }
}
