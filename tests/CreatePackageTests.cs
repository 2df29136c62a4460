/*
 * Tests the create-package tab by driving the example host with console scripts through TestData,
 * then reading both its printed output and the .yymps archive it writes. Project and Res build a
 * small game on disk. Shows cuts the output into one snapshot per "show" command, and Dest narrows
 * a snapshot to the destination tree. Entries and PrefabJson open the exported zip. Script order
 * matters in every test, since each snapshot holds everything printed from its "show" up to the
 * next one.
 */
using System.IO.Compression;
using Newtonsoft.Json.Linq;

namespace PrefabPlugin.Tests;

public class CreatePackageTests
{
    /// <summary>
    /// A game with obj_door (folder Doors, using spr_hinge), spr_hinge (Doors), scr_util and the
    /// included file datafiles/sub/notes.txt; with _prefabJson it is a prefab project.
    /// </summary>
    static TestData Project(string _prefabJson = null)
    {
        // The spriteId reference from obj_door to spr_hinge is the link that the first test
        // expects to carry the sprite into the archive; scr_util has no folder and sits at the
        // root.
        var data = new TestData();
        string res = string.Join(",", Res(data, "obj_door", "GMObject", "Doors", ",\"spriteId\":{\"name\":\"spr_hinge\",\"path\":\"sprites/spr_hinge/spr_hinge.yy\"}"),
            Res(data, "spr_hinge", "GMSprite", "Doors"), Res(data, "scr_util", "GMScript", null));
        data.Write("Game/Game.yyp", "{\"resourceType\":\"GMProject\",\"name\":\"Game\",\"resources\":[" + res + "],\"Folders\":[{\"name\":\"Doors\",\"folderPath\":\"folders/Doors.yy\"}],\"IncludedFiles\":[{\"name\":\"notes.txt\",\"filePath\":\"datafiles/sub\"}]}");
        data.Write("Game/datafiles/sub/notes.txt", "hi");
        if (_prefabJson != null)
        {
            data.Write("Game/prefab.json", _prefabJson);
        }
        return data;
    }

    static string Res(TestData _data, string _name, string _kind, string _folder, string _extra = "")
    {
        // The folder comes from the kind: "GMObject" loses "GM", is lowercased and gets an "s",
        // giving "objects/obj_door/obj_door.yy"; "GMSprite" gives "sprites/..." and "GMScript"
        // gives "scripts/...".
        string path = _kind.Substring(2).ToLower() + "s/" + _name + "/" + _name + ".yy";
        // A null folder writes no parent member, as for scr_util; otherwise parent points at
        // folders/<folder>.yy, matching the Folders entry in Game.yyp.
        string parent = _folder == null ? "" : ",\"parent\":{\"name\":\"" + _folder + "\",\"path\":\"folders/" + _folder + ".yy\"}";
        // Every kind gets the same empty tags, eventList and frames arrays; _extra is pasted raw
        // before the closing brace, so it must start with a comma.
        _data.Write("Game/" + path, "{\"resourceType\":\"" + _kind + "\",\"name\":\"" + _name + "\",\"tags\":[],\"eventList\":[],\"frames\":[]" + parent + _extra + "}");
        // Returns the entry for the .yyp resources array, naming the same path that was just
        // written.
        return "{\"id\":{\"name\":\"" + _name + "\",\"path\":\"" + path + "\"}}";
    }

    /// <summary>
    /// Skip(1) drops whatever came before the first "&gt; show" echo, so index 0 is the first
    /// snapshot; each piece runs up to the next echo and so also holds the output of the commands
    /// in between.
    /// </summary>
    static string[] Shows(string _output) => _output.Split("> show").Skip(1).ToArray();

    /// <summary>
    /// Throws if the snapshot has no #dest_treeview, since IndexOf then gives -1; the text ends
    /// where the #button_add line after the tree begins.
    /// </summary>
    static string Dest(string _show) => _show.Substring(_show.IndexOf("#dest_treeview")).Split("#button_add")[0];

    static List<string> Entries(string _zip)
    {
        using var zip = ZipFile.OpenRead(_zip);
        // ToList reads the names before the using declaration disposes the archive.
        return zip.Entries.Select(e => e.FullName).ToList();
    }

    static JObject PrefabJson(string _zip)
    {
        using var zip = ZipFile.OpenRead(_zip);
        // GetEntry returns null when there is no root-level prefab.json, so an archive without one
        // fails here with a NullReferenceException.
        using var reader = new StreamReader(zip.GetEntry("prefab.json").Open());
        return JObject.Parse(reader.ReadToEnd());
    }

