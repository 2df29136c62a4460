/*
 * Registers the prefab manager as an IDE module and exposes its prefab operations as named plugin
 * commands and functions. Most of these forward to PrefabImporter, PrefabExporter and the library,
 * customisation, duplication, missing-link and version modules. Initialise either deactivates the
 * module or subscribes three package-manager handlers and records itself in the static Instance,
 * and Dispose removes those handlers. Instance and PrefabExporter are static, so only the first
 * module that passes every guard owns the subscriptions and the exporter. GetIDEPrefabsUsed scans
 * rooms, fonts and resource usage to list the package ids a project depends on.
 */
using System.Collections.Generic;
using System.Linq;
using CorePlugins.Attributes;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.PackageManager;
using SolbeTec.Resources;
using YYPSerialiser = SolbeTec.Resources.YYPSerialiser;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.User.Notifications;
using MessageDialog = SolbeTec.GUI.Gadgets.MessageDialog;

namespace SolbeTec.Plugins.PrefabPlugin;

[Module("Prefab Manager", "Prefab Manager")]
public class PrefabManagerModule: IProvideIDE, System.IDisposable, IShortcutContext
{
    /// <summary>
    /// Set by every Initialise call before any guard runs, so even a module that then deactivates
    /// itself keeps it.
    /// </summary>
    ModulePackage m_ide;
    public ModulePackage Package => m_ide;
    /// <summary>
    /// Assigned only when Initialise passes every guard. A later module that finds it non-null
    /// deactivates itself, and Dispose unsubscribes only while it still equals this.
    /// </summary>
    private static PrefabManagerModule Instance;
    /// <summary>
    /// Shared exporter built with the live module's window manager. Both CreatePackage commands
    /// call it, so they depend on one successful Initialise having run.
    /// </summary>
    private static PrefabExporter PrefabExporter;

    /// <summary>
    /// Command name that OnPackageUninstall executes once a package uninstall has run.
    /// </summary>
    public const string RefreshDataCommand = "refresh_prefabs";

    public void Initialise(ModulePackage _ide)
    {
        //  THIS is load-bearing, because GMEdit reloads all js-side plugins on each project reboot.  It also means that sometimes,
        //  the initialise function is called twice.
        m_ide = _ide;
        // Each guard deactivates the module and returns before anything is subscribed, so there is
        // nothing to undo. The order is: missing Params, then an existing Instance, then the
        // prefab-library feature flag.
        if (_ide.Params == null)
        {
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            return;
        }
        
        if (Instance != null)
        {
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            return;
        }
        
        if (!IDE.IsFeatureEnabled("prefab-library", false))
        {
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            return;
        }
        
        // The bundled-prefab and filter/effect checks run before the handlers are subscribed and
        // before Instance is set.
        PrefabImporter.CheckBundledPrefabs();

        PrefabImporter.CheckFiltersAndEffects();
        
        PackageMan.OnPackageCompleteUpdate.DoEveryTime(PrefabImporter.OnPackageUpdated);
        PackageMan.OnUninstallPackageBegin.DoEveryTime(OnPackageUninstallBegin);
        PackageMan.OnUninstallPackage.DoEveryTime(OnPackageUninstall);
        // Instance is set only after the three subscriptions, and Dispose relies on it to decide
        // whether to remove them.
        Instance = this;
        PrefabExporter = new PrefabExporter(_ide.WindowManager);
    }

