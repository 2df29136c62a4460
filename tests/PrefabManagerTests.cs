/*
 * Tests the prefab manager: it extracts bundled .yymps archives at start, shows error rows for
 * damaged archives, registers room effects, handles package update and uninstall, and exposes
 * command functions that find, list and extract archives. The helpers build inputs: Yymps archives
 * a one-object collection, Package writes a package.json with optional dependencies, and Room and
 * RoomRes give a room with one effect layer and its project entry. Each test lays files out under
 * TestData, runs a host script, and then checks the printed log lines and the file system.
 */
using System.Text.RegularExpressions;
using SolbeTec.Plugins.PrefabPlugin;

namespace PrefabPlugin.Tests;

public class PrefabManagerTests
{
    /// <summary>A .yymps archive of a one-object collection, written into _dir; returns its path.</summary>
    static string Yymps(TestData _data, string _dir, string _id, string _displayName, string _object)
    {
        // Collection builds the collection with its one object at the top level, and Archive packs
        // it into _dir, returning the archive path.
        return _data.Archive(_data.Collection(_id, "1.0.0", _displayName, "Tester", _object + ":GMObject:"), _dir);
    }

    /// <summary>A package folder (package.json) at _dir, for the store or for `package update`.</summary>
    static void Package(TestData _data, string _dir, string _name, string _displayName, string _dependencies = "")
    {
        // _dependencies is pasted raw into the JSON array, so callers pass already-quoted names
        // such as "\"com.dep\"".
        _data.Write(_dir + "/package.json", "{\"name\":\"" + _name + "\",\"displayName\":\"" + _displayName + "\",\"dependencies\":[" + _dependencies + "]}");
    }

    /// <summary>
    /// The layer's effectType names the effect in use. The tests below expect "_effect_glow" to
    /// count as using the maker's gm_effect_glow collection.
    /// </summary>
    static string Room(string _effectType) => "{\"resourceType\":\"GMRoom\",\"%Name\":\"rm_a\",\"layers\":[{\"name\":\"fx\",\"resourceType\":\"GMRLayer\",\"effectType\":\"" + _effectType + "\"}]}";

    const string RoomRes = "{\"id\":{\"name\":\"rm_a\",\"path\":\"rooms/rm_a/rm_a.yy\"}}";

    [Fact]
    public void BundledArchivesExtractOnceAtStart()
    {
        using var data = new TestData();
        // Only archives in a subfolder of gm-ide-prefabs are bundled, so the archive written
        // straight into that folder stays unextracted.
        Yymps(data, "packages/gm-ide-prefabs/core", "com.t.a", "A", "obj_a");
        Yymps(data, "packages/gm-ide-prefabs/core", "com.t.b", "B", "obj_b");
        Yymps(data, "packages/gm-ide-prefabs", "com.t.top", "Top", "obj_top");
        // A file in an already installed folder proves that the folder is skipped rather than
        // extracted again.
        data.Write("prefabs/com.t.b-1.0.0/old.txt", "kept");

        string output = data.Run("show");

        Assert.True(File.Exists(data.Path("prefabs/com.t.a-1.0.0/objects/obj_a/obj_a.yy")));
        // an installed folder is skipped; an archive not in a subfolder is not bundled
        Assert.Equal(new[] { "old.txt" }, Directory.GetFiles(data.Path("prefabs/com.t.b-1.0.0")).Select(Path.GetFileName));
        Assert.False(Directory.Exists(data.Path("prefabs/com.t.top-1.0.0")));
        // Matching "rror" catches both "Error" and "error".
        Assert.DoesNotContain("rror", output);
    }

    [Fact]
    public void WithoutTheLibraryFeatureNothingIsExtracted()
    {
        // Given only this argument, the library feature is off: nothing is extracted and the
        // plug-in unloads itself.
        using var data = new TestData("\"prefab-builder\"");
        Yymps(data, "packages/gm-ide-prefabs/core", "com.t.a", "A", "obj_a");

        string output = data.Run("show");

        Assert.False(Directory.Exists(data.Path("prefabs/com.t.a-1.0.0")));
        Assert.DoesNotContain("error", output);
        Assert.EndsWith("log: plug-in unloaded: PrefabPlugin\n", output);
    }