    [Fact]
    public void ExportWritesThePackageFromTheFieldsAndItRoundTripsIntoTheLibrary()
    {
        using var data = Project();
        string file = data.Path("com.t.doors-1.0.0.yymps");

        // Two more "show" commands follow the first: the second snapshot covers the save-dialog
        // answer and the export, the third the re-extraction into the prefab folder and the
        // refresh.
        string output = data.Run("event open_prefab_library", "command create_prefab_package", "show",
            "type display_name_textbox Door Kit", "type package_id_textbox com.t.doors", "type publisher_name_textbox Me",
            "node click obj_door", "click button_add", "click button_ok", "answer " + file, "show",
            "command ExtractPrefabFileToPrefabFolder " + file, "command refresh_prefabs", "show");

        string[] shows = Shows(output);
        Assert.Contains("TabItem \"Prefabs_CreatePackage\"", shows[0]);
        // Without a prefab.json the last version box reads 0, and the export later comes out as
        // 1.0.0; with no certificate file configured, signing is disabled.
        Assert.Contains("NumericTextBox #version_box_3 \"0\"", shows[0]);
        Assert.Contains("CheckBox #sign_check [ ] (disabled)", shows[0]);
        Assert.Contains("saved project", shows[1]);
        Assert.Contains("PACKAGEID=\"com.t.doors\" PACKAGENAME=\"Door Kit\" PACKAGEVERSION=\"1.0.0\"", shows[1]);
        Assert.Contains("Package_Local_SuccessMsg " + file, shows[1]);
        Assert.Contains("progress Export done", shows[1]);
        // A successful export closes the tab.
        Assert.DoesNotContain("TabItem", shows[1]);
        var meta = PrefabJson(file);
        Assert.Equal(("com.t.doors", "1.0.0", "Door Kit", "Me"), ((string)meta["PackageId"], (string)meta["Version"], (string)meta["DisplayName"], (string)meta["Author"]));
        var export = Assert.Single(meta["Exports"]);
        Assert.Equal(("obj_door", "Doors"), ((string)export["AssetName"], (string)export["FolderPath"]));
        // the sprite it uses goes along, unchosen resources stay out
        Assert.Contains("sprites/spr_hinge/spr_hinge.yy", Entries(file));
        Assert.DoesNotContain("scripts/scr_util/scr_util.yy", Entries(file));
        Assert.Contains("node 0 \"Door Kit\"", shows[2]);
    }

    [Fact]
    public void PrefabProjectPrefillsItsMetadataBumpsThePatchAndExportsDependencies()
    {
        // With Version 2.3.7 in prefab.json, the expected file name ends in 2.3.8: the patch
        // number gets one added while 2 and 3 stay.
        using var data = Project("{\"PackageId\":\"com.t.kit\",\"Version\":\"2.3.7\",\"DisplayName\":\"Kit\",\"Description\":\"All doors\",\"Author\":\"Ann\",\"Exports\":[{\"AssetName\":\"obj_door\",\"ResourceType\":\"GMObject\",\"DisplayName\":\"Door\",\"FolderPath\":\"Doors\",\"ImageFileName\":\"obj_door.png\",\"Dependencies\":[\"scr_util\"]}]}");
        string file = data.Path("com.t.kit-2.3.8.yymps");

        // The "show" between the OK click and the answer catches the pending save dialog with its
        // suggested path.
        string output = data.Run("command create_prefab_package", "show", "click button_ok", "show", "answer " + file, "show");

        string[] shows = Shows(output);
        foreach (var field in new[] { "display_name_textbox \"Kit\"", "package_id_textbox \"com.t.kit\"", "publisher_name_textbox \"Ann\"", "package_description \"All doors\"", "version_box_1 \"2\"", "version_box_2 \"3\"", "version_box_3 \"8\"" })
        {
            Assert.Contains(field, shows[0]);
        }
        Assert.Contains("obj_door", Dest(shows[0]));
        Assert.Contains("file dialog: save " + data.Path("prefabs/com.t.kit-2.3.8.yymps"), shows[1]);
        // scr_util is never chosen in the tab; it comes in through obj_door's Dependencies and is
        // written as its own export flagged IsDependency.
        Assert.Contains("PREFABASSETS=\"obj_door;scr_util\"", shows[2]);
        var exports = PrefabJson(file)["Exports"].ToDictionary(e => (string)e["AssetName"]);
        Assert.Equal("Door", (string)exports["obj_door"]["DisplayName"]);
        Assert.Equal(new[] { "scr_util" }, exports["obj_door"]["Dependencies"].Values<string>());
        Assert.True((bool)exports["scr_util"]["IsDependency"]);
        Assert.Contains("scripts/scr_util/scr_util.yy", Entries(file));
    }

