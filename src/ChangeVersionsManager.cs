using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.Resources.ExecutableCommandFramework;
using SolbeTec.Resources.Prefabs;
using SolbeTec.Resources.YYPSerialiser.LinkSwizzle;
using System;
using System.Diagnostics;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.PrefabPlugin;

/// <summary>
/// Dialog for picking one version per shared package, plus the command sequence that relinks a copy
/// of the project and swaps it in.
/// </summary>
public static class ChangeVersionsManager
{
  // == Main dialog code ==
  
  public static SolbeTec.GUI.Gadgets.Window ShowChangeVersionsDialog(SolbeTec.Resources.GMProject gameProject, System.Func<string, bool> packageFilter)
  {
    // Get all of the package alternatives choices
    var alternatives = gameProject.GetGamePrefabReport().Alternatives
      .Where(p => packageFilter(p.PackageID))
      .OrderBy(p => p.PackageID)
      .ToList();

    // Offer the "skip" choice when there is more than one package
    var canBeSkipped = alternatives.Count > 1;

    // Generate the window
    List<IGadget> layout = LayoutManager.CreateLayout("ChangePrefabVersionsDialog");
    Window win = layout[0] as Window;

    // Grab hooks to the various gadgets
    TableListBox tableList = win.FindGadget<TableListBox>("prefab_collection_version_selector_table_list_box", true);
    Button applyButton = win.FindGadget<Button>("apply_button", true);
    Button cancelButton = win.FindGadget<Button>("cancel_button", true);

    // Set some texts
    win.Title = Language.GetString("PrefabChangeVersionsTitle") + " - " + gameProject.name;

    var skipText = Language.GetString("PrefabChangeVersionSkipComboItem");
    var indentedInUseText = "   " + Language.GetString("PrefabChangeVersionItemInUse");

    var combos = new List<ComboBox>();
    foreach (SolbeTec.Resources.ExtensionsForGMProject.PackageAlternativeVersions pkg in alternatives)
    {
      // One filtered package with fewer than two versions aborts building the whole dialog.
      if (pkg.CollectionAlternatives.Length < 2)
      {
        throw new System.Exception("Two or more prefab collection versions expected");
      }

      string pkgId = pkg.PackageID;

      // Label
      Label nameLabel = new Label();
      nameLabel.StyleName = "label";
      nameLabel.Caption = pkgId;
      nameLabel.Height = GUIMeasurement.DpiPixels(24);

      ComboBox comboBox = new ComboBox();
      comboBox.Width = GUIMeasurement.DpiPixels(140);
      comboBox.Height = GUIMeasurement.DpiPixels(24);
      combos.Add(comboBox);

      var numAlts = pkg.CollectionAlternatives.Length;
      var numAltsInUse = pkg.CollectionAlternatives.Count(alt => alt.InUse);

      for (var i = 0; i < numAlts; i++)
      {
        // A null tag counts as skip, so the sole in-use version adds no command. When two or more
        // versions are in use, every item is tagged and picking any of them relinks all uses to
        // that version.
        var alt = pkg.CollectionAlternatives[i];

        var altVer = alt.Version;

        // We don't want to do anything if there is only one alternative in use and it is selected.
        var tag = (alt.InUse && numAltsInUse == 1)
          ? null
          : ((string PackageId, string version)?)(pkgId,altVer);

        var inUseText = alt.InUse ? indentedInUseText : string.Empty;

        comboBox.AddItem(new Label(altVer + inUseText) { FontSize = 8, Tag = tag });
      }

      if (canBeSkipped)
      {
        // The skip item is appended after the versions, so the default selection of index Length -
        // 1 is always the last version and never skip.
        comboBox.AddItem(new Label(skipText) { FontSize = 8, Tag = ((string, string)?)null });
      }

      // By default we want the latest version
      comboBox.SelectionListBox.SelectListItem(pkg.CollectionAlternatives.Length - 1);

      GUIBase[] columns = new GUIBase[] { nameLabel, comboBox };
      GridLayout[] sizes = new GridLayout[] { GridLayout.DpiPixels(300), GridLayout.DpiPixels(100) };
      tableList.AddRow(columns, sizes);
    }

    // Stop this being a "user select which package to load" table
    tableList.HighlightSelected = false;
    tableList.EnableMouseOverHiglighting = false;

    // combos follows the sorted alternatives order, one combo per package.
    applyButton.OnButtonClick.DoEveryTime(() => OnApplyButtonClick(win, gameProject, combos));
    cancelButton.OnButtonClick.DoEveryTime(() => win.Close(eWindowCloseReason.Programmatic));

    IDE.WindowManager.AddWindow(win, false, false, -1);
    IDE.WindowManager.SetFocus(win, true);

    return win;
  }
  
