/*
 * Extracts prefab archives (.yymps files, opened as zip archives) into one folder per prefab under
 * the environment packages folder, and removes those folders when their package is uninstalled.
 * Bundled archives, and archives from updated packages with dependencies first, all go through
 * ExtractPrefabFileToPrefabFolder, which replaces any existing folder with the same id. Uninstall
 * goes through OnUninstallBegin, which may cancel, and then RemoveInstalledPrefab for each
 * archive. The folder name, and so the prefab id, is the archive file name without its extension.
 * Extraction failures are logged and then shown on the main thread in one shared dialog with a row
 * per prefab id.
 */
using Core.CoreOS.FileAPI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins.PackageManager;
using SolbeTec.Resources;
using FileSystem = SolbeTec.FileAPI.FileSystem;
using Window = SolbeTec.GUI.Gadgets.Window;

namespace SolbeTec.Plugins.PrefabPlugin
{
    public static class PrefabImporter
    {
        #region bundled install

        /// <summary>
        /// The one open extraction-error dialog, or null. It is set when the dialog is built and
        /// cleared by the dialog's destroyed handler, so the next error builds a new dialog.
        /// </summary>
        private static Window msExtractErrorDialog;

        /// <summary>
        /// Scans the gm-ide-prefabs folder under ./packages, relative to the working directory.
        /// Only archives whose prefab folder doesn't exist yet are extracted, so prefabs already
        /// extracted are left alone.
        /// </summary>
        internal static void CheckBundledPrefabs()
        {
            string path = "./packages";
            string folder = "gm-ide-prefabs";
            List<string> files = GetBundledPrefabsToInstall(FileIO.PathCombine(path, folder), false);
            foreach (string file in files)
            {
                ExtractPrefabFileToPrefabFolder(file);
            }
        }
        #endregion
        
        /// <summary>
        /// Loads filter and effect definitions from the project folder of every prefab in the
        /// environment packages folder and, when a user project is open, in its local prefabs
        /// folder.
        /// </summary>
        internal static void CheckFiltersAndEffects()
        {
            Dictionary<string, List<PrefabMetadata>> prefabDirectories = new Dictionary<string, List<PrefabMetadata>>
            {
                { ProjectInfo.PrefabCentralPaths.EnvironmentPackagesFolderPath, PrefabLibraryModule.GetPrefabMetadatasFrom(ProjectInfo.PrefabCentralPaths.EnvironmentPackagesFolderPath) }
            };
        
            if (ProjectInfo.UserProject != null)
            {
                // Dictionary.Add throws if this path equals the environment packages path already
                // used as a key.
                prefabDirectories.Add(ProjectInfo.Current.LocalPrefabsPath, PrefabLibraryModule.GetPrefabMetadatasFrom(ProjectInfo.UserProject.LocalPrefabsPath));
            }
            
            
            foreach (var prefabDirectory in prefabDirectories)
            {
                foreach (PrefabMetadata prefab in prefabDirectory.Value)
                {
                   RoomEffectsManager.LoadFilterEffects(FileIO.FolderName(prefab.PathToYYP));
                }
            }
        }

        /// <summary>
        /// Looks one level down: only files inside the immediate subfolders of directory are
        /// checked, not files in directory itself or deeper. With includeInstalled false, an
        /// archive is skipped when a folder named after it already exists in the environment
        /// packages folder. A missing directory gives an empty list.
        /// </summary>
        public static List<string> GetBundledPrefabsToInstall(string directory, bool includeInstalled)
        {
            List<string> installFromPackages = new List<string>();
            if (!FileIO.CheckFolderExists(directory))
                return installFromPackages;

            foreach (string folder in Directory.EnumerateDirectories(directory, "*", SearchOption.TopDirectoryOnly))
            {
                foreach (string packageFile in FileIO.GetFileNamesFromFolder(folder))
                {
                    // Upper-casing makes the match case-insensitive, so both Foo.yymps and
                    // Foo.YYMPS count.
                    string extension = Path.GetExtension(packageFile).ToUpper();
                    if (extension == ".YYMPS")
                    {
                        // For example, x/Bar.yymps gives the id Bar, which is checked against the
                        // Bar folder in the environment packages folder.
                        string prefabId = Path.GetFileNameWithoutExtension(packageFile);
                        string prefabFolder = Path.Combine(ProjectInfo.PrefabCentralPaths.EnvironmentPackagesFolderPath, prefabId);
                        if (includeInstalled || !FileIO.CheckFolderExists(prefabFolder))
                        {
                            installFromPackages.Add(packageFile);
                        }
                    }
                }
            }
            
            return installFromPackages;
        }
        