    [Fact]
    public void DamagedArchivesShowOneErrorRowPerPrefab()
    {
        using var data = new TestData();
        data.Write("packages/gm-ide-prefabs/core/com.t.bad-1.0.0.yymps", "not a zip");
        data.Write("packages/gm-ide-prefabs/core/com.t.worse-1.0.0.yymps", "not a zip either");

        // The command re-extracts from a missing path under the same id, so the existing error row
        // for com.t.bad is updated in place. The close button then removes the details.
        string output = data.Run("show", "command ExtractPrefabFileToPrefabFolder missing/com.t.bad-1.0.0.yymps", "show", "click button_close", "show");

        var shows = output.Split("> show");
        Assert.Contains("Label #com.t.worse-1.0.0", shows[1]);
        Assert.Contains("Label #com.t.bad-1.0.0", shows[1]);
        Assert.DoesNotMatch("Label #com.t.bad-1.0.0 .*missing", shows[1]);
        // the repeat replaces the row's text
        Assert.Single(Regex.Matches(shows[2], "Label #com.t.bad-1.0.0 .*missing/com.t.bad"));
        // Still two labels: the repeat does not add a third row.
        Assert.Equal(2, Regex.Matches(shows[2], "Label #").Count);
        Assert.DoesNotContain("details_stack", shows[3]);
    }

    [Fact]
    public void RoomEffectsRegisterAtStartAndOnLoadAndDropAfterUninstall()
    {
        using var data = new TestData();
        data.Collection(TestData.MakerIdPrefix + "gm_effect_glow", "1.0.0", "Glow", "Tester", "obj_glow:GMObject:");
        // Glow is both installed and in the store package, while Tint exists only under src, so it
        // can arrive only through package update.
        Package(data, "store/com.fx", "com.fx", "Glow");
        Yymps(data, "store/com.fx", TestData.MakerIdPrefix + "gm_effect_glow", "Glow", "obj_glow");
        data.Collection(TestData.MakerIdPrefix + "gm_effect_glow", "1.0.0", "Glow", "Tester", "obj_glow:GMObject:");
        Package(data, "src/tint", "com.tint", "Tint");
        Yymps(data, "src/tint", TestData.MakerIdPrefix + "gm_filter_tint", "Tint", "obj_tint");

        string output = data.Run("show", "event open_prefab_library", "package update src/tint", "show", "package uninstall com.fx", "show");

        var shows = output.Split("> show");
        // shows[1] covers start-up up to the first show, which is where Glow must already be
        // registered.
        Assert.Contains("room effect loaded: _effect_glow", shows[1]);
        Assert.Contains("room effect loaded: _filter_tint", shows[2]);
        Assert.Contains("room effect dropped: _effect_glow", shows[3]);
        Assert.DoesNotContain("dropped: _filter_tint", output);
    }

    [Fact]
    public void PackageUpdateExtractsDependenciesFirstOverOlderFolders()
    {
        using var data = new TestData();
        Package(data, "store/com.dep", "com.dep", "Dep");
        // Both packages carry com.t.shared. Dependencies are extracted first and main is extracted
        // over them, so only main's display name should survive.
        Yymps(data, "store/com.dep", "com.t.shared", "Shared From Dep", "obj_s");
        Yymps(data, "store/com.dep", "com.t.dep", "Dep", "obj_d");
        Package(data, "src/main", "com.main", "Main", "\"com.dep\"");
        Yymps(data, "src/main", "com.t.shared", "Shared From Main", "obj_s");
        // Placed in a subfolder, so the search for archives within the package must recurse.
        Yymps(data, "src/main/sub", "com.t.main", "Main", "obj_main");
        // the installed build of the same version, already shown by the library
        data.Collection("com.t.main", "1.0.0", "Main", "Tester", "obj_old:GMObject:");
        data.Write("prefabs/com.t.main-1.0.0/stale.txt", "old version");

        string output = data.Run("event open_prefab_library", "node click Main", "show", "package update src/main", "show",
            "command refresh_prefabs", "node click Main", "show");

        string[] shows = output.Split("> show");
        // Before the refresh the library still shows the old build's content.
        Assert.Contains("item \"obj_old\"", shows[1]);
        Assert.Contains("node 0 \"Dep\"", shows[2]);
        Assert.Contains("node 0 \"Shared From Main\"", shows[2]);
        Assert.DoesNotContain("Shared From Dep", output);
        Assert.True(File.Exists(data.Path("prefabs/com.t.dep-1.0.0/objects/obj_d/obj_d.yy")));
        Assert.False(File.Exists(data.Path("prefabs/com.t.main-1.0.0/stale.txt")));
        // the new build's content, read anew
        Assert.Contains("item \"obj_main\"", shows[3]);
        Assert.DoesNotContain("item \"obj_old\"", shows[3]);
    }

