/*
 * Builds and runs a modal-style dialog in which the user picks, for each prefab package, which
 * newer package its links should be redirected to, then rewrites the project's links on
 * confirmation. The dialog rows are created from the option list, and each combo box item carries
 * its (original, new) pair in its Tag, so the apply path only has to read the selected items back.
 * A shared flag between the apply, cancel and window-close handlers makes sure exactly one of
 * onApplied or onCancelled runs per dialog. ApplyDeprecationRedirects snapshots the project's
 * .yy-type files before changing anything and writes the snapshot back if any redirect fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.PrefabPlugin
{
    /// <summary>
    /// Stateless helper; each dialog keeps its own state in the closures created by
    /// ShowDeprecateVersionsManagerDialog.
    /// </summary>
    public static class DeprecateVersionsManager
    {
        /// <summary>
        /// Show a dialog for deprecating prefab versions. All changes are applied as part of the
        /// single <paramref name="onApplied"/> callback (applied to yypPath) — nothing is written to
        /// the file until the user confirms. If the user cancels, <paramref name="onCancelled"/> is
        /// called instead and the .yyp is left untouched.
        /// </summary>
        public static Window ShowDeprecateVersionsManagerDialog(string yypPath,
            List<(string originalPackageName, string[] newPackageNameOptions)> deprecationOptions,
            Action<List<(string originalPackageName, string newPackageName)>> onApplied,
            Action onCancelled)
        {
            // The layout's first gadget is taken to be the dialog window, and all other gadgets
            // are looked up by name inside it.
            List<IGadget> gadgets = LayoutManager.CreateLayout("DeprecatedPrefabVersionsDialog");

            Window win = gadgets[0] as Window;
            Button applyButton = win.FindGadget<Button>("apply_button", true);
            Button cancelButton = win.FindGadget<Button>("cancel_button", true);
            Grid deprecateGrid = win.FindGadget<Grid>("deprecate_grid", true);
            TableListBox table = win.FindGadget<TableListBox>("deprecations_table_list_box", true);

            string yypFileName = FileIO.GetFileName(yypPath);
            win.Title = Language.GetString("DeprecatePrefabVersionsTitle") + " - " + yypFileName;
            
            // The combos are kept in the same order as deprecationOptions and the table rows, so
            // OnApplyButtonClick returns the pairs in that order.
            List<ComboBox> combos = new List<ComboBox>();

            foreach ((string originalPackageName, string[] newPackageNameOptions) in deprecationOptions)
            {
                GUIBase[] row = new GUIBase[2];

                Label originalPackageLabel = new Label();
                originalPackageLabel.StyleName = "label";
                originalPackageLabel.Caption = originalPackageName;
                originalPackageLabel.Height = GUIMeasurement.DpiPixels(24);
                row[0] = originalPackageLabel;

                ComboBox comboBox = new ComboBox();
                comboBox.Width = GUIMeasurement.DpiPixels(300);
                comboBox.Height = GUIMeasurement.DpiPixels(24);
                foreach (string newPackageName in newPackageNameOptions)
                {
                    GUIBase comboItem = new Label(newPackageName) { FontSize = 8 };
                    // Storing the whole pair in the Tag lets the apply path recover both names
                    // from the selected item alone, with no lookup back into the rows.
                    comboItem.Tag = (originalPackageName, newPackageName);
                    comboBox.AddItem(comboItem);
                }
                // By default, select the last version option (end of the options list).
                comboBox.SelectionListBox.SelectListItem(newPackageNameOptions.Length - 1, true);
                combos.Add(comboBox);
                row[1] = comboBox;

                GridLayout[] rowLayout = new GridLayout[2];
                rowLayout[0] = GridLayout.DpiPixels(300);
                rowLayout[1] = GridLayout.DpiPixels(300);
                table.AddRow(row, rowLayout);
            }

            table.HighlightSelected = false;
            table.EnableMouseOverHiglighting = false;

            // Shared by the three handlers below. Apply and cancel set it before the window
            // closes, so the OnCloseBegin handler returns early instead of reporting a second
            // cancel.
            bool handled = false;

            applyButton.OnButtonClick.DoEveryTime(delegate 
            { 
                handled = true;
                
                OnApplyButtonClick(win, combos, yypPath, onApplied, onCancelled);
            });

            cancelButton.OnButtonClick.DoEveryTime(delegate
            {
                handled = true;
                // The window is closed first; handled is already true, so the close handler does
                // not call onCancelled again.
                win.Close();
                onCancelled();
            });

            win.OnCloseBegin.DoEveryTime(delegate
            {
                if (handled)
                {
                    return;
                }

                // Reached only when the window is closed some other way, such as the title bar,
                // and that close counts as a cancel.
                handled = true;
                onCancelled();
            });

            WindowManager.AddWindow(win);
            WindowManager.SetFocus(win);

            return win;
        }

        private static void OnApplyButtonClick(Window dialogWindow, List<ComboBox> combos, 
            string yypPath,
            Action<List<(string originalPackageName, string newPackageName)>> onApplied, 
            Action onCancelled)
        {
            // The cast unboxes the tuple stored in each item's Tag at creation. Each combo
            // contributes exactly one pair, whatever item it currently shows.
            List<(string originalPackageName, string newPackageName)> desiredPackageVersions = combos
                .Select(comboBox => comboBox.SelectedItem.Tag)
                .Select(tag => ((string originalPackageName, string newPackageName))tag)
                .ToList();

            // The callback decides the outcome: "No", or "Yes" followed by a failure, both end in
            // onCancelled, and only a successful apply reaches onApplied.
            ConfirmDialog.ShowDialog("YesNoDialog", delegate (ConfirmDialog.eResult result) 
            {
                bool success = false;
                if (result == ConfirmDialog.eResult.Yes)
                {
                    try
                    {
                        ApplyDeprecationRedirects(yypPath, desiredPackageVersions);
                        success = true;
                    }
                    catch (Exception ex)
                    {
                        // By the time this runs, ApplyDeprecationRedirects has already written its
                        // snapshot back, so only logging and the error dialog remain.
                        Log.WriteLine(eLog.Log_Error, "Failed to apply prefab deprecation link changes to " + yypPath + ": " + ex.Message);
                        ConfirmDialog.ShowDialog("ErrorDialog", null, "DeprecatePrefabFailure", "Dialog_Error");
                    }
                }

                // handled was set when Apply was clicked, so this close does not trigger the close
                // handler's cancel.
                dialogWindow.Close();
                if (success)
                {
                    onApplied(desiredPackageVersions);
                }
                else
                {
                    onCancelled();
                }
            }, "DeprecatePackageConfirm", "Dialog_Confirm");

        }

        public static void ApplyDeprecationRedirects(string yypPath, List<(string originalPackageName, string newPackageName)> desiredPackageVersions)
        {
            // Pairs are applied in list order. If a pair fails, the project's files are put back as
            // they were before the first pair, so a failure leaves the .yyp untouched.
            Dictionary<string, string> originalFiles = System.IO.Directory.EnumerateFiles(FileIO.FolderName(yypPath), "*", System.IO.SearchOption.AllDirectories)
                .Where(f => f.EndsWith(".yy") || f.EndsWith(".yyp") || f.EndsWith("yy.ghost.origin"))
                .ToDictionary(f => f, System.IO.File.ReadAllText);
            // The snapshot covers every file under the .yyp's folder, recursively, ending in .yy,
            // .yyp or yy.ghost.origin, read fully into memory and keyed by path, before the first
            // pair is applied.
            try
            {
                foreach((string originalPackageName, string newPackageName) in desiredPackageVersions)
                {
                    (bool linkChangeSuccess, int linkChangeCount) = SolbeTec.Resources.YYPSerialiser.LinkSwizzle.ChangeLinkApplicator.ApplyLinkChangeByDirectScan(yypPath, originalPackageName, newPackageName);
                    (bool ghostLinkChangeSuccess, int ghostLinkChangeCount) = SolbeTec.Resources.YYPSerialiser.LinkSwizzle.ChangeGhostLinkApplicator.ApplyGhostLinkChange(yypPath, originalPackageName, newPackageName);

                    // Each pair logs both counts, for example "changed 3 link(s) and 1 ghost
                    // link(s)", before its success is checked.
                    Trace.WriteLine($"Deprecation redirect {originalPackageName} -> {newPackageName}: changed {linkChangeCount} link(s) and {ghostLinkChangeCount} ghost link(s). Success: {(linkChangeSuccess & ghostLinkChangeSuccess)}.");

                    // A failure from either applicator aborts the loop. Pairs applied earlier have
                    // already changed files, and the catch below restores them.
                    if (!linkChangeSuccess || !ghostLinkChangeSuccess)
                    {
                        throw new Exception($"Failed to apply deprecation link changes for {originalPackageName} -> {newPackageName}.");
                    }

                }
            }
            catch
            {
                // Every snapshotted file is written back, including files no pair touched. The
                // rethrow then hands the error to OnApplyButtonClick's catch.
                foreach ((string file, string text) in originalFiles)
                {
                    System.IO.File.WriteAllText(file, text);
                }
                throw;
            }
        }
    }
}
