using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.PrefabPlugin
{
    /// <summary>
    /// Module to handle duplication of items into the project. 
    /// </summary>
    public static class PrefabDuplicationModule
    {
        /// <summary>
        /// Duplicates the selected resources into the project together with their extra
        /// dependencies. The dictionary maps each selected resource to its asset browser path.
        /// </summary>
        public static void DuplicateItemsIntoProject(Dictionary<ResourceBase, string> resourceToPathDictionary, IWindowInterface windowMan)
        {
            // The selected resources to be duplicated
            HashSet<ResourceBase> selectedResources = resourceToPathDictionary.Keys.ToHashSet();

            // An empty selection does nothing and opens no dialog.
            if (selectedResources.Any())
            {
                // Find resources that need to be handled for conflict due to dependencies, e.g. a sprite that is part of a sprite font.
                HashSet<ResourceBase> additionalDependencies = ImportDependencyManager.GetAdditionalDependenciesOnly(selectedResources);
                // Get the asset browser resource path of the first selected resource, the first is the folder
                string FirstFolderOf(string s) { int i = s.IndexOf('/'); return (i == -1 ? s : s.Substring(0, i)); }
                // "Sprites/Enemies/Bat" gives "Sprites", and a path without a slash is used whole.
                string dependencyResourceAssetBrowserPath = FirstFolderOf(resourceToPathDictionary.First().Value);

                // A set union, so a dependency that is also selected appears once and keeps its
                // own path.
                var allDuplicationResources = selectedResources.Union(additionalDependencies).ToHashSet();

                // Declared first so the callback can close its own window. If the callback runs
                // before the call returns, win is still null and nothing is closed.
                Window win = null;
                win = ConflictResolutionManager.HandleResourceNameConflictsUI(ProjectInfo.Current, windowMan, allDuplicationResources, (conflictResolutionResult) =>
                {
                    var replaceMap = conflictResolutionResult.ReplacementMap;

                    List<GMProject.DuplicationItem> duplicationItems = allDuplicationResources.Select(res => new GMProject.DuplicationItem(res, GetAssetBrowserPathFor(res))).ToList();

                    var list = ProjectInfo.UserProject.DuplicateInto(duplicationItems, null, replaceMap);

                    // The last duplicated resource becomes the selection. A null or empty result
                    // leaves the selection alone.
                    ResourceBase lastResource = list?.LastOrDefault();
                    if (lastResource != null)
                        Command.execute("set_selected_resources", lastResource);

                    win?.Close(eWindowCloseReason.Normal);

                    // Local functions

                    string GetAssetBrowserPathFor(ResourceBase res)
                    {
                        // Dependencies go into the top folder of the first selected resource.
                        if (selectedResources.Contains(res))
                        {
                            return resourceToPathDictionary[res];
                        }
                        else
                        {
                            // If it is not the selected resource then it is a dependency resource and therefore we do not know its asset browser path yet
                            return dependencyResourceAssetBrowserPath;
                        }
                    }
                });
            }
        }
    }
}