  // == Supporting methods ==

  public static void SaveProjectThenDo(SolbeTec.Resources.GMProject gameProject, System.Action<bool> continuation)
  {
    // We need to save the project as we might not be able to detect version
    // changes in libs that were not saved.
    if (gameProject.isDirty)
    {
      IDE.SaveProjectIncremental((bool _success, System.Exception _serialiseException) => {
        continuation(_success);
      });
    }
    else
    {
      continuation(true);
    }
  }

  /// <summary>
  /// Null means either the skip item or the sole in-use version.
  /// </summary>
  static bool TagIsSkip(object tag) => tag == null;

  static void OnApplyButtonClick(SolbeTec.GUI.Gadgets.Window dialogWindow, SolbeTec.Resources.GMProject gameProject, List<ComboBox> combos)
  {
    // --- We're going to transform the UI selections as follows ---

    // Tags will either be of type (string, string) or will be null. In the case of being null it represents a
    // situation where the "skip" option was selected and we need to ignore the entry. The remaining types will be
    // of (pkgId, desiredVersionId) which are the parameters that need to be passed to the change link command.

    // Perform the transformations outlined above
    List<(string, string)> mappings = combos
      .Select(comboBox => comboBox.SelectedItem.Tag)
      .Where(tagObject => !TagIsSkip(tagObject))
      .Select(tag => ((string, string))tag)
      .ToList();

    // Prepare some variables
    var name = gameProject.name;
    var pathToGameProjectFolder = gameProject.pathToProjectFolder;

    // Generate the list of commands that will be run
    var commands = CommandsForApplyingVersionChangesToProject(name, pathToGameProjectFolder, mappings).ToList();

    // If the sequence was empty, then notify and exit without doing anything.
    if (commands.Any() == false)
    {
      // Nothing to change, so the dialog stays open and no save or close happens.
      ConfirmDialog.ShowDialog("MessageDialog",
        _result => { },
        "PrefabChangeVersionsNoItemsToDo", "PrefabChangeVersionsTitle");

      return;
    }
    
    ConfirmDialog.ShowDialog("YesNoDialog", result =>
    {
      // Don't close the window unless it was a "yes"
      if (result != ConfirmDialog.eResult.ConfirmYes) return;
      
      // Close the input window (because the user has committed to doing this now)
      dialogWindow.Close(eWindowCloseReason.Programmatic);

      // The save must finish before the project closes, and a failed save stops everything before
      // disk is touched.
      SaveProjectThenDo(gameProject, success =>
      {
        // --- Close the project, and then start making edits to the disk ---
        if (success)
        {
          CloseProjectAndStartProcessing(commands);
        }
        else
        {
          ConfirmDialog.ShowDialog("MessageDialog", _result =>
          {
            // We're done, this dialog has no more use
            dialogWindow.Close(eWindowCloseReason.Programmatic);
          }, "PrefabChangeVersionsSaveFailed", "PrefabChangeVersionsTitle");
        }
      });
    }, "PrefabChangeVersionsConfirm", "Dialog_Confirm");
  }

  static void CloseProjectAndStartProcessing(List<IExecutableCommand> commands)
  {
    // Disk edits start only once the project has closed. They run on a pool thread so the GUI
    // keeps drawing progress.
    IDE.CloseProject(() =>
    {
      // Kick off the long task of changing links.
      Task.Run(async () =>
      {
        // Set when a command throws; the runner has undone the commands before it by then.
        Exception failure = null;
        try
        {
          Runner.RunSequence(commands, Runner.StandardTraceAction, (value, total) =>
            {
              // This method is called from a non-GUI thread; deferring to GUI thread makes
              // the progress update visually work.
              WindowManager.DoNowIfOnMainThreadOrDefer(() =>
              {
                // Dividing by total + 1 keeps the bar below full until the finally block sets 1.0,
                // e.g. 3 of 4 gives 0.6. It also avoids dividing by zero when total is 0.
                var pc = (float)value / (total + 1);
                IDE.WindowManager.UpdateProgressBar("Links", pc, true);
              });
            });
        }
        catch (Exception e)
        {
          failure = e;
        }
        finally
        {
          // Finish the progress bar and report completion, or the failure.
          WindowManager.DoNowIfOnMainThreadOrDefer(() =>
          {
            IDE.WindowManager.UpdateProgressBar("Links", 1.0f, true);
            ConfirmDialog.ShowDialog("MessageDialog", _result => { Command.execute("close_project_ss"); },
              failure == null ? "PrefabChangeVersionsChangesComplete" : "PrefabChangeVersionsChangesFailed", "PrefabChangeVersionsTitle",
              null, true, -1, failure == null ? null : new[] { failure.Message });
          });
        }
      });
    }, true);
  }
  
