/*
 * Tests the change-versions, deprecated-versions and missing-links dialogs against a small game
 * project built with TestData, asserting on the text dumps and on the files left on disk. Helpers
 * write obj_player with reference JSON made by Ref, put archived collections into a package store,
 * and either drive the host with console scripts or start it in this process through InHost.
 * InHost feeds a Script reader whose first ReadLine runs a setup action, here opening the
 * deprecation dialog, before any scripted line. Because InHost clears the shared
 * WindowManager.Open list and resets the working directory, these tests are kept off parallel
 * threads.
 */
using System.Text.RegularExpressions;
using IdeHost;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.PrefabPlugin;

namespace PrefabPlugin.Tests;

// Some tests run the host in this process (Start.Run): nothing else may run beside them.
[CollectionDefinition(nameof(VersionDialogTests), DisableParallelization = true)]
public class VersionDialogHost
{
}

/// <summary>
/// Joins the collection defined above, whose DisableParallelization keeps other tests from running
/// beside the in-process host.
/// </summary>
[Collection(nameof(VersionDialogTests))]
public class VersionDialogTests
{
    /// <summary>
    /// Builds one JSON property such as "a":{"name":"obj_x","path":"objects/obj_x/obj_x.yy"};
    /// ",\"link\":..." is added only when _link is not null. The missing-links test uses a null
    /// link for spr_none, which the report then lists as a game resource rather than a prefab one.
    /// </summary>
    static string Ref(string _key, string _name, string _link) =>
        $"\"{_key}\":{{\"name\":\"{_name}\",\"path\":\"objects/{_name}/{_name}.yy\"" + (_link == null ? "" : $",\"link\":\"{_link}\"") + "}";

    /// <summary>The game with obj_player, whose .yy holds _refs; _extra goes into the .yyp.</summary>
    static void Player(TestData _data, string _refs, string _extra = "")
    {
        _data.Game("{\"id\":{\"name\":\"obj_player\",\"path\":\"objects/obj_player/obj_player.yy\"}}", _extra);
        // _refs is spliced in after eventList, so it must be comma-joined properties with no
        // trailing comma, which is what Ref and its joins produce.
        _data.Write("Game/objects/obj_player/obj_player.yy", "{\"resourceType\":\"GMObject\",\"%Name\":\"obj_player\",\"tags\":[],\"eventList\":[]," + _refs + "}");
    }

    static string Read(TestData _data, string _file) => File.ReadAllText(_data.Path(_file));

    /// <summary>Puts collection _id-1.0.0 into the package store as a .yymps of package "pkg" (a broken archive when _broken).</summary>
    static void Stored(TestData _data, string _id, bool _broken = false)
    {
        // Collection returns the generated collection name; it names the archive in the store and,
        // in the broken case, the .yymps file that is overwritten.
        string name = _data.Collection(_id, "1.0.0", _id, "a", "obj_circle:GMObject:");
        _data.Archive(name, "store/pkg");
        // The tests later replace this package list with "not json" to make a reinstall throw
        // after the dialog has opened.
        _data.Write("store/pkg/package.json", "{\"name\":\"pkg\",\"displayName\":\"Pkg\",\"dependencies\":[]}");
        if (_broken)
        {
            _data.Write("store/pkg/" + name + ".yymps", "not a zip");
        }
    }

    /// <summary>Runs the host in this process: _first runs on its main thread before the console lines.</summary>
    internal static string InHost(TestData _data, Action<TextWriter> _first, params string[] _lines)
    {
        // One writer collects both the host's console output and what _first writes, so "applied"
        // and "cancelled" lines land in the same transcript as the dumps.
        var output = new StringWriter();
        // The working directory is restored in finally even when Start.Run throws, so a run that
        // changes it cannot affect how later tests resolve relative paths.
        string cwd = Directory.GetCurrentDirectory();
        // Windows left in the shared list by an earlier in-process run are cleared under the same
        // lock so this run's dumps show only its own windows.
        lock (WindowManager.Open) WindowManager.Open.Clear();
        Host.TakeLog();
        try
        {
            // The lambda closes over output, so dialog callbacks invoked during the run write into
            // the transcript this method returns.
            Start.Run(_data.Path("settings.json"), typeof(EntryPoint), new Script(() => _first(output), _lines), output);
        }
        finally
        {
            Directory.SetCurrentDirectory(cwd);
        }
        return output.ToString();
    }