    [Fact]
    public void UninstallIsRefusedWhilePrefabsAreInUse()
    {
        using var data = new TestData();
        // The forced reference holds com.t.used, and the room's glow layer holds the effect
        // collection, so both uninstalls must be refused.
        data.Game(RoomRes, ",\"ForcedPrefabReferences\":[{\"link\":\"com.t.used-1.0.0\"}]");
        data.Write("Game/rooms/rm_a/rm_a.yy", Room("_effect_glow"));
        Package(data, "store/com.fx", "com.fx", "Glow");
        Yymps(data, "store/com.fx", TestData.MakerIdPrefix + "gm_effect_glow", "Glow", "obj_glow");
        Package(data, "store/com.used", "com.used", "Used");
        Yymps(data, "store/com.used", "com.t.used", "Used", "obj_used");
        data.Collection("com.t.used", "1.0.0", "Used", "Tester", "obj_used:GMObject:");
        data.Collection(TestData.MakerIdPrefix + "gm_effect_glow", "1.0.0", "Glow", "Tester", "obj_glow:GMObject:");

        // a second manager deactivates itself, so each refusal warns once
        string output = data.Run("event ide_loaded", "package uninstall com.fx", "package uninstall com.used", "show");

        Assert.Contains("package uninstall refused: com.fx", output);
        Assert.Contains("package uninstall refused: com.used", output);
        Assert.Single(Regex.Matches(output, "PrefabLibrary_PrefabInUse Glow"));
        Assert.Single(Regex.Matches(output, "PrefabLibrary_PrefabInUse Used"));
        Assert.True(Directory.Exists(data.Path("prefabs/" + TestData.MakerIdPrefix + "gm_effect_glow-1.0.0")));
        Assert.True(Directory.Exists(data.Path("prefabs/com.t.used-1.0.0")));
        Assert.True(Directory.Exists(data.Path("store/com.used")));

        // disposing a deactivated second manager leaves the live one's hooks
        output = VersionDialogTests.InHost(data, _ =>
        {
            var second = new PrefabManagerModule();
            // InHost runs this callback inside the live host, so the second manager is built
            // against the same window manager as the first.
            second.Initialise(new SolbeTec.Plugins.ModulePackage { WindowManager = SolbeTec.IDE.WindowManager, Params = Array.Empty<object>() });
            second.Dispose();
        }, "package uninstall com.used", "show");
        Assert.Contains("package uninstall refused: com.used", output);

        // with no project open, nothing holds them
        output = data.Run("command close_project_ss", "package uninstall com.used", "show");
        Assert.Contains("prefab uninstalled: com.t.used-1.0.0", output);
        Assert.False(Directory.Exists(data.Path("prefabs/com.t.used-1.0.0")));
    }

    [Fact]
    public void UninstallRemovesFoldersNotInUseAndDropsFavourites()
    {
        using var data = new TestData();
        // The game forces only com.t.kept. Main depends on Kept and Free, so uninstalling Main
        // removes Main and the now unused Free, and keeps Kept.
        data.Game("", ",\"ForcedPrefabReferences\":[{\"link\":\"com.t.kept-1.0.0\"}]");
        Package(data, "store/com.main", "com.main", "Main", "\"com.kept\",\"com.free\"");
        Yymps(data, "store/com.main", "com.t.main", "Main", "obj_main");
        data.Collection("com.t.main", "1.0.0", "Main", "Tester", "obj_main:GMObject:");
        Package(data, "store/com.kept", "com.kept", "Kept");
        Yymps(data, "store/com.kept", "com.t.kept", "Kept", "obj_kept");
        data.Collection("com.t.kept", "1.0.0", "Kept", "Tester", "obj_kept:GMObject:");
        Package(data, "store/com.free", "com.free", "Free");
        Yymps(data, "store/com.free", "com.t.free", "Free", "obj_free");
        data.Collection("com.t.free", "1.0.0", "Free", "Tester", "obj_free:GMObject:");
        // "Mainly/obj_m/" shares the "Main" prefix, so only favourites under the removed
        // collection's own name may be dropped.
        data.Write("user/prefab_user_settings.json", "{\"Favourites\":[\"Main/obj_main/\",\"Mainly/obj_m/\"]}");

        string output = data.Run("event open_prefab_library", "show", "package uninstall com.main", "show");

        string after = output.Split("> package uninstall").Last();
        Assert.Contains("prefab uninstalled: com.t.main-1.0.0", after);
        Assert.Contains("prefab uninstalled: com.t.free-1.0.0", after);
        Assert.DoesNotContain("prefab uninstalled: com.t.kept", after);
        Assert.DoesNotContain("node 0 \"Main\"", after);
        Assert.Contains("node 0 \"Kept\"", after);
        Assert.False(Directory.Exists(data.Path("prefabs/com.t.main-1.0.0")));
        Assert.False(Directory.Exists(data.Path("prefabs/com.t.free-1.0.0")));
        Assert.True(Directory.Exists(data.Path("prefabs/com.t.kept-1.0.0")));
        string favourites = File.ReadAllText(data.Path("user/prefab_user_settings.json"));
        Assert.DoesNotContain("Main/obj_main/", favourites);
        Assert.Contains("Mainly/obj_m/", favourites);
    }