    private bool m_disposed;
    public void Dispose()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }

    ~PrefabManagerModule()
    {
        Dispose(false);
    }

    /// <summary>
    /// Unsubscribes the same three handlers that Initialise added, once, and only for the live
    /// instance that added them. It runs from both Dispose and the finaliser.
    /// </summary>
    private void Dispose(bool _alsoManaged)
    {
        if (m_disposed || Instance != this)
            return;
        m_disposed = true;
        PackageMan.OnPackageCompleteUpdate.Remove(PrefabImporter.OnPackageUpdated);
        PackageMan.OnUninstallPackageBegin.Remove(OnPackageUninstallBegin);
        PackageMan.OnUninstallPackage.Remove(OnPackageUninstall);
    }

    /// <summary>
    /// These command wrappers pass their arguments unchanged to the matching module and add no
    /// checks of their own.
    /// </summary>
    [PluginFunction("ghost_customise_prefab_resources", "", "Bring prefab resources into game as customisations", "command")]
    public void CustomiseCommand(Dictionary<ResourceBase, string> resourceToPathDictionary, GMProject hostProject)
    {
        PrefabCustomisationModule.CustomiseItemsAsGhostsIntoProject(resourceToPathDictionary, hostProject);
    }

    [PluginFunction("duplicate_prefab_resources", "", "Bring prefab resources into game as duplicates", "command")]
    public void DuplicateCommand(Dictionary<ResourceBase, string> resourceToPathDictionary, SolbeTec.GUI.IWindowInterface windowMan)
    {
        PrefabDuplicationModule.DuplicateItemsIntoProject(resourceToPathDictionary, windowMan);
    }

    [PluginFunction("show_missing_links_dialog", "", "Show missing links dialog", "command")]
    public void ShowMissingLinksDialogCommand(List<YYPSerialiser.LookupFailDecisionMessage> resourcesNulledOut, System.Action<string> onLoadOrClose)
    {
        MissingLinksManager.ShowMissingLinksDialog(resourcesNulledOut, onLoadOrClose);
    }

    [PluginFunction("show_change_collection_versions_dialog", "", "Show change collection versions dialog", "command")]
    public void ShowChangeCollectionVersionsDialog(GMProject gameProject, System.Func<string, bool> packageFilter)
    {
        ChangeVersionsManager.ShowChangeVersionsDialog(gameProject, packageFilter);
    }

    [PluginFunction("create_prefab_package", "", "create local package", "command")]
    public void CreatePackage()
    {
        // Does nothing unless the prefab-builder flag is on. The first argument is true when the
        // current project is not a prefab project, and the resource list is null, unlike the
        // overload below, which passes an explicit list.
        if (IDE.IsFeatureEnabled("prefab-builder", false))
        {
            PrefabExporter.CreatePackage(!ProjectInfo.Current.IsPrefabProject(), null);
        }
    }

    [PluginFunction("create_prefab_package_with_resources", "", "create local package with resources", "command")]
    public void CreatePackage(List<ResourceBase> _resources)
    {
        if (IDE.IsFeatureEnabled("prefab-builder", false))
        {
            PrefabExporter.CreatePackage(!ProjectInfo.Current.IsPrefabProject(), _resources);
        }
    }
    
    
    /// <summary>
    /// Runs at the start of an uninstall. When PrefabImporter.OnUninstallBegin returns false, it
    /// queues a warning naming the package onto the main thread and returns false to the event;
    /// otherwise it returns true.
    /// </summary>
    public static bool OnPackageUninstallBegin(PackageSource source, InstalledPackage package)
    {
        if (!PrefabImporter.OnUninstallBegin(source, package))
        {
            WindowManager.DoLaterOnMainThread(() =>
            {
                MessageDialog.ShowWarning("PackageMan_Title", "PrefabLibrary_PrefabInUse", new[] {package.DisplayName});
            });
            return false;
        }
        return true;
    }

    /// <summary>
    /// Marks each id as used. If every id succeeds, it calls back with (false, true) and returns
    /// true at once. Otherwise it passes the failed ids and the user project's YYP path to
    /// HandleMissingPrefabs and returns false, and the outcome arrives later through the callback.
    /// </summary>
    [PluginFunction("ensure_prefab_referenced", "", "ensure given prefab collections are referenced", "command")]
    public bool EnsurePrefabCollectionIsReferenced(List<string> _prefabCollectionPackageIds, System.Action<bool, bool> _onSuccessCallback)
    {
        List<string> missingPrefabIds = new List<string>();
        foreach (var prefabId in _prefabCollectionPackageIds)
        {
            if (!PrefabLibraryModule.MarkVersionedCollectionAsUsed(prefabId))
            {
                missingPrefabIds.Add(prefabId);
            }
        }

        if (missingPrefabIds.Count == 0)
        {
            _onSuccessCallback?.Invoke(false, true);
            return true;
        }
                    
        Command.execute("HandleMissingPrefabs", new object[]
        {
            missingPrefabIds, ProjectInfo.UserProject.pathToYYP, (System.Action<Dictionary<string, bool>>)(_prefabs =>
            {
                bool dependencyGotInstalled = true;
                List<string> remainingMissingPrefabIds = new List<string>();
                foreach (var missingPrefabId in missingPrefabIds)
                {
                    if (_prefabs.TryGetValue(missingPrefabId, out dependencyGotInstalled))
                    {
                        if (dependencyGotInstalled)
                        {
                            //  Create notification
                            Notification notification = NotificationManager.CreateLocalisedNotification(
                                "PrefabsNotificationCategory", "PrefabInstalled", new[] {missingPrefabId});
                            
                            // The notification is built on the current thread but added to the
                            // manager on the main thread.
                            WindowManager.DoLaterOnMainThread(() =>
                            {
                                NotificationManager.AddNotification(notification);
                            });
                            
                            PrefabLibraryModule.MarkVersionedCollectionAsUsed(missingPrefabId);
                        }
                        else
                        {
                            remainingMissingPrefabIds.Add(missingPrefabId);
                        }
                    }
                }

                // (true, true) means every id in the map-driven pass was installed. Any ids left
                // over produce a single warning that lists them all.
                if (remainingMissingPrefabIds.Count == 0)
                {
                    _onSuccessCallback?.Invoke(true, true);
                }
                else
                {
                    MessageDialog.ShowWarning("PackageMan_Title", "PrefabRequired", remainingMissingPrefabIds.ToArray());                            
                    _onSuccessCallback?.Invoke(false, false);
                }
            })
        });

        return false;
    }
    
    [PluginFunction("GetBundledIDEPrefabs", "", "", "function")]
    public static IReadOnlyList<string> GetBundledIDEPrefabs(string scope)
    {
        // The scope picks a subfolder of ./packages in which bundled prefabs are looked up, and
        // the true flag is passed straight to the importer.
        string scopePath = FileIO.PathCombine("./packages", scope);
        return PrefabImporter.GetBundledPrefabsToInstall(scopePath, true);
    }

    [PluginFunction("FindPrefabFilesInPackage", "", "", "function")]
    public static IReadOnlyList<string> FindPrefabFilesInPackage(InstalledPackage package)
    {
        return PrefabImporter.FindPrefabFilesInPackage(package);
    }
    
    [PluginFunction("ExtractPrefabFileToPrefabFolder", "", "", "function")]
    public static void ExtractPrefabFileToPrefabFolder(string prefab, string cache)
    {
        PrefabImporter.ExtractPrefabFileToPrefabFolder(prefab, cache);
    }

    public static void OnPackageUninstall(PackageSource source, PackageInfo package)
    {
        // Both arguments are ignored, so every completed uninstall triggers the same refresh
        // command.
        Command.execute(RefreshDataCommand);
    }

    [PluginFunction("GetIDEPrefabsUsed", "", "", "function")]
    public static List<string> GetIDEPrefabsUsed(bool _filtersOnly = true)
    {
        List<string> usedPrefabs = new List<string>();
        // Without a user project there is nothing to scan, so the empty list is returned.
        if (ProjectInfo.UserProject == null)
        {
            return usedPrefabs;
        }
        
        var rooms = ProjectInfo.Current.GetResourcesByType<GMRoom>();
        IEnumerable<GMRLayer> allLayers = new List<GMRLayer>();
        // The layers of every room are chained lazily and enumerated once in the loop below.
        foreach (var room in rooms)
        {
            allLayers = allLayers.Concat((room as GMRoom).AllLayers());
        }

        foreach (var layer in allLayers)
        {
            // Layers with no effect, or with the effect none, are skipped. Every other layer adds
            // an id built from its type, so type X gives io.gamemaker.gmX-1.0.0. The same effect
            // on several layers adds repeats, which Distinct removes later.
            if (string.IsNullOrWhiteSpace(layer.effectType))
            {
                continue;
            }

            if ("none" == layer.effectType)
            {
                continue;
            }
            
            var _ = RoomEffectsManager.GetEffectDef(layer.effectType);
            usedPrefabs.Add($"io.gamemaker.gm{layer.effectType}-1.0.0");
        }

        var fonts = ProjectInfo.Current.GetResourcesByType<GMFont>();
        foreach (var font in fonts)
        {
            var gmFont = font as GMFont;
            // A single SDF font is enough to require the SDF shader package, so the loop stops at
            // the first one and adds that id only once.
            if (gmFont.usesSDF)
            {
                usedPrefabs.Add("io.gamemaker.sdfshaders-1.0.0");
                break;
            }
        }
        
        // The filter-only caller gets just the effect and SDF package ids, once each, without the
        // usage scan below.
        if (_filtersOnly)
        {
            return usedPrefabs.Distinct().ToList();
        }
        
        // Usage table of the user project; each key is a resource whose owning project is tested
        // below.
        var usage = ProjectInfo.UserProject.ResourceUsageFrequencyTable(true).ToList();

        //find all used prefabs in the game project
        var usedGamePrefabs =
            usage.Where(pair => pair.Key.project.IsGameProject() && pair.Key.IsGhost()).ToList();
        // Ghost resources that live in the game project link back to the package they came from,
        // and each distinct id-and-version link is kept once.
        var foundGamePrefabs =
            usedGamePrefabs.Select(prefab => prefab.Key.ResourceGhostInfo.BackLinkSerialiserFileId.PackageIdAndVersionLink)
                .Distinct()
                .ToList();

        //find all extension prefabs
        var extPrefabsInstances = usage.Where(pair => !pair.Key.project.IsGameProject()).ToList();
        // Resources owned by any other project contribute that project's own id-and-version link.
        var extPrefabs = extPrefabsInstances
            .Select(prefab => prefab.Key.project.PackageIdAndVersionLink)
            .Distinct()
            .ToList();
        usedPrefabs.AddRange(foundGamePrefabs);
        usedPrefabs.AddRange(extPrefabs);

        // Effect, SDF, ghost and extension ids can overlap, so the combined list is de-duplicated
        // again.
        return usedPrefabs.Distinct().ToList();
    }
}