    /// <summary>
    /// Console input for the host: it hands out the queued lines one at a time.
    /// </summary>
    sealed class Script(Action _first, string[] _lines) : TextReader
    {
        readonly Queue<string> mLines = new(_lines);
        Action mFirst = _first;

        public override string ReadLine()
        {
            // The setup action runs on the first read only and is then dropped, so the dialog
            // opens once before the first scripted line is returned.
            mFirst?.Invoke();
            mFirst = null;
            // null is the TextReader end-of-input value, which ends the script once the queue is
            // empty.
            return mLines.Count > 0 ? mLines.Dequeue() : null;
        }
    }

    /// <summary>
    /// Opens the deprecation dialog for Game.yyp with two mappings: com.old to com.other or
    /// com.new, and com.fx to com.fx2. Apply writes "applied: com.old -&gt; com.new, ..." and
    /// cancel writes "cancelled", which the tests count; the com.old combo is expected to start on
    /// com.new.
    /// </summary>
    static Window Deprecations(TestData _data, TextWriter _w) => DeprecateVersionsManager.ShowDeprecateVersionsManagerDialog(_data.Path("Game/Game.yyp"),
        new() { ("com.old", new[] { "com.other", "com.new" }), ("com.fx", new[] { "com.fx2" }) },
        _pairs => _w.WriteLine("applied: " + string.Join(", ", _pairs.Select(p => p.originalPackageName + " -> " + p.newPackageName))),
        () => _w.WriteLine("cancelled"));

    /// <summary>
    /// Both obj_player's parentObjectId and a ForcedPrefabReferences entry in the .yyp link
    /// com.old-1.0.0, the two links counted on success. _ghostOrigin becomes obj_circle's
    /// yy.ghost.origin: valid JSON gives one ghost link to rewrite, while "not json" makes that
    /// step fail.
    /// </summary>
    static TestData DeprecationData(string _ghostOrigin)
    {
        var data = new TestData();
        data.Collection("com.old", "1.0.0", "Old", "a", "obj_circle:GMObject:");
        Player(data, Ref("parentObjectId", "obj_circle", "com.old-1.0.0"), ",\"ForcedPrefabReferences\":[{\"link\":\"com.old-1.0.0\"}]");
        data.Write("Game/objects/obj_circle/yy.ghost.origin", _ghostOrigin);
        return data;
    }

    [Fact]
    public void ChangeVersionsRelinksACopyAndSwapsItIn()
    {
        using var data = new TestData();
        foreach (var (id, v) in new[] { ("com.shapes", "1.0.0"), ("com.shapes", "2.0.0"), ("com.fx", "1.0.0"), ("com.fx", "1.5.0") })
        {
            data.Collection(id, v, id, "a", "obj_circle:GMObject:");
        }
        // com.shapes is linked from obj_player.yy and com.fx from the .yyp, so a change to either
        // package touches a different file.
        Player(data, Ref("parentObjectId", "obj_circle", "com.shapes-1.0.0"), ",\"ForcedPrefabReferences\":[{\"link\":\"com.fx-1.0.0\"}]");

        // pick names the combo's current text, then the option: com.fx starts on 1.5.0 and is set
        // to skip, leaving com.shapes to go from 1.0.0 to 2.0.0. Apply, Yes on the confirmation
        // and OK on the completion message follow.
        string output = data.Run("command show_change_collection_versions_dialog Game all", "pick 1.5.0 PrefabChangeVersionSkipComboItem", "show",
            "click apply_button", "show", "click button_yes", "show", "click button_ok", "show");

        Assert.Contains("Window \"PrefabChangeVersionsTitle - Game\"", output);
        Assert.Matches("Label \"com.fx\"\\s+ComboBox \"PrefabChangeVersionSkipComboItem\"\\s+options: 1.0.0   PrefabChangeVersionItemInUse \\| 1.5.0 \\| PrefabChangeVersionSkipComboItem", output);
        Assert.Matches("Label \"com.shapes\"\\s+ComboBox \"2.0.0\"", output);
        Assert.Contains("Button #apply_button \"Button_Apply\"", output);
        Assert.Contains("Label #message \"PrefabChangeVersionsConfirm\"", output);
        Assert.Contains("Applied link change for com.shapes to 2.0.0 in 1 places. Success: True.", output);
        Assert.DoesNotContain("Change links: All com.fx", output);
        Assert.Contains("log: progress Links 100 %", output);
        Assert.Contains("Label #message \"PrefabChangeVersionsChangesComplete\"", output);
        Assert.Equal(2, Regex.Matches(output, "log: project closed").Count);
        // After success exactly one backup of the original holds the old link, no temp copy
        // remains, and the live Game has the new link. The .yyp keeps com.fx-1.0.0 because fx was
        // skipped.
        var backup = Assert.Single(Directory.GetDirectories(data.Dir, "Game_backup_*"));
        Assert.Empty(Directory.GetDirectories(data.Dir, "temp_Game_*"));
        Assert.Contains("com.shapes-1.0.0", File.ReadAllText(backup + "/objects/obj_player/obj_player.yy"));
        Assert.Contains("com.shapes-2.0.0", Read(data, "Game/objects/obj_player/obj_player.yy"));
        Assert.Contains("com.fx-1.0.0", Read(data, "Game/Game.yyp"));
    }