        /// <summary>
        /// Extracts on a background task, dependencies first and then the package itself. Because
        /// each extraction replaces its folder, the package's own archives win over same-named ones
        /// from dependencies. The refresh command runs last.
        /// </summary>
        internal static void OnPackageUpdated(PackageManager.UpdatePackagesResult updateResult)
        {
            if (!updateResult.Success || updateResult.Package == null)
                return;

            Task.Run(() =>
            {
                try
                {
                    InstalledPackage package = updateResult.Package.InstalledPackage;
                    if (package == null)
                        return;
                    
                    if (package.HasDependencies)
                    {
                        PackageManager.PackageMan
                                      .GetInstalledPackageDependencies(updateResult.Source, package)
                                      .SelectMany(FindPrefabFilesInPackage)
                                      .ForEach(_x => ExtractPrefabFileToPrefabFolder(_x));
                    }
                
                    FindPrefabFilesInPackage(package).ForEach(_x => ExtractPrefabFileToPrefabFolder(_x));
                
                    Command.execute(PrefabManagerModule.RefreshDataCommand);
                }
                catch (Exception e)
                {
                    // Any exception stops the remaining extractions and is reported without a
                    // prefab id, so the generic error message is shown instead of the per-prefab
                    // dialog.
                    HandlePrefabExtractionError(e.Message);
                }
            });
        }

        /// <summary>
        /// A null or blank cache means the environment packages folder. An existing folder for the
        /// id is deleted first so stale files don't survive, and errors are reported under the
        /// prefab id.
        /// </summary>
        public static void ExtractPrefabFileToPrefabFolder(string prefabFile, string cache = null)
        {
            if (String.IsNullOrWhiteSpace(cache))
            {
                cache = ProjectInfo.PrefabCentralPaths.EnvironmentPackagesFolderPath;
            }

            string prefabId = Path.GetFileNameWithoutExtension(prefabFile);
            string prefabCacheFolder = Path.Combine(cache, prefabId);
            // An empty prefab id makes Path.Combine return cache itself; returning here keeps the
            // whole cache folder from being deleted.
            if (prefabCacheFolder == cache)
                return;
            
            if (Directory.Exists(prefabCacheFolder))
            {
                // The delete is waited on so extraction doesn't write into a folder that is still
                // being removed.
                FileSystem.DeleteDirectory(prefabCacheFolder, (_, _) => { }).wait();
            }

            string errorMsg = null;
            // Errors come back through errorMsg rather than as exceptions.
            ZipUtil.ExtractZipArchive(prefabFile, prefabCacheFolder, ref errorMsg, _ => { });
            if (!String.IsNullOrEmpty(errorMsg))
            {
                HandlePrefabExtractionError(errorMsg, prefabId);
            }
        }

        /// <summary>
        /// Keeps the folder if a project open in the IDE transitively needs it or the IDE itself
        /// uses the prefab id. Otherwise it deletes the folder and re-verifies filter effects; the
        /// early returns skip that check.
        /// </summary>
        private static void RemoveInstalledPrefab(string prefabFile)
        {
            string prefabId = Path.GetFileNameWithoutExtension(prefabFile);
            string prefabFolder = Path.Combine(ProjectInfo.PrefabCentralPaths.EnvironmentPackagesFolderPath, prefabId);
            // Same empty-id guard as extraction, so the packages folder itself is never deleted.
            if (prefabFolder == ProjectInfo.PrefabCentralPaths.EnvironmentPackagesFolderPath)
                return;

            List<string> ideInstances = PrefabManagerModule.GetIDEPrefabsUsed();
            // The comparison is case-insensitive on full paths, so any project that still needs
            // this prefab keeps its folder; with no project open, none does.
            foreach (GMProject dependency in ProjectInfo.Current?.PrefabsTransitivelyNeeded() ?? Enumerable.Empty<GMProject>())
            {
                string fullYYPDir = Path.GetFullPath(Path.GetDirectoryName(dependency.pathToYYP));
                if (String.Compare(fullYYPDir, prefabFolder, StringComparison.InvariantCultureIgnoreCase) == 0)
                    return;
            }
            
            if (ideInstances.Any(_x => _x == prefabId))
                return;
            
            try
            {
                if (Directory.Exists(prefabFolder))
                {
                    // The uninstall command gets the folder's last directory name and is skipped
                    // when that name is empty.
                    WindowManager.DoLaterOnMainThread(() =>
                    {
                        string prefabIdOrDev = EvdaRenPath.GetLastDirectoryName(prefabFolder);
                        if (!String.IsNullOrEmpty(prefabIdOrDev))
                        {
                            Command.execute("on_prefab_uninstall", prefabIdOrDev, null);
                        }
                    });
                    
                    FileSystem.DeleteDirectory(prefabFolder, (_, _) => { } ).wait();
                }
            }
            catch (Exception e)
            {
                // A failure is only logged, so VerifyFilterEffects below still runs.
                Log.WriteLine(eLog.ERROR, $"Error installing prefab {prefabFile} - {e.Message}");
            }
            
            RoomEffectsManager.VerifyFilterEffects();
        }