    [Fact]
    public void OkNeedsNameAndFileSafeIdThenResources()
    {
        using var data = Project();

        // Three OK attempts: with no fields, with the id "com/t" that can't be a file name, and
        // with a valid id but no resources; the first two fail validation, the third fails for
        // lacking resources.
        string output = data.Run("command create_prefab_package", "click button_ok", "show", "click button_ok",
            "type display_name_textbox Kit", "type package_id_textbox com/t", "click button_ok", "show", "click button_ok",
            "type package_id_textbox com.t.kit", "click button_ok", "show");

        string[] shows = Shows(output);
        Assert.Contains("Package_Local_ValidationError", shows[0]);
        Assert.Contains("Package_Local_ValidationError", shows[1]);
        Assert.Contains("Marketplace_Package_ExportNoResources", shows[2]);
        Assert.DoesNotContain("Package_Local_ValidationError", shows[2]);
        // None of the attempts gets as far as the save dialog.
        Assert.DoesNotContain("file dialog", output);
    }

    [Fact]
    public void OneTabAtATimeAFailedExportKeepsItAndCancelClosesIt()
    {
        using var data = Project();

        // The second command must reuse the tab that the first opened with scr_util, and the
        // answered path lies in a folder that doesn't exist, so the export fails.
        string output = data.Run("command create_prefab_package_with_resources scr_util", "command create_prefab_package", "show",
            "type display_name_textbox Kit", "type package_id_textbox com.t.kit", "click button_ok", "answer " + data.Path("missing/kit.yymps"), "show",
            "click button_ok", "click button_cancel", "show");

        string[] shows = Shows(output);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(shows[0], "TabItem"));
        Assert.Contains("scr_util", Dest(shows[0]));
        Assert.Contains("Window \"Marketplace_Package_CreateError\"", shows[1]);
        Assert.Contains("TabItem", shows[1]);
        // The failed export still reports its progress as done and leaves the tab open; the second
        // OK followed by Cancel then closes it.
        Assert.Contains("progress Export done", shows[1]);
        Assert.DoesNotContain("TabItem", shows[2]);
    }

    [Fact]
    public void SigningIsOpenWhenTheCertificateFileExists()
    {
        using var data = Project();
        data.Write("user/cert.pem", "pem");
        data.Write("user/preferences.json", "{\"machine.Certificates\":{\"CertificateFile\":\"" + data.Path("user/cert.pem") + "\"}}");

        // The trailing newline proves the checkbox line has no "(disabled)" suffix once the
        // certificate file named in preferences exists.
        Assert.Contains("CheckBox #sign_check [ ]\n", data.Run("command create_prefab_package", "show"));
    }

    [Fact]
    public void NothingOpensWithoutThePrefabBuilderFeature()
    {
        // Only the library feature, without prefab-builder.
        using var data = new TestData("\"prefab-library\"");

        string output = data.Run("command create_prefab_package", "show");

        Assert.DoesNotContain("Prefabs_CreatePackage", output);
        Assert.Contains("result: null", output);
        Assert.DoesNotContain("error", output);
        // Run appends standard error after standard output, so ending on the unload line also
        // means nothing went to standard error.
        Assert.EndsWith("log: plug-in unloaded: PrefabPlugin\n", output);
    }

    [Fact]
    public void AddTakesAncestorsAndChildrenRemoveTakesChildren()
    {
        using var data = Project();

        // Six snapshots, each read through Dest below; each add or remove works on the tree left
        // by the previous steps.
        string output = data.Run("command create_prefab_package", "node click spr_hinge", "click button_add", "show",
            "node dblclick notes.txt", "drag scr_util", "show",
            "node click #dest_treeview Doors", "click button_remove", "show",
            "drag #dest_treeview scr_util", "node dblclick #dest_treeview notes.txt", "show",
            "node click Doors", "click button_add", "show", "click button_remove_all", "show");

        string[] dest = Shows(output).Select(Dest).ToArray();
        // Adding spr_hinge brings its ancestor folder Doors but not its sibling obj_door.
        Assert.Contains("\"Doors\"", dest[0]);
        Assert.Contains("\"spr_hinge\"", dest[0]);
        Assert.DoesNotContain("obj_door", dest[0]);
        // Double-clicking notes.txt adds it together with its folder sub, and dragging scr_util
        // adds it too.
        Assert.Contains("\"sub\"", dest[1]);
        Assert.Contains("\"notes.txt\"", dest[1]);
        Assert.Contains("\"scr_util\"", dest[1]);
        // Removing Doors takes its child spr_hinge with it.
        Assert.DoesNotContain("Doors", dest[2]);
        Assert.DoesNotContain("spr_hinge", dest[2]);
        Assert.Contains("\"scr_util\"", dest[2]);
        // After scr_util is dragged back out and notes.txt is double-clicked in the destination,
        // no quoted node name is left.
        Assert.DoesNotContain("\"", dest[3]);
        // Adding the folder Doors brings both its children.
        Assert.Contains("\"obj_door\"", dest[4]);
        Assert.Contains("\"spr_hinge\"", dest[4]);
        Assert.DoesNotContain("\"", dest[5]);
        // With nothing left to remove, the remove-all button is disabled.
        Assert.Contains("Button #button_remove_all (disabled)", Shows(output)[5]);
    }
}