    [Fact]
    public void ChangeVersionsOfOnePackageOffersNoSkipAndItsInUseVersionIsNoChange()
    {
        using var data = new TestData();
        data.Collection("com.shapes", "1.0.0", "S", "a", "obj_circle:GMObject:");
        data.Collection("com.shapes", "2.0.0", "S", "a", "obj_circle:GMObject:");
        Player(data, Ref("parentObjectId", "obj_circle", "com.shapes-1.0.0"));

        // one package: no skip; its in-use version is no change
        string output = data.Run("command show_change_collection_versions_dialog Game all", "pick 2.0.0 1.0.0   PrefabChangeVersionItemInUse",
            "click apply_button", "show");

        Assert.DoesNotContain("PrefabChangeVersionSkipComboItem", output);
        Assert.Contains("Label #message \"PrefabChangeVersionsNoItemsToDo\"", output);
        // The dialog is still open in the last dump and the project was never closed.
        Assert.Contains("Window \"PrefabChangeVersionsTitle - Game\"", output.Split("> show").Last());
        Assert.DoesNotContain("project closed", output);
    }

    [Fact]
    public void ChangeVersionsUndoesTheCopyWhenTheChosenVersionIsNoLongerInstalled()
    {
        using var data = new TestData();
        data.Collection("com.shapes", "1.0.0", "S", "a", "obj_circle:GMObject:");
        data.Collection("com.shapes", "2.0.0", "S", "a", "obj_circle:GMObject:");
        Player(data, Ref("parentObjectId", "obj_circle", "com.shapes-1.0.0"));
        string game = data.Path("Game");

        // 2.0.0 is chosen, then removed before the apply
        string output = data.RunPaused(new[] { "command show_change_collection_versions_dialog Game all", "show" },
            () => Directory.Delete(data.Path("prefabs/com.shapes-2.0.0"), true), "click apply_button", "click button_yes", "show").Replace("\r", "");

        Assert.Contains("ComboBox \"2.0.0\"", output);
        // The temp copy and the backup share one stamp, read from the copy log line so the test
        // can check that neither remains.
        var stamp = Regex.Match(output, "temp_Game_([0-9_]+)").Groups[1].Value;
        string temp = data.Path("temp_Game_" + stamp), backup = game + "_backup_" + stamp;
        // the progress lines come from the GUI thread and fall anywhere among the pool thread's steps
        Assert.Contains($"log: Copy folder '{game}' to '{temp}'\nlog: Change links: All com.shapes to 2.0.0\n" +
            "log: Applied link change for com.shapes to 2.0.0 in 0 places. Success: False.\n" +
            "log: Failed: Failed to apply link changes for com.shapes to 2.0.0.; undoing\n", Regex.Replace(output, "log: progress [^\n]*\n", ""));
        Assert.Contains("Label #message \"PrefabChangeVersionsChangesFailed Failed to apply link changes for com.shapes to 2.0.0.\"", output);
        Assert.DoesNotContain("PrefabChangeVersionsChangesComplete", output);
        // the copy was undone; the original was never touched
        Assert.False(Directory.Exists(temp));
        Assert.False(Directory.Exists(backup));
        Assert.Contains("com.shapes-1.0.0", Read(data, "Game/objects/obj_player/obj_player.yy"));
    }