        /// <summary>
        /// Logs the error, then on the main thread shows the per-prefab dialog when an id is given,
        /// or the generic PrefabExtractionError message otherwise.
        /// </summary>
        private static void HandlePrefabExtractionError(string errorMessage, string _prefabId = null)
        {
            string message = $"Error extracting prefab archive: {errorMessage}";
            Log.WriteLine(eLog.ERROR, message);
            WindowManager.DoLaterOnMainThread(() =>
            {
                if (!String.IsNullOrEmpty(_prefabId))
                {
                    ShowPrefabExtractErrorDialog(_prefabId, errorMessage);
                }
                else
                {
                    MessageDialog.ShowError("PrefabExtractionError");
                }
            });
        }

        /// <summary>
        /// On first use, builds the shared dialog from the PrefabExtractErrorDialog layout. It then
        /// adds a header label with the prefab id and a message label whose layout id is that
        /// prefab id. A later error for the same id finds that message label and only replaces its
        /// caption, so each prefab keeps one row. If the layout yields no Window, nothing is shown.
        /// </summary>
        private static void ShowPrefabExtractErrorDialog(string _prefabId, string errorMessage)
        {
            if (msExtractErrorDialog == null)
            {
                var fabWindow = LayoutManager.CreateLayout("PrefabExtractErrorDialog").FirstOrDefault() as Window;
                if (fabWindow != null)
                {
                    fabWindow.StyleName = "extract_error_dialog";
                    Button button = fabWindow.FindGadget<Button>("button_close");
                    msExtractErrorDialog = fabWindow;
                    button.OnButtonClick.DoEveryTime(() =>
                                                           {
                                                               msExtractErrorDialog?.Close(eWindowCloseReason.ButtonPress);
                                                           });
                    msExtractErrorDialog.OnDestroyed.DoEveryTime(_g =>
                                                                        {
                                                                            msExtractErrorDialog = null;
                                                                        });
                    IDE.WindowManager.AddWindow(msExtractErrorDialog);
                }
            }
                
            if (msExtractErrorDialog != null)
            {
                IDE.WindowManager.SetFocus(msExtractErrorDialog);

                StackPanel stackList = msExtractErrorDialog.FindGadget<StackPanel>("details_stack");
                Label existingLabel = stackList.FindGadget<Label>(_prefabId);
                if (existingLabel != null)
                {
                    existingLabel.Caption = errorMessage;
                    return;
                }
                   
                Label headerLabel = new Label(_prefabId)
                {
                    Left = GUIMeasurement.ZeroDpiPixels,
                };
       
                existingLabel = new Label(errorMessage)
                {
                    StyleName = "prefab_label_light9",
                    LayoutID = new LayoutID(_prefabId),
                    MarginBottom = GUIMeasurement.DpiPixels(4)
                };
   
                stackList.AddChildGadget(headerLabel);
                stackList.AddChildGadget(existingLabel);
            }
        }
        #region unity package

        /// <summary>
        /// Returns the package's .yymps files, or an empty list for a null package.
        /// </summary>
        public static IReadOnlyList<string> FindPrefabFilesInPackage(InstalledPackage package)
        {
            if (package == null)
                return new List<string>();

            return PackageFileLocator.GetFilesWithExtension(package, ".yymps");
        }
        
        /// <summary>
        /// Runs before a package is uninstalled and returns false to cancel it. Otherwise it
        /// removes the prefab folders of the package's dependencies and then its own, each still
        /// subject to RemoveInstalledPrefab's in-use checks.
        /// </summary>
        internal static bool OnUninstallBegin(PackageSource source, InstalledPackage installedPackage)
        {
            var prefabFiles = FindPrefabFilesInPackage(installedPackage);
           
            List<string> ideInstances = PrefabManagerModule.GetIDEPrefabsUsed();
            foreach(string filePath in prefabFiles)
            {
                string prefabId = Path.GetFileNameWithoutExtension(filePath);
                // Returning false cancels the uninstall before anything is removed if any prefab
                // in the package is still needed by the user project, if one is open, or used by the IDE.
                if (ProjectInfo.UserProject != null && ProjectInfo.UserProject.PrefabsTransitivelyNeeded().Any(_x => _x.PackageIdAndVersionLink == prefabId))
                    return false;
                
                if (ideInstances.Any(_x => _x == prefabId))
                    return false;
            }

            if (installedPackage.HasDependencies)
            {
                PackageManager.PackageMan
                              .GetInstalledPackageDependencies(source, installedPackage)
                              .SelectMany(FindPrefabFilesInPackage)
                              .ForEach(RemoveInstalledPrefab);
            }

            prefabFiles.ForEach(RemoveInstalledPrefab);
            return true;
        }
        #endregion unity package

    }
}
