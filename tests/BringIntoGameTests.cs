namespace PrefabPlugin.Tests;

/// <summary>Bringing prefab resources into the game: customise as ghosts, duplicate into the project.</summary>
public class BringIntoGameTests
{
    const string Deps = "PrefabLibrary_Folder_CustomisedPrefabItemsDependencies";

    /// <summary>
    /// Collection "Kit": obj_a uses scr_b and the private sprite spr_d; obj_e (not exported)
    /// has obj_a as parent. The game may already hold resources (name:kind dir/name.yy).
    /// </summary>
    static TestData Kit(params string[] _gameResources)
    {
        var data = new TestData();
        string k = "prefabs/com.test.kit-1.0.0/";
        data.Write(k + "prefab.json", "{\"PackageId\":\"com.test.kit\",\"Version\":\"1.0.0\",\"DisplayName\":\"Kit\",\"Author\":\"Me\",\"Exports\":["
            + "{\"AssetName\":\"scr_b\",\"ResourceType\":\"GMScript\",\"DisplayName\":\"B\",\"FolderPath\":\"\",\"ImageFileName\":\"i.png\"},"
            + "{\"AssetName\":\"obj_a\",\"ResourceType\":\"GMObject\",\"DisplayName\":\"A\",\"FolderPath\":\"\",\"ImageFileName\":\"i.png\"},"
            + "{\"AssetName\":\"spr_d\",\"ResourceType\":\"GMSprite\",\"DisplayName\":\"D\",\"FolderPath\":\"\",\"ImageFileName\":\"i.png\",\"IsDependency\":true}]}");
        string[] res = { "scripts/scr_b", "objects/obj_a", "objects/obj_e", "sprites/spr_d" };
        data.Write(k + "com.test.kit-1.0.0.yyp", "{\"resourceType\":\"GMProject\",\"name\":\"com.test.kit-1.0.0\",\"Folders\":[],\"resources\":["
            + string.Join(",", res.Select(r => $"{{\"id\":{{\"name\":\"{r.Split('/')[1]}\",\"path\":\"{r}/{r.Split('/')[1]}.yy\"}}}}")) + "]}");
        data.Write(k + "scripts/scr_b/scr_b.yy", "{\"resourceType\":\"GMScript\",\"%Name\":\"scr_b\",\"tags\":[]}");
        data.Write(k + "objects/obj_a/obj_a.yy", "{\"resourceType\":\"GMObject\",\"%Name\":\"obj_a\",\"tags\":[],\"eventList\":[],"
            + "\"spriteId\":{\"name\":\"spr_d\",\"path\":\"sprites/spr_d/spr_d.yy\"},\"uses\":{\"name\":\"scr_b\",\"path\":\"scripts/scr_b/scr_b.yy\"}}");
        data.Write(k + "objects/obj_e/obj_e.yy", "{\"resourceType\":\"GMObject\",\"%Name\":\"obj_e\",\"tags\":[],\"eventList\":[],"
            + "\"parentObjectId\":{\"name\":\"obj_a\",\"path\":\"objects/obj_a/obj_a.yy\"}}");
        data.Write(k + "sprites/spr_d/spr_d.yy", "{\"resourceType\":\"GMSprite\",\"%Name\":\"spr_d\",\"tags\":[],\"frames\":[{\"name\":\"f0\"}]}");
        data.Write(k + "sprites/spr_d/f0.png", "png");
        foreach (var g in _gameResources)
        {
            var (name, kind, dir) = (g.Split(':')[0], g.Split(':')[1], g.Split(':')[2]);
            data.Write($"Game/{dir}/{name}/{name}.yy", $"{{\"resourceType\":\"{kind}\",\"%Name\":\"{name}\",\"tags\":[],\"eventList\":[]}}");
        }
        data.Game(string.Join(",", _gameResources.Select(g => $"{{\"id\":{{\"name\":\"{g.Split(':')[0]}\",\"path\":\"{g.Split(':')[2]}/{g.Split(':')[0]}/{g.Split(':')[0]}.yy\"}}}}")));
        return data;
    }