    [Fact]
    public void DeprecatedVersionsApplyYesRewritesLinksAndGhostLinks()
    {
        using var data = DeprecationData("{\"link\":\"com.old-1.0.0\",\"path\":\"objects/obj_circle\"}");

        // The dialog is opened by the setup action before "show", then Apply and Yes are clicked
        // with dumps in between.
        string output = InHost(data, w => Deprecations(data, w), "show", "click apply_button", "show", "click button_yes", "show");

        Assert.Matches("Window \"DeprecatePrefabVersionsTitle - Game.yyp\"[\\s\\S]*Label \"com.old\"\\s+ComboBox \"com.new\"\\s+options: com.other \\| com.new", output);
        Assert.Contains("Label #message \"DeprecatePackageConfirm\"", output);
        // Two links are the parentObjectId and the .yyp entry; the one ghost link is obj_circle's
        // yy.ghost.origin.
        Assert.Contains("changed 2 link(s) and 1 ghost link(s). Success: True.", output);
        Assert.Contains("applied: com.old -> com.new, com.fx -> com.fx2", output);
        Assert.DoesNotContain("cancelled", output);
        // No dump after Yes contains the dialog title, so the dialog has closed.
        Assert.DoesNotContain("DeprecatePrefabVersionsTitle", output.Split("> click button_yes").Last());
        Assert.Contains("com.new-1.0.0", Read(data, "Game/objects/obj_player/obj_player.yy"));
        Assert.Contains("com.new-1.0.0", Read(data, "Game/Game.yyp"));
        Assert.Contains("com.new-1.0.0", Read(data, "Game/objects/obj_circle/yy.ghost.origin"));
    }

    [Fact]
    public void DeprecatedVersionsNoCancelOrClosingCancelOnce()
    {
        using var data = DeprecationData("{\"link\":\"com.old-1.0.0\",\"path\":\"objects/obj_circle\"}");

        // Three ways out: Cancel, Apply then No, and closing the window by its title. Each must
        // call the cancel callback exactly once, never apply, and leave no window open.
        foreach (var script in new[] { new[] { "click cancel_button" }, new[] { "click apply_button", "click button_no" }, new[] { "close DeprecatePrefabVersionsTitle - Game.yyp" } })
        {
            string output = InHost(data, w => Deprecations(data, w), script.Append("show").ToArray());

            Assert.Single(Regex.Matches(output, "cancelled"));
            Assert.DoesNotContain("applied", output);
            Assert.DoesNotContain("Window", output);
        }
        // The same data serves all three runs, so the old link surviving the loop shows that none
        // of them wrote anything.
        Assert.Contains("com.old-1.0.0", Read(data, "Game/objects/obj_player/obj_player.yy"));
    }

    [Fact]
    public void DeprecatedVersionsFailureShowsTheErrorAndCancelsPuttingBackWhatWasWritten()
    {
        using var data = DeprecationData("not json");

        string output = InHost(data, w => Deprecations(data, w), "click apply_button", "click button_yes", "show");

        Assert.Contains("Window \"Dialog_Error\"\n  Label #message \"DeprecatePrefabFailure\"", output.Replace("\r", ""));
        Assert.Contains("Failed to apply deprecation link changes for com.old -> com.new.", output);
        Assert.Single(Regex.Matches(output, "cancelled"));
        Assert.DoesNotContain("applied", output);
        // After the com.old failure nothing about com.fx appears, so processing stops at the first
        // failing mapping.
        Assert.DoesNotContain("com.fx", output.Split("> click button_yes").Last());
        // the links were rewritten before the ghost links failed, and are put back
        Assert.Contains("com.old-1.0.0", Read(data, "Game/objects/obj_player/obj_player.yy"));
        Assert.Contains("com.old-1.0.0", Read(data, "Game/Game.yyp"));
    }