    [Fact]
    public void FunctionsFindAndExtractArchives()
    {
        using var data = new TestData();
        Yymps(data, "packages/tools/x", "com.t.a", "A", "obj_a");
        Yymps(data, "packages/tools/y", "com.t.b", "B", "obj_b");
        // An installed folder for com.t.b does not keep its archive out of the bundled list.
        data.Write("prefabs/com.t.b-1.0.0/old.txt", "installed");
        Package(data, "store/com.p", "com.p", "P");
        Yymps(data, "store/com.p/deep", "com.t.p", "P", "obj_p");

        // The bundled list returns relative "./" paths and the package search returns absolute
        // ones. Extracting with a target folder writes there and not into prefabs.
        string output = data.Run("command GetBundledIDEPrefabs tools", "command FindPrefabFilesInPackage com.p",
            "command ExtractPrefabFileToPrefabFolder packages/tools/x/com.t.a-1.0.0.yymps cache");

        Assert.Contains("result: [./packages/tools/x/com.t.a-1.0.0.yymps, ./packages/tools/y/com.t.b-1.0.0.yymps]", output);
        Assert.Contains("result: [" + data.Path("store/com.p/deep/com.t.p-1.0.0.yymps") + "]", output);
        Assert.True(File.Exists(data.Path("cache/com.t.a-1.0.0/prefab.json")));
        Assert.False(Directory.Exists(data.Path("prefabs/com.t.a-1.0.0")));
    }

    [Fact]
    public void PrefabsUsedComeFromEffectsFontsAndUnlessFiltersOnlyGhostsAndLinks()
    {
        using var data = new TestData();
        data.Collection("com.t.linked", "1.0.0", "Linked", "Tester", "obj_l:GMObject:");
        data.Game(RoomRes + ",{\"id\":{\"name\":\"fnt_a\",\"path\":\"fonts/fnt_a/fnt_a.yy\"}},{\"id\":{\"name\":\"fnt_b\",\"path\":\"fonts/fnt_b/fnt_b.yy\"}}"
            + ",{\"id\":{\"name\":\"obj_g\",\"path\":\"objects/obj_g/obj_g.yy\"}},{\"id\":{\"name\":\"obj_u\",\"path\":\"objects/obj_u/obj_u.yy\"}}");
        // A second layer with effect type "none" must add nothing to the used list.
        data.Write("Game/rooms/rm_a/rm_a.yy", Room("_effect_glow").Replace("}]}", "},{\"name\":\"plain\",\"effectType\":\"none\"}]}"));
        // Two SDF fonts give a single sdfshaders entry, with no duplicate.
        data.Write("Game/fonts/fnt_a/fnt_a.yy", "{\"resourceType\":\"GMFont\",\"%Name\":\"fnt_a\",\"usesSDF\":true}");
        data.Write("Game/fonts/fnt_b/fnt_b.yy", "{\"resourceType\":\"GMFont\",\"%Name\":\"fnt_b\",\"usesSDF\":true}");
        data.Write("Game/objects/obj_g/obj_g.yy", "{\"resourceType\":\"GMObject\",\"%Name\":\"obj_g\",\"eventList\":[]}");
        data.Write("Game/objects/obj_g/yy.ghost.origin", "{\"link\":\"com.t.ghosted-1.0.0\",\"path\":\"objects/obj_g\"}");
        data.Write("Game/objects/obj_u/obj_u.yy", "{\"resourceType\":\"GMObject\",\"%Name\":\"obj_u\",\"eventList\":[],\"parentObjectId\":{\"name\":\"obj_l\",\"path\":\"objects/obj_l/obj_l.yy\",\"link\":\"com.t.linked-1.0.0\"}}");

        // With true, the result holds only the effect and font collections. With false, it also
        // holds the ghosted and linked ones, even though the ghosted collection is not installed.
        string output = data.Run("command GetIDEPrefabsUsed true", "command GetIDEPrefabsUsed false");

        Assert.Contains("result: [" + TestData.MakerIdPrefix + "gm_effect_glow-1.0.0, " + TestData.MakerIdPrefix + "sdfshaders-1.0.0]\n", output);
        Assert.Contains("result: [" + TestData.MakerIdPrefix + "gm_effect_glow-1.0.0, " + TestData.MakerIdPrefix + "sdfshaders-1.0.0, com.t.ghosted-1.0.0, com.t.linked-1.0.0]", output);
    }
}