    static Newtonsoft.Json.Linq.JObject Json(TestData _data, string _file) => Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(_data.Path("Game/" + _file)));

    static string Customise(TestData _data, string _item, params string[] _more) =>
        _data.Run(new[] { "event open_prefab_library", "node click Kit", "item rclick " + _item, "menu PrefabLibrary_GhostCustomiseItems", "show" }.Concat(_more).ToArray());

    [Fact]
    public void CustomiseAsGhostsWritesLoadsAndSavesTheGhost()
    {
        using var data = new TestData();
        data.Collection("com.test.solo", "1.0.0", "Solo", "Me", "scr_one:GMScript:", "scr_two:GMScript:Extra");

        string output = data.Run("event open_prefab_library", "node click Solo", "item rclick scr_one", "menu PrefabLibrary_GhostCustomiseItems", "show",
            "click button_sort", "click PrefabLibrary_Filter_OverriddenPrefabs", "show");

        // watching paused, folder, .yy and origin written, watching resumed, loaded, saved
        Assert.Matches("Stop watching Game\nlog: Create folder '[^']*/Game/scripts/scr_one'\nlog: Write '[^']*/scr_one/scr_one.yy'\n"
            + "log: Write '[^']*/scr_one/yy.ghost.origin'\nlog: Watch Game\nlog: resource added: scr_one\nlog: saved project", output.Replace("\r", ""));
        var origin = Json(data, "scripts/scr_one/yy.ghost.origin");
        Assert.Equal(("com.test.solo-1.0.0", "scripts/scr_one"), ((string)origin["link"], (string)origin["path"]));
        var yyp = Json(data, "Game.yyp");
        Assert.Contains(yyp["resources"], r => (string)r["id"]["path"] == "scripts/scr_one/scr_one.yy");
        Assert.Equal("folders/Prefabs/Solo.yy", (string)Json(data, "scripts/scr_one/scr_one.yy")["parent"]["path"]);
        Assert.False(File.Exists(data.Path("Game/scripts/scr_two/scr_two.yy")));
        // the overridden filter lists just the ghosted one, with the override icon
        string filtered = output.Split("> show").Last();
        Assert.Matches("item \"scr_one\"(\n +drawn:[^\n]*)*\n +drawn: icon prefablibrary_icon_font/icon_override-arrow", filtered.Replace("\r", ""));
        Assert.DoesNotContain("item \"scr_two\"", filtered);
        Assert.DoesNotContain("xception", output);

        // the collection and its own subfolder selected together reach scr_two twice, and still make the menu
        output = data.Run("event open_prefab_library", "node dblclick Solo", "node rclick Solo,Extra", "show");
        Assert.Contains("entry \"PrefabLibrary_DuplicateIntoProject\"", output);
        Assert.DoesNotContain("xception", output);
    }

    [Fact]
    public void DuplicateCopiesResourcesAndDependenciesIntoTheGame()
    {
        using var data = Kit("scr_b:GMScript:scripts");

        string output = data.Run("event open_prefab_library", "node click Kit", "item rclick A", "menu PrefabLibrary_DuplicateIntoProject", "show");

        // scr_b (a dependency) clashes with the game's scr_b, and is renamed by the conflict step
        Assert.Contains("name conflict: scr_b -> scr_b1", output);
        var a = Json(data, "objects/obj_a/obj_a.yy");
        Assert.Equal("folders/com.test.kit-1.0.0/Kit.yy", (string)a["parent"]["path"]);
        Assert.Equal("scripts/scr_b1/scr_b1.yy", (string)a["uses"]["path"]);
        Assert.Null(a["uses"]["link"]);
        Assert.Equal("scr_b1", (string)Json(data, "scripts/scr_b1/scr_b1.yy")["%Name"]);
        Assert.Contains("log: selected resources: scr_b1\n", data.Run("command set_selected_resources scr_b1").Replace("\r", ""));
        // dependencies go under the chosen path's first folder, their files copied
        Assert.Equal("folders/com.test.kit-1.0.0.yy", (string)Json(data, "sprites/spr_d/spr_d.yy")["parent"]["path"]);
        Assert.True(File.Exists(data.Path("Game/sprites/spr_d/f0.png")));
        Assert.Equal(4, Json(data, "Game.yyp")["resources"].Count());
        Assert.Matches("selected resources: (obj_a|spr_d|scr_b1)\n", output.Replace("\r", ""));
        Assert.DoesNotContain("xception", output);
    }

    [Fact]
    public void MustGhostClosureTakesEveryReferrerInTheCollectionButNotWhatTheyReference()
    {
        using var data = Kit();

        string output = Customise(data, "B");

        // obj_a uses scr_b, obj_e has obj_a as parent (found on a later pass); spr_d is only referenced
        Assert.Contains("resource added: scr_b", output);
        Assert.Contains("resource added: obj_a", output);
        Assert.Contains("resource added: obj_e", output);
        Assert.False(Directory.Exists(data.Path("Game/sprites")));
        // the chosen one where the library chose, the private obj_e under the dependencies subfolder
        Assert.Equal("folders/Prefabs/Kit.yy", (string)Json(data, "scripts/scr_b/scr_b.yy")["parent"]["path"]);
        Assert.Equal($"folders/PrefabLibrary_Folder_CustomisedPrefabItems/Kit/objects/{Deps}.yy", (string)Json(data, "objects/obj_e/obj_e.yy")["parent"]["path"]);
        Assert.Equal("folders/PrefabLibrary_Folder_CustomisedPrefabItems/Kit/objects.yy", (string)Json(data, "objects/obj_a/obj_a.yy")["parent"]["path"]);
    }

    [Fact]
    public void GhostsAreRenamedFreeAndLinkedToEachOtherWhileOtherLinksStayInTheCollection()
    {
        using var data = Kit("obj_a:GMObject:objects");

        string output = Customise(data, "A");

        // obj_a is taken in the game: its ghost becomes obj_a1, and obj_e's link follows it
        var a = Json(data, "objects/obj_a1/obj_a1.yy");
        Assert.Equal("obj_a1", (string)a["%Name"]);
        Assert.Equal("objects/obj_a", (string)Json(data, "objects/obj_a1/yy.ghost.origin")["path"]);
        var e = Json(data, "objects/obj_e/obj_e.yy")["parentObjectId"];
        Assert.Equal(("obj_a1", "objects/obj_a1/obj_a1.yy", null), ((string)e["name"], (string)e["path"], (string)e["link"]));
        // scr_b and spr_d remain prefab links, made absolute
        Assert.Equal(("scripts/scr_b/scr_b.yy", "com.test.kit-1.0.0"), ((string)a["uses"]["path"], (string)a["uses"]["link"]));
        Assert.Equal("com.test.kit-1.0.0", (string)a["spriteId"]["link"]);
        Assert.Equal("obj_a", (string)Json(data, "objects/obj_a/obj_a.yy")["%Name"]);
        Assert.DoesNotContain("resource added: scr_b", output);
        // after a restart the ghost loads under its new name
        Assert.Contains("log: selected resources: obj_a1\n", data.Run("command set_selected_resources obj_a1").Replace("\r", ""));
    }

    [Fact]
    public void CustomiseStopsAtAFailedWriteAndSavesNothing()
    {
        using var data = Kit();
        data.Write("Game/objects/obj_e", "a file where the ghost's folder goes");

        string output = Customise(data, "B");

        // what ran is undone (the folders made, the watching paused), nothing is loaded or saved
        Assert.Matches("Failed: [^\n]*\nlog: Watch Game\n", output.Replace("\r", ""));
        Assert.DoesNotContain("resource added", output);
        Assert.False(Directory.Exists(data.Path("Game/scripts/scr_b")));
        Assert.Empty(Json(data, "Game.yyp")["resources"]);
    }
}