    [Fact]
    public void MissingLinksReinstallsTheTickedPrefabsThenClosesTheProject()
    {
        using var data = new TestData();
        Stored(data, "com.gone");
        // Three references: one to a collection the store holds, one to com.lost, which it does
        // not, and one with no link at all.
        Player(data, Ref("a", "obj_circle", "com.gone-1.0.0") + "," + Ref("b", "obj_x", "com.lost-1.0.0") + "," + Ref("c", "spr_none", null));

        // No opening command is needed: the missing-links dialog is already up on load. Apply
        // stays disabled until the reinstall box is ticked.
        string output = data.Run("show", "click Try re-installing com.gone-1.0.0", "click apply_button", "show");

        // The report names the broken file, then indents one line per reference: the unlinked
        // spr_none under the Game key, the linked ones under the Prefab key with their link.
        string report = "Project_Load_Unlink_Breakage_List\\n\\n" + data.Path("Game/objects/obj_player/obj_player.yy") + "\\n" +
            "    Project_Load_Unlink_Breakage_Game spr_none objects/spr_none/spr_none.yy\\n" +
            "    Project_Load_Unlink_Breakage_Prefab obj_circle com.gone-1.0.0 objects/obj_circle/obj_circle.yy\\n" +
            "    Project_Load_Unlink_Breakage_Prefab obj_x com.lost-1.0.0 objects/obj_x/obj_x.yy\\n";
        Assert.Contains("MultiLineTextBox #missing_links_report_box \"" + report, output);
        Assert.Contains("CheckBox \"Try re-installing com.gone-1.0.0\" [ ]", output);
        // Only com.gone is offered for reinstall, since only it exists in the store.
        Assert.DoesNotContain("Try re-installing com.lost", output);
        Assert.Contains("Button #apply_button \"Button_Apply\" (disabled)", output);
        Assert.Contains("log: install com.gone-1.0.0: done", output);
        Assert.Contains("log: missing links: close", output);
        // A successful reinstall leaves the collection installed under prefabs/com.gone-1.0.0.
        Assert.True(File.Exists(data.Path("prefabs/com.gone-1.0.0/prefab.json")));
    }

    [Fact]
    public void MissingLinksLoadOptionFailuresAndTheYesNoForm()
    {
        using var data = new TestData();
        Stored(data, "com.gone", true);
        Player(data, Ref("a", "obj_circle", "com.gone-1.0.0"));

        // the load option unticks the reinstalls and Apply then loads
        string output = data.Run("click Try re-installing com.gone-1.0.0", "click load_ignoring_nulls_checkbox", "show", "click apply_button", "show");
        Assert.Contains("CheckBox \"Try re-installing com.gone-1.0.0\" [ ]", output);
        Assert.Contains("CheckBox #load_ignoring_nulls_checkbox \"MissingLinksDialog_LoadIgnoringLinks\" [x]", output);
        Assert.Contains("log: missing links: load", output);
        // the cleared link is saved at quit
        Assert.Contains("\"a\": null", Read(data, "Game/objects/obj_player/obj_player.yy"));
        // The project is rewritten so the next run finds the broken link again.
        Player(data, Ref("a", "obj_circle", "com.gone-1.0.0"));

        // a failed reinstall is listed, then the project closes
        output = data.Run("click Try re-installing com.gone-1.0.0", "click apply_button", "show", "click button_ok", "show");
        Assert.Contains("Label #message \"PrefabLib_ReinstallPrefab_Fail com.gone-1.0.0\"", output);
        // Nothing about the missing links is logged before OK is clicked.
        Assert.DoesNotContain("missing links", output.Split("> click button_ok")[0]);
        Assert.Contains("log: missing links: close", output);

        // so is a reinstall that throws: the store's package list turned unreadable after the dialog opened
        output = data.RunPaused(new[] { "click Try re-installing com.gone-1.0.0" }, () => data.Write("store/pkg/package.json", "not json"),
            "click apply_button", "show", "click button_ok", "show");
        Assert.Contains("Label #message \"PrefabLib_ReinstallPrefab_Fail com.gone-1.0.0\"", output);
        Assert.Contains("log: missing links: close", output);

        // nothing the store knows: a yes/no dialog; No closes
        Directory.Delete(data.Path("store"), true);
        output = data.Run("show", "click cancel_button", "show");
        Assert.Contains("Label #message_label \"Project_Load_Unlink_Resources_NullingOnly_Message\"", output);
        Assert.Contains("cell 0,1 (zero height)", output);
        Assert.Contains("cell 0,2 (zero height)", output);
        // Requiring "\n" straight after the label shows the Yes button is not marked disabled.
        Assert.Contains("Button #apply_button \"Button_Yes\"\n", output.Replace("\r", ""));
        Assert.Contains("Button #cancel_button \"Button_No\"", output);
        Assert.Contains("log: missing links: close", output);
    }
}
