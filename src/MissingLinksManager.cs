/*
 * Shows a dialog for a project load that left resource links nulled out. The user can reinstall
 * the prefab packages those links name, load the project with the nulls, or close it.
 * ShowMissingLinksDialog reduces the failure messages to distinct non-empty links the package
 * manager recognises and adds one checkbox row for each. It wires those checkboxes, the
 * load-ignoring-nulls checkbox and the two buttons together, then reports "load" or "close"
 * through the caller's callback. Reinstalling runs in the background through
 * ReinstallPrefabsWithMissingLinks, which goes back to the main thread before continuing.
 * GetMissingLinksReportText builds the read-only report grouped by referrer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Graph;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.Resources.YYPSerialiser;

namespace SolbeTec.Plugins.PrefabPlugin
{
    public static class MissingLinksManager
    {
        /// <summary>
        /// The apply handler picks the branch by comparing Reason to "reinstall", "load" or
        /// "cancel", the three values the factories below produce.
        /// </summary>
        public class MissingLinksActionCase
        {
            public readonly string Reason;
            public readonly List<string> PrefabsToReinstall;

            /// <summary>
            /// ToList takes a snapshot, so the lazy Where passed in from the apply handler is
            /// evaluated against the checkbox states at that moment.
            /// </summary>
            public static MissingLinksActionCase ReinstallPrefabs(IEnumerable<string> prefabsToReinstall)
            {
                return new MissingLinksActionCase("reinstall", prefabsToReinstall.ToList());
            }

            public static MissingLinksActionCase LoadIgnoringNulls()
            {
                return new MissingLinksActionCase("load", new List<string>());
            }

            public static MissingLinksActionCase Cancel()
            {
                return new MissingLinksActionCase("cancel", new List<string>());
            }

            /// <summary>
            /// Private so that instances only come from the three factories.
            /// </summary>
            private MissingLinksActionCase(string reason, List<string> prefabsToReinstall)
            {
                Reason = reason;
                PrefabsToReinstall = prefabsToReinstall;
            }
        }

        /// <summary>
        /// Returns as soon as the window is registered and focused; the outcome arrives later
        /// through onLoadOrClose, which receives either "load" or "close".
        /// </summary>
        public static Window ShowMissingLinksDialog(List<LookupFailDecisionMessage> resourcesNulledOut, Action<string> onLoadOrClose)
        {
            Window win = LayoutManager.CreateLayout("MissingLinksDialog")[0] as Window;

            Grid grid = win.FindGadget<Grid>("main_grid");
            Label messageLabel = win.FindGadget<Label>("message_label");
            MultiLineTextBox missingLinksReportBox = win.FindGadget<MultiLineTextBox>("missing_links_report_box");
            TableListBox reinstallPrefabsTableListBox = win.FindGadget<TableListBox>("reinstall_prefabs_table_list_box");
            Button applyButton = win.FindGadget<Button>("apply_button");
            Button cancelButton = win.FindGadget<Button>("cancel_button");
            CheckBox loadIgnoringNullsCheckbox = win.FindGadget<CheckBox>("load_ignoring_nulls_checkbox");

            // Entries with an empty link are reported as game breakages and can't be reinstalled.
            // Distinct gives one candidate per prefab: links "A", "A" and "" yield ["A"].
            List<string> prefabsToPotentiallyReinstall = resourcesNulledOut
                .Where(msg => !string.IsNullOrEmpty(msg.ResourceSymbolicLink.link))
                .Select(msg => msg.ResourceSymbolicLink.link)
                .Distinct()
                .ToList();

            // Prefabs the package manager can't find get no checkbox but still appear in the
            // report.
            prefabsToPotentiallyReinstall = prefabsToPotentiallyReinstall.Where(IsKnownToPackageManager).ToList();

            // With no reinstallable prefab, the dialog becomes a plain yes/no question about
            // loading with nulls.
            bool hidingTopSection = !prefabsToPotentiallyReinstall.Any();

            if (hidingTopSection)
            {
                messageLabel.LocalisationCaption = "Project_Load_Unlink_Resources_NullingOnly_Message";

                // When not showing the top section, the Checkbox and message will be hidden and the apply button's text will be "Yes" instead of "Apply"
                grid.GridRowLayout[1] = GridLayout.DpiPixels(0);
                grid.GridRowLayout[2] = GridLayout.DpiPixels(0);
                // Yes still runs the apply handler, which takes the "load" path because no prefab
                // checkboxes exist.
                applyButton.Label = Language.GetString("Button_Yes");
                cancelButton.Label = Language.GetString("Button_No");
            }
            else
            {
                messageLabel.LocalisationCaption = "Project_Load_Unlink_Resources_General_Message";
                applyButton.Label = Language.GetString("Button_Apply");
                cancelButton.Label = Language.GetString("Button_Cancel");
            }

            Colour defaultTextColour = missingLinksReportBox.TextColour;
            Colour dimmedTextColour = new Colour(defaultTextColour);
            // The dimmed colour has half alpha. updateDependencyGadgets shows the report dimmed
            // until loading with nulls is chosen.
            dimmedTextColour.alphaf = 0.5f;

            missingLinksReportBox.ReadOnly = true;
            missingLinksReportBox.Text = GetMissingLinksReportText(resourcesNulledOut);

            // Cleared while one handler changes other checkboxes in code, so that their
            // value-changed handlers do nothing if those changes trigger them.
            bool processValueChanged = true;

            List<CheckBox> allPrefabCollectionCheckboxes = new List<CheckBox>();

            // Apply is enabled in yes/no mode, when loading with nulls is ticked, or when at least
            // one prefab is ticked. Otherwise it is disabled.
            void updateDependencyGadgets()
            {
                missingLinksReportBox.TextColour = hidingTopSection || loadIgnoringNullsCheckbox.Checked ? defaultTextColour : dimmedTextColour;

                if (hidingTopSection || loadIgnoringNullsCheckbox.Checked || allPrefabCollectionCheckboxes.Any(cb => cb.Checked))
                {
                    applyButton.Deactivated = false;
                }
                else
                {
                    applyButton.Deactivated = true;
                }
            }

            void setLoadIgnoringNullsCheckboxState(bool state)
            {
                loadIgnoringNullsCheckbox.Checked = state;
                updateDependencyGadgets();
            }

            bool IsPrefabAssignedToReinstall(string prefabId)
            {
                // Matches on the prefab id stored in Tag; an id with no checkbox counts as not
                // chosen.
                CheckBox checkBox = allPrefabCollectionCheckboxes.FirstOrDefault(cb => (string)cb.Tag == prefabId);
                return checkBox != null && checkBox.Checked;
            }

            if (prefabsToPotentiallyReinstall.Count > 0)
            {
                CheckBox makeCheckBox()
                {
                    CheckBox checkBox = new CheckBox();
                    checkBox.Left = GUIMeasurement.ZeroDpiPixels;
                    checkBox.Height = GUIMeasurement.DpiPixels(20);
                    checkBox.MarginLeft = GUIMeasurement.DpiPixels(4);
                    checkBox.MarginTop = GUIMeasurement.DpiPixels(4);
                    checkBox.MarginBottom = GUIMeasurement.DpiPixels(4);
                    checkBox.Width = GUIMeasurement.Percentage(100);
                    checkBox.HandleMouseEvents = false; // The TableRow (listbox row) handles the mouse events instead.
                    // Any change to a prefab checkbox, including unticking, unticks
                    // load-ignoring-nulls and refreshes the apply button, so the two kinds of
                    // choice exclude each other.
                    checkBox.OnValueChanged.DoEveryTime(delegate (string x)
                    {
                        if (processValueChanged)
                        {
                            processValueChanged = false;
                            setLoadIgnoringNullsCheckboxState(false);
                            processValueChanged = true;
                        }
                    });

                    // Each row holds its checkbox alone at column 0, which the row passthrough
                    // below relies on.
                    reinstallPrefabsTableListBox.AddRow(new GUIBase[] { checkBox }, new GridLayout[] { GridLayout.Percentage(100) });

                    allPrefabCollectionCheckboxes.Add(checkBox);

                    return checkBox;
                }

                // Rows are shown in sorted order, and Tag keeps the id for
                // IsPrefabAssignedToReinstall.
                foreach (string prefabId in prefabsToPotentiallyReinstall.OrderBy((string x) => x))
                {
                    CheckBox prefabIdCheckBox = makeCheckBox();
                    prefabIdCheckBox.Label = "Try re-installing " + prefabId;
                    prefabIdCheckBox.Checked = false;
                    prefabIdCheckBox.Tag = prefabId;
                }

                // Since the checkbox ignores the mouse, a click on its row toggles it here, which
                // in turn runs the checkbox's value-changed handler. Read-only checkboxes are left
                // alone.
                GadgetSelected listBoxRowToCheckboxPassthrough = delegate (GUIBase _gadget, int _listIndex)
                {
                    TableRow row = _gadget as TableRow;

                    if (row != null)
                    {
                        CheckBox checkbox = row.GetGadget(0) as CheckBox;

                        if (checkbox != null && !checkbox.ReadOnly)
                        {
                            checkbox.Checked = !checkbox.Checked;
                        }
                    }
                };

                reinstallPrefabsTableListBox.OnGadgetSelected.DoEveryTime(listBoxRowToCheckboxPassthrough);
                reinstallPrefabsTableListBox.UpdateRowColouring();
            }

            // Sets the starting state: with prefabs listed and nothing ticked, apply starts
            // disabled; in yes/no mode it starts enabled.
            setLoadIgnoringNullsCheckboxState(false);

            // Ticking this clears every prefab checkbox, and the guard stops each cleared checkbox
            // from unticking this one again. Unticking it leaves the prefab checkboxes unchanged.
            loadIgnoringNullsCheckbox.OnValueChanged.DoEveryTime(delegate (string x)
            {
                if (processValueChanged)
                {
                    processValueChanged = false;

                    if (loadIgnoringNullsCheckbox.Checked)
                    {
                        foreach (CheckBox checkbox in allPrefabCollectionCheckboxes)
                        {
                            checkbox.Checked = false;
                        }
                    }

                    updateDependencyGadgets();

                    processValueChanged = true;
                }
            });

            applyButton.OnButtonClick.DoEveryTime(delegate
            {
                // Lazy and kept in candidate order rather than display order; it is read by Any
                // and then copied by ReinstallPrefabs.
                IEnumerable<string> prefabIdsToReinstall = prefabsToPotentiallyReinstall.Where(IsPrefabAssignedToReinstall);

                // With no prefab ticked this chooses load, which covers both Yes in yes/no mode
                // and the load-ignoring-nulls checkbox. The cancel case is never chosen here.
                MissingLinksActionCase chosenAction = prefabIdsToReinstall.Any() ?
                    MissingLinksActionCase.ReinstallPrefabs(prefabIdsToReinstall) :
                    MissingLinksActionCase.LoadIgnoringNulls();

                // The window closes before any action starts; the later Close calls in each branch
                // repeat this.
                win.Close(eWindowCloseReason.OKClicked);

                if (chosenAction.Reason == "reinstall")
                {
                    // After the background reinstall, and any error dialog, the project is closed,
                    // whether or not the reinstalls succeeded.
                    ReinstallPrefabsWithMissingLinks(chosenAction.PrefabsToReinstall, delegate
                    {
                        win.Close(eWindowCloseReason.OKClicked);
                        onLoadOrClose.Invoke("close");
                    });
                }
                else if (chosenAction.Reason == "load")
                {
                    win.Close(eWindowCloseReason.OKClicked);
                    // This continues opening the project.
                    onLoadOrClose.Invoke("load");
                }
                else if (chosenAction.Reason == "cancel")
                {
                    win.Close(eWindowCloseReason.OKClicked);
                    // This closes the project that was being loaded (the one with the broken links).
                    onLoadOrClose.Invoke("close");
                }
                else
                {
                    throw new Exception("Unrecognised case");
                }
            });

            // Cancel, or No in yes/no mode, closes the project being loaded.
            cancelButton.OnButtonClick.DoEveryTime(delegate
            {
                win.Close(eWindowCloseReason.OKClicked);
                // This closes the project that was being loaded (the one with the broken links).
                onLoadOrClose.Invoke("close");
            });

            SolbeTec.IDE.WindowManager.AddWindow(win, false, false, -1);
            SolbeTec.IDE.WindowManager.SetFocus(win, true);
            return win;
        }

        /// <summary>
        /// Output is a heading line and a blank line, then one block per referrer path. Each block
        /// has the path, its indented messages and a blank line. Groups follow ordinal path order,
        /// since GroupBy keeps the order of the sorted input.
        /// </summary>
        private static string GetMissingLinksReportText(List<LookupFailDecisionMessage> resourcesNulledOut)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(Language.GetString("Project_Load_Unlink_Breakage_List"));
            stringBuilder.AppendLine();

            foreach (IGrouping<string, LookupFailDecisionMessage> grouping in resourcesNulledOut
                .OrderBy(i => i.ReferrerPath, StringComparer.Ordinal)
                .GroupBy(i => i.ReferrerPath))
            {
                stringBuilder.AppendLine(grouping.Key);

                List<string> list = new List<string>();

                foreach (LookupFailDecisionMessage msg in grouping)
                {
                    string linkBrokenMessage;

                    // An empty link marks a game resource, so the message has only name and path;
                    // prefab messages also include the link.
                    if (string.IsNullOrEmpty(msg.ResourceSymbolicLink.link))
                    {
                        linkBrokenMessage = Language.GetString("Project_Load_Unlink_Breakage_Game", msg.ResourceSymbolicLink.name, msg.ResourceSymbolicLink.path);
                    }
                    else
                    {
                        linkBrokenMessage = Language.GetString("Project_Load_Unlink_Breakage_Prefab", msg.ResourceSymbolicLink.name, msg.ResourceSymbolicLink.link, msg.ResourceSymbolicLink.path);
                    }

                    list.Add(linkBrokenMessage);
                }

                // Sorting and Distinct mean a resource reported several times for the same
                // referrer is listed once.
                foreach (string s in list.OrderBy(x => x).Distinct())
                {
                    stringBuilder.AppendLine("    " + s);
                }

                stringBuilder.AppendLine();
            }

            return stringBuilder.ToString();
        }

        private static bool IsKnownToPackageManager(string packageId)
        {
            // Any non-null result from the prefab-id lookup command counts as known.
            return (PackageManager.PackageFinder.Result)Command.execute("FindPrefabPackageInfoFromPrefabId", packageId) != null;
        }

        public static void ReinstallPrefabsWithMissingLinks(List<string> prefabsToReinstall, Action continuation)
        {
            // Runs on the thread pool so the GUI isn't blocked. Packages are reinstalled one after
            // another, each awaited before the next starts.
            System.Threading.Tasks.Task.Run(async delegate ()
            {
                List<(string packageId, bool success)> reinstallResultList = new List<(string, bool)>();

                foreach (string packageId in prefabsToReinstall)
                {
                    // The command's result is cast to Task<bool>; false, an exception or no task
                    // counts as a failed reinstall and is reported below.
                    bool success;
                    try
                    {
                        success = await (System.Threading.Tasks.Task<bool>)Command.execute("ReinstallPrefabCollectionAsync", packageId);
                    }
                    catch (Exception)
                    {
                        success = false;
                    }
                    reinstallResultList.Add((packageId, success));
                }

                // Results are collected first and shown on the main thread, where GUI calls are
                // made.
                SolbeTec.GUI.WindowManager.DoLaterOnMainThread(delegate
                {
                    // For example, failures for "a" and "b" become the text "a, b", passed as the
                    // argument of the error message.
                    List<string> failedPackageIds = reinstallResultList.Where(r => !r.success).Select(r => r.packageId).ToList();

                    if (failedPackageIds.Any())
                    {
                        string failedPackageIdsText = string.Join(", ", failedPackageIds);

                        ConfirmDialog.ShowDialog(
                            "ErrorDialog",
                            delegate (ConfirmDialog.eResult _result)
                            {
                                // The continuation runs once the error dialog is dismissed,
                                // whatever button was used, so the caller carries on after a
                                // failure too.
                                continuation();
                            },
                            "PrefabLib_ReinstallPrefab_Fail",
                            "Dialog_Error",
                            null,
                            true,
                            -1,
                            new string[] {
                                failedPackageIdsText
                            },
                            false);
                    }
                    else
                    {
                        // With every reinstall succeeding, the continuation runs at once, still on
                        // the main thread.
                        continuation();
                    }
                });
            });
        }
    }
}
