/*
 * Runs a desktop tab where the user picks a package and a set of resources, then exports them as a
 * prefab package file. CreatePackage builds the tab and wires its OK and Cancel buttons. OK
 * validates both selectors, asks for a save path, saves the project, and queues one job that
 * builds the asset list and runs the project tool's EXPORT command. OnCreatePackageDone reports
 * the outcome, and CloseExporter tears down the selectors and tab. The tab, both selectors, the
 * save path and the in-progress flag are instance fields shared by all of these steps.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Resources.YYPSerialiser;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.User.Packaging;
using System.Linq;
using SolbeTec;
using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;
using YYFileAPI = SolbeTec.FileAPI;

namespace SolbeTec.Plugins.PrefabPlugin
{
    internal class PrefabExporter
    {
        private ResourceSelector m_resSelector;
        private PackageSelector m_packageSelector;
        private IWindowInterface m_windowMan;
        private string m_pkgDir;
        private string m_tempDir;
        private string m_pkgFile;
        private string m_projectTypeName;
        /// <summary>
        /// Static, so every exporter draws temp folder suffixes from one shared sequence.
        /// </summary>
        private static Random TempRandom = new Random();
        private Window m_messageDialog;
        private TabItem m_activeTab;
        /// <summary>
        /// Set when saving starts and cleared when the job finishes or the exporter closes; while
        /// set, CreatePackage only re-focuses the existing tab.
        /// </summary>
        private bool m_bPackageCreateInProgress = false;
        private GMProject m_exportProject;
        /// <summary>
        /// Filled by the save dialog callback; reset to null before each dialog and stays null when
        /// the dialog result is not a string.
        /// </summary>
        private string m_localPackageSavePath;

        public PrefabExporter(IWindowInterface _wi)
        {
            m_windowMan = _wi;
        }

        /// <summary>
        /// Listeners are cleared before Close so closing an old dialog does not run its destroy
        /// handlers.
        /// </summary>
        private void CloseMessageDialog()
        {
            if (m_messageDialog != null)
            {
                m_messageDialog.OnDestroyed.ClearListeners();
                m_messageDialog.Close(); //close the old one if open
                m_messageDialog = null;
            }
        }

        /// <summary>
        /// Shows the export tab, reusing a live one when possible; a non-null _resources list
        /// replaces the resource selector's initial selection.
        /// </summary>
        public void CreatePackage(bool _bCreateNewPackageID, List<ResourceBase> _resources = null)
        {
            if (ProjectManager.Current == null)
            {
                return;
            }

            CloseMessageDialog();

            string exportTabLabel = "Prefabs_CreatePackage";
            string createPackageLayoutName = "CreatePrefabPackage";

            // A live tab is kept if it is already the export tab or an export is running; any
            // other live tab is closed and replaced.
            if (m_activeTab != null && !m_activeTab.Destroyed)
            {
                if ((m_activeTab.LocalisedLabel == exportTabLabel) || m_bPackageCreateInProgress)
                {
                    TabControl tabControl = m_activeTab.TabControlGadget;
                    if (tabControl.ActiveTab != m_activeTab)
                    {
                        tabControl.ActivateTab(m_activeTab);
                    }

                    //Already displaying the Export tab so nothing to do here
                    return;
                }
                else
                {
                    m_activeTab.TabControlGadget.CloseTab(m_activeTab);
                }
            }

            // Open the tab for our custom export
            m_activeTab = m_windowMan.OpenLocalisedDesktopTab(exportTabLabel, false);
            // Keeps the export tab out of saved layouts and stops its title being renamed.
            m_activeTab.IgnoreLayoutSerialization = true;
            m_activeTab.AllowEditTitle = false;
            // Close the exporter when the Export tab is destroyed
            m_activeTab.OnDestroyed.DoEveryTime((_destroyed) =>
            {
                CloseExporter();
            });

            // Load the package creation layout and put it into the panel of the Export tab
            List<IGadget> createPackageLayout = m_windowMan.CreateLayout(createPackageLayoutName);
            GUIBase createPackagePanel = m_activeTab.TabPanel;

            foreach (IGadget gadget in createPackageLayout)
            {
                // The cast assumes every layout gadget is a GUIBase; any other gadget type throws
                // InvalidCastException.
                GUIBase child = (GUIBase) gadget;
                createPackagePanel.AddChildGadget(child);
            }

            Button okButton = createPackagePanel.FindGadget<Button>("button_ok");
            Button cancelButton = createPackagePanel.FindGadget<Button>("button_cancel");

            okButton.OnButtonClick.DoEveryTime(() =>
                {
                    // The && short-circuits, so resources are only validated after the package
                    // passes, and the save dialog opens only if both pass.
                    if (m_packageSelector.ValidatePackage() &&
                        m_resSelector.ValidateResources("Marketplace_Package_ExportNoResources"))
                    {
                        ChoosePackageSaveLocation(() => { SaveAndCreateAssetPackage(); });
                    }
                }
            );
            cancelButton.OnButtonClick.DoEveryTime(CloseExporter);

            // The selectors are created after the button handlers are wired; this works because
            // the handlers read the fields only when clicked.
            m_packageSelector = new PackageSelector(m_windowMan, _bCreateNewPackageID, createPackagePanel);
            // Each package selection re-runs UpdateSelectedResources so the destination tree is
            // rebuilt.
            m_packageSelector.OnPackageSelected.DoEveryTime(UpdateSelectedResources);

            m_resSelector = new ResourceSelector(createPackagePanel, m_windowMan, "Marketplace_Package_ExportNoResources", m_packageSelector);

            if (_resources != null)
            {
                // Replaces the selector's set with the caller's resources before the metadata
                // exports are merged in below.
                m_resSelector.m_resourcesSet = _resources.ToHashSet();
            }

            UpdateSelectedResources();
        }

        /// <summary>
        /// Points the resource selector at the current project, adds every asset listed in the
        /// project's prefab export metadata to its selection, then rebuilds the destination tree.
        /// </summary>
        private void UpdateSelectedResources()
        {
            GMProject project = ProjectManager.Current;
            m_resSelector.SetSourceProject(project);
            
            if (ProjectInfo.Current.mPrefabMetadata != null)
            {
                // Mark objects as currently selected
                foreach (var exports in ProjectInfo.Current.mPrefabMetadata.Exports)
                {
                    m_resSelector.m_resourcesSet.Add(exports.Asset);
                }
            }

            m_resSelector.RebuildDestTree();
        }

        private string MakePackagingDir(string _packageId)
        {
            // A random suffix gives each export its own folder, e.g.
            // ${temp_directory}/prefab_1234; m_tempDir keeps the macro unexpanded.
            m_tempDir = EvdaRenPath.Combine("${temp_directory}", "prefab_" + TempRandom.Next());
            // With a package ID of "Foo" and version "1.0.0", the argument is "Foo-1.0.0", and the
            // package directory becomes <temp>/prefab_1234/Foo-1.0.0 once expanded.
            m_pkgDir= EvdaRenPath.Combine(m_tempDir, EvdaRenPath.GetFileName(_packageId));//subdir just to make it easier to inspect in a file explorer
            m_pkgDir = MacroExpansion.Expand(m_pkgDir);
            // wait() blocks until the directory exists, so later steps can write into it.
            YYFileAPI.FileSystem.CreateDirectory(m_pkgDir).wait();
            Log.WriteLine(eLog.FileSystem, "Created package dir:{0}", MacroExpansion.Expand(m_pkgDir));

            return(m_pkgDir);
        }

        private void ChoosePackageSaveLocation(Action _onComplete)
        {
            m_localPackageSavePath = null;
            // The default name is "<PackageID>-<Version>.yymps", e.g. "Foo-1.0.0.yymps".
            string defaultFileName = m_packageSelector.SelectedPackageItem.PackageID + "-" + m_packageSelector.SelectedPackageItem.Version + ".yymps";

            ISaveFileDialog fileDialog = YYFileAPI.FileSystem.SaveFileDialog();

            fileDialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilter_AssetPackage"), "*.yymps"));
            fileDialog.FileName = defaultFileName;
            fileDialog.InitialDirectory = MacroExpansion.Expand(ProjectInfo.PrefabCentralPaths.EnvironmentPackagesFolderPath);
            // _onComplete runs for every dialog result, so the next step has to cope with
            // m_localPackageSavePath being null.
            fileDialog.ShowDialog((_result, _userData) =>
            {
                m_localPackageSavePath = _result as string;

                _onComplete();
            });
        }

        /// <summary>
        /// Removes every double quote so a value cannot close its quoted command argument early,
        /// e.g. My "Pack" becomes My Pack; null stays null, which interpolation writes as empty.
        /// </summary>
        private static string StripQuotes(object _value)
        {
            return _value?.ToString()?.Replace("\"", string.Empty);
        }

        /// <summary>
        /// Saves the project first, then runs the export as a single queued job; the in-progress
        /// flag covers the whole sequence.
        /// </summary>
        private void SaveAndCreateAssetPackage()
        {
            m_bPackageCreateInProgress = true;

            IDE.SaveProjectIncremental((_result, _serialiseException) =>
            {
                // A failed save stops the export, which would read stale files, and is reported.
                if (!_result)
                {
                    OnCreatePackageDone(false, _serialiseException?.Message);
                    return;
                }

                JobQueue queue = new JobQueue();

                // Each entry is an asset name followed by its dependencies, joined with ';', e.g.
                // "obj_player;spr_player;snd_jump"; the entries are later joined with ',' into
                // PREFABASSETS.
                queue.AddJob("ProjectTool", (_cb) =>
                {
                    PublisherPackageItem pkg = m_packageSelector.SelectedPackageItem;

                    MakePackagingDir(m_packageSelector.SelectedPackageItem.PackageID + "-" + m_packageSelector.SelectedPackageItem.Version);

                    List<string> packageAssetsNames = new List<string>();
                    if (ProjectInfo.UserProject.mPrefabMetadata != null)
                    {
                        // Export named resources as well as dependencies
                        foreach (ResourceBase asset in m_resSelector.SelectedResources)
                        {
                            // Export metadata is matched by asset name, and only the first match
                            // is used.
                            PrefabExportMetadata meta =
                                ProjectInfo.UserProject.mPrefabMetadata.Exports.FirstOrDefault(_x =>
                                    _x.AssetName == asset.name);
                            // The ?.Any() == true test treats null Dependencies the same as an
                            // empty list.
                            if (meta != null && meta.Dependencies?.Any() == true)
                            {
                                packageAssetsNames.Add(asset.name + ";" + string.Join(";", meta.Dependencies));
                            }
                            else
                            {
                                packageAssetsNames.Add(asset.name);
                            }
                        }

                    }
                    else
                    {
                        // Without prefab metadata, only the selected names are exported, with no
                        // dependencies.
                        packageAssetsNames = m_resSelector.SelectedResources
                            .Select(x => x.name)
                            .ToList();
                    }
                    
                    // The tab inside this literal is the only separator between the PACKAGEVERSION
                    // and PUBLISHERNAME arguments. PACKAGEDESCRIPTION takes the package's
                    // Category, and the tool's success flag is passed to the job callback with
                    // null data.
                    ProjectTool.Run($@"EXPORT SOURCE=""{StripQuotes(ProjectManager.Current.pathToYYP)}"" DESTINATION=""{StripQuotes(m_localPackageSavePath)}"" " +
                                    $@"PACKAGETYPE=PREFAB PACKAGEID=""{StripQuotes(pkg.PackageID)}"" PACKAGENAME=""{StripQuotes(pkg.Name)}"" PACKAGEVERSION=""{StripQuotes(pkg.Version)}""" +
                                    $@"	PUBLISHERNAME=""{StripQuotes(m_packageSelector.PublisherName)}"" PACKAGEDESCRIPTION=""{StripQuotes(pkg.Category)}"" PREFABASSETS=""{StripQuotes(packageAssetsNames.StringJoin(","))}"" READONLY=TRUE",
                        (_bSuccess) => { _cb(_bSuccess, null); });
                });

                // The queue calls OnCreatePackageDone when it finishes and sends progress to
                // JobProgressCallback.
                queue.Run(OnCreatePackageDone, JobProgressCallback);
            });
        }

        private void JobProgressCallback(float _percentComplete)
        {
            // Progress arrives as a percentage and the bar takes a fraction, so 50 becomes 0.5.
            m_windowMan.UpdateProgressBar("Export", _percentComplete * 0.01f);
        }

        private void OnCreatePackageDone(bool _bSuccess, object _data)
        {
            // Any export project is deleted before the result is handled, on both success and
            // failure.
            if (m_exportProject != null)
            {
                m_exportProject.Delete();
                m_exportProject = null;
            }

            if (_bSuccess)
            {
                Log.WriteLine(eLog.Packaging, "Created package file: {0}", m_localPackageSavePath);

                StudioConsole.WriteLine(string.Format("Created package file: {0}", m_localPackageSavePath));
                // The flag is cleared before CloseExporter, which clears it again along with the
                // other state.
                m_bPackageCreateInProgress = false;

                // The save path is passed as the message argument so the dialog can show where the
                // file was written.
                var messageResult = MessageDialog.ShowLayout("PackageSuccessDialog", "Dialog_Success", "Package_Local_SuccessMsg", new[] { m_localPackageSavePath });

                //Find the open button and give it a listener.
                Button button = messageResult.FindGadget<Button>("open_button");
                // The layout may not contain an open button, in which case the dialog shows only
                // the message.
                if (button != null)
                {
                    button.OnButtonClick.DoEveryTime(() =>
                    {
                        YYFileAPI.FileSystem.OpenLocation(m_localPackageSavePath);
                        messageResult.Close();
                    });
                }

                CloseExporter();
            }
            else
            {
                m_bPackageCreateInProgress = false;

                // The log records the temporary packaging folder, not the chosen save path.
                Log.WriteLine(eLog.Packaging, "FAILED creating package at: {0}", m_pkgDir);
                JobQueue.ShowErrorDialog("Marketplace_Package_CreateError", _data);
            }

            // The progress bar is completed on both the success and failure paths.
            m_windowMan.CompleteProgressBar("Export");
        }

        /// <summary>
        /// Notifies both selectors, closes the tab if it is still alive, and nulls the shared state
        /// so the next CreatePackage starts fresh.
        /// </summary>
        protected void CloseExporter()
        {
            if (m_packageSelector != null)
            {
                m_packageSelector.OnClose();
            }

            if (m_resSelector != null)
            {
                m_resSelector.OnClose();
            }

            if (m_activeTab != null && !m_activeTab.Destroyed)
            {
                m_activeTab.TabControlGadget.CloseTab(m_activeTab);
            }

            m_activeTab = null;
            m_packageSelector = null;
            m_resSelector = null;
            m_bPackageCreateInProgress = false;
        }

        /// <summary>
        /// When signing is requested, a missing certificate setting or file ends the job with an
        /// error before any manifest is written.
        /// </summary>
        private void WriteManifest(JobResultCallback _result)
        {
            CertificatePreferences cp = PreferencesManager.Get<CertificatePreferences>();
            string certFile = cp.CertSettings.CertificateFile;
            string certPassword = cp.CertSettings.CertificatePassword;

            if (m_packageSelector.SignPackage)
            {
                // Validate data
                if (String.IsNullOrEmpty(certFile))
                {
                    _result(false, "Marketplace_Package_CertSettingsMissing");
                    return;
                }

                // Any FileError other than Ok counts as a missing certificate file.
                if (YYFileAPI.FileSystem.FileExists(certFile).wait() != FileError.Ok)
                {
                    _result(false, new ErrorResult("Marketplace_Package_CertFileMissing", certFile));
                    return;
                }
            }

            PackageManifest mf = new PackageManifest();

            // The certificate path and password are passed even when signing is off.
            mf.CreateManifest(m_pkgDir, certFile, certPassword, _result);
        }

        /// <summary>
        /// Zips the packaging directory into the chosen save path and creates the target folder if
        /// needed.
        /// </summary>
        private void ZipPackage(JobResultCallback _result)
        {
            string pkgfile = m_localPackageSavePath;
            string pkgdir = System.IO.Path.GetDirectoryName(pkgfile);

            if (YYFileAPI.FileSystem.DirectoryExists(pkgdir).wait() != FileError.Ok)
            {
                YYFileAPI.FileSystem.CreateDirectory(pkgdir).wait();
            }

            // The old file is deleted first because ZipFile.CreateFromDirectory throws IOException
            // when the destination file already exists.
            FileIO.DeleteFile(pkgfile);

            string srcDir = MacroExpansion.Expand(m_pkgDir);
            m_pkgFile = pkgfile;

            // Zips the contents of the expanded packaging directory and records the output path in
            // m_pkgFile.
            System.IO.Compression.ZipFile.CreateFromDirectory(srcDir, pkgfile);

            _result(true, null);
        }
    }
}