  /// <summary>
  /// Creates a collection of commands for applying changes to a project.
  /// <p>Calling this alone will have no effect on any game project; the returned
  ///  list of commands must be executed by the caller.
  /// </p>
  /// </summary>
  /// <param name="yypFileName">The base name of the game project without the directory (i.e. .yyp filename
  /// without the extension)</param>
  /// <param name="pathToGameProjectFolder">The path to the project folder; the .yyp file is located in
  /// <code>pathToGameProjectFolder + "/" + yypFileName + ".yyp"</code></param>
  /// <param name="mappings">Considered a list of (pkgId, desiredVersionId) tuples</param>
  /// <returns>List of commands to execute (sequentially) that will apply the changes.</returns>
  public static IEnumerable<IExecutableCommand> CommandsForApplyingVersionChangesToProject(string yypFileName,
    string pathToGameProjectFolder, List<(string pkgId, string desiredVersionId)> mappings)
  {
    // This is an iterator: nothing, including the timestamp, is evaluated until it is enumerated.
    // No mappings yields no commands, so there is no copy and no backup.
    if (mappings.Count == 0)
    {
    }
    else
    {
      // One stamp is shared by the temp and backup names, e.g. ".../Game" gives
      // ".../temp_Game_<stamp>" and ".../Game_backup_<stamp>".
      var datestamp = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss");
      var projectFolderName = FileIO.GetFileName(pathToGameProjectFolder);
      var tempProjectFolderPath = FileIO.FolderName(pathToGameProjectFolder) + "/temp_" +
                                  projectFolderName + "_" + datestamp;

      // Link changes edit only this copy, and the original folder is not moved until every change
      // command has run.
      yield return FileIOCommand.CopyFolderWithUnwind(pathToGameProjectFolder, tempProjectFolderPath);

      foreach (var mapping in mappings)
      {
        var (pkgId, desiredVersionId) = mapping;

        yield return ChangeLinksCommand(tempProjectFolderPath + "/" + yypFileName + ".yyp", pkgId, desiredVersionId);
      }

      var backup = pathToGameProjectFolder + "_backup_" + datestamp;

      // The original must be moved aside first to free its path for the copy.
      yield return ExecutableCommand.Of(() => $"Renaming original project folder from '{pathToGameProjectFolder}' to '{backup}'.",
        () => FileIO.MoveFolder(pathToGameProjectFolder, backup));
      yield return ExecutableCommand.Of(() => $"Renaming temporary project folder from '{tempProjectFolderPath}' to '{pathToGameProjectFolder}'.",
        () => FileIO.MoveFolder(tempProjectFolderPath, pathToGameProjectFolder));
    }
  }

  /// <summary>Create a command to perform a link change</summary>
  /// <param name="yypPath">Path to the .yyp file</param>
  /// <param name="packageId">Package ID.</param>
  /// <param name="desiredVersionNumber">Desired version string.</param>
  public static IExecutableCommand ChangeLinksCommand(string yypPath, string packageId,
    string desiredVersionNumber)
  {
    return ExecutableCommand.Of(
      () => $"Change links: All {packageId} to {desiredVersionNumber}", () =>
      {
        var prefabCentralPaths = ProjectInfo.PrefabCentralPaths;
        // The term joins id and version with a hyphen, e.g. "ui_kit" and "1.2.0" give
        // "ui_kit-1.2.0".
        var findsTerm = packageId + "-" + desiredVersionNumber;
        var (success, linksChanges) =
          ChangeLinkApplicator.ApplyLinkChange(yypPath, prefabCentralPaths, packageId, findsTerm);

        Trace.WriteLine($"Applied link change for {packageId} to {desiredVersionNumber} in {linksChanges} places. Success: {success}.");
    
        // Report failures
        if (!success)
        {
          // The failure must throw for the runner to see it, because ApplyLinkChange only reports
          // it through the success flag.
          throw new Exception($"Failed to apply link changes for {packageId} to {desiredVersionNumber}.");
        }
      });
  }
}
