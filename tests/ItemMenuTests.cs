/*
 * Tests the prefab library's item context menu and the commands it leads to, by scripting the
 * example host through TestData and checking both the echoed output and the files left behind.
 * GameLinking writes a game whose only object has a parent linked into a collection. Store places
 * a collection's archive and package.json in the package store. Menu and After cut the output down
 * to the last context menu, or to everything after a given command. Fav marks a drawn favourite
 * icon, and Open and Close bracket a library session.
 */
using System.Text.RegularExpressions;

namespace PrefabPlugin.Tests;

public class ItemMenuTests
{
    /// <summary>
    /// Counting these lines in a snapshot gives the number of rows or items drawn with the
    /// favourite icon.
    /// </summary>
    const string Fav = "drawn: icon asset_browser_icon_font/AB_icon_favourites";
    const string Open = "event open_prefab_library";
    /// <summary>
    /// The favourite tests close the project layout before reading back the user settings file.
    /// </summary>
    const string Close = "event close_project_layout";

    /// <summary>A game whose obj_p links to obj_&lt;object&gt; of the collection _link; _extra as in TestData.Game.</summary>
    static void GameLinking(TestData _data, string _link, string _object, string _extra = "")
    {
        // The resources array holds only obj_p; _extra is pasted after Folders, so it must start
        // with a comma.
        _data.Game("{\"id\":{\"name\":\"obj_p\",\"path\":\"objects/obj_p/obj_p.yy\"}}", _extra);
        // The link member on parentObjectId names the collection's id-version folder, which is how
        // these tests put a collection in use.
        _data.Write("Game/objects/obj_p/obj_p.yy", "{\"resourceType\":\"GMObject\",\"%Name\":\"obj_p\",\"eventList\":[],\"parentObjectId\":{\"name\":\"" + _object + "\",\"path\":\"objects/" + _object + "/" + _object + ".yy\",\"link\":\"" + _link + "\"}}");
    }

    /// <summary>An installed package in the store holding the collection's archive.</summary>
    static void Store(TestData _data, string _collection, string _name, string _displayName)
    {
        _data.Write("store/" + _name + "/package.json", "{\"name\":\"" + _name + "\",\"displayName\":\"" + _displayName + "\"}");
        // _keep is true, so the collection stays installed as well as being archived as
        // store/<name>/<collection>.yymps.
        _data.Archive(_collection, "store/" + _name, true);
    }

    /// <summary>
    /// Takes the last ContextMenu printed, up to the next "&gt; " echo; with no context menu at all
    /// it returns the text before the first echo.
    /// </summary>
    static string Menu(string _output) => _output.Split("ContextMenu").Last().Split("> ")[0];

    /// <summary>
    /// Everything after the last echo of that command line; if the line never appears, the whole
    /// output comes back.
    /// </summary>
    static string After(string _output, string _line) => _output.Split("> " + _line).Last();

    [Fact]
    public void FavouritesToggleForTheSelectionAreDrawnAndKeptAcrossWindows()
    {
        using var data = new TestData();
        data.Collection("com.t.a", "1.0.0", "Alpha", "Me", "obj_a:GMObject:");
        data.Collection("com.t.b", "1.0.0", "Beta", "Me", "obj_b:GMObject:");

        // Both collections are marked at once, the window closes and reopens, the view switches,
        // and the last right-click must then offer removal.
        string output = data.Run(Open, "node rclick Alpha,Beta", "menu GMLVisualToolbox_Menu_Favorite", "show", Close,
            Open, "show", "click view_button", "show", "node rclick Alpha,Beta", "show", "menu GMLVisualToolbox_Menu_RemoveFav");

        // Unlike Shows in the package tests nothing is skipped, so shows[1] is the first snapshot.
        string[] shows = output.Split("> show");
        // the tree rows; read back when the window opens again: tree rows and grid items, then list rows
        Assert.Equal(2, Regex.Matches(shows[1].Split("> event")[0], Fav).Count);
        Assert.Equal(4, Regex.Matches(shows[2].Split("> click")[0], Fav).Count);
        Assert.Equal(4, Regex.Matches(shows[3].Split("> node")[0], Fav).Count);
        // Both are favourites by now, so the last menu offers removal for the pair.
        Assert.Contains("entry \"GMLVisualToolbox_Menu_RemoveFav\"", Menu(output));
        // quit closes the project's layout, which saves the removal
        Assert.DoesNotContain("/", File.ReadAllText(data.Path("user/prefab_user_settings.json")));
    }

    [Fact]
    public void FavouritesUnreadableFileGivesNoneAndTheFirstItemDecidesTheToggle()
    {
        using var data = new TestData();
        data.Collection("com.t.a", "1.0.0", "Alpha", "Me", "obj_a:GMObject:");
        data.Collection("com.t.b", "1.0.0", "Beta", "Me", "obj_b:GMObject:");
        // Unreadable JSON settings must yield no favourites and no error.
        data.Write("user/prefab_user_settings.json", "{not json");

        string output = data.Run(Open, "show", "item rclick Alpha", "menu GMLVisualToolbox_Menu_Favorite",
            "node rclick Beta,Alpha", "show", "menu GMLVisualToolbox_Menu_Favorite", "node rclick Alpha,Beta", "show", "menu GMLVisualToolbox_Menu_RemoveFav", Close);

        // Nothing is drawn as a favourite before the first item right-click.
        Assert.DoesNotContain(Fav, output.Split("> item")[0]);
        Assert.DoesNotContain("error", output);
        // Beta first: not a favourite, so both become favourites; then Alpha first removes both
        Assert.Contains("entry \"GMLVisualToolbox_Menu_Favorite\"", output.Split("> node rclick Beta,Alpha")[1].Split("> menu")[0]);
        // With Alpha first, now a favourite, the menu offers removal, and choosing it leaves no
        // favourite path in the file.
        Assert.Contains("entry \"GMLVisualToolbox_Menu_RemoveFav\"", Menu(output));
        Assert.DoesNotContain("/", File.ReadAllText(data.Path("user/prefab_user_settings.json")));
    }

    [Fact]
    public void ReinstallConfirmsReExtractsRefreshesAndDropsTheCollectionsFavourites()
    {
        using var data = new TestData();
        // obj_a sits in folder Round, which gives Alpha the favourite path "Alpha/Round/" below.
        string name = data.Collection("com.t.a", "1.0.0", "Alpha", "Me", "obj_a:GMObject:Round");
        data.Collection("com.t.b", "1.0.0", "Beta", "Me", "obj_b:GMObject:");
        Store(data, name, "alpha", "Alpha Package");
        // A file the archive doesn't hold, to show that reinstalling clears the folder before
        // extracting.
        data.Write("prefabs/" + name + "/junk.txt", "x");
        // "Alpha/" and "Alpha/Round/" belong to Alpha; "Alpha 2/x" only shares the text "Alpha",
        // and it and "Beta/" must survive Alpha's reinstall.
        data.Write("user/prefab_user_settings.json", "{\"Favourites\":[\"Alpha/\",\"Alpha/Round/\",\"Alpha 2/x\",\"Beta/\"]}");

        // Beta first (not in the store), then Alpha answered No, then Alpha answered Yes; the
        // shows catch the confirmation and the refreshed list.
        string output = data.Run(Open, "item rclick Beta", "menu PrefabLib_ReinstallPrefab", "show", "click button_yes",
            "item rclick Alpha", "menu PrefabLib_ReinstallPrefab", "click button_no", "show",
            "item rclick Alpha", "menu PrefabLib_ReinstallPrefab", "show", "click button_yes", "show", Close);

        // Beta is not in the store: nothing is removed
        Assert.Contains("install com.t.b-1.0.0: not in the package store", output);
        Assert.Contains("Label #message \"PrefabLib_ConfirmReinstall com.t.a-1.0.0\"", output);
        // Answering No reinstalls nothing before the next right-click.
        Assert.DoesNotContain("install com.t.a", After(output, "click button_no").Split("> item")[0]);
        Assert.Contains("install com.t.a-1.0.0: done", After(output, "click button_yes"));
        // junk.txt is gone while obj_a.yy is back from the archive.
        Assert.False(File.Exists(data.Path("prefabs/" + name + "/junk.txt")));
        Assert.True(File.Exists(data.Path("prefabs/" + name + "/objects/obj_a/obj_a.yy")));
        Assert.Contains("item \"Alpha\"", After(output, "click button_yes"));
        string favs = File.ReadAllText(data.Path("user/prefab_user_settings.json"));
        // Only paths starting with "Alpha/" are dropped.
        Assert.DoesNotContain("\"Alpha/", favs);
        Assert.Contains("Alpha 2/x", favs);
        Assert.Contains("Beta/", favs);
    }

    [Fact]
    public void LibraryReferenceAddsAndRemovesForcedReferencesButNotLinkedCollections()
    {
        using var data = new TestData();
        data.Collection("com.t.free", "1.0.0", "Free", "Me", "obj_f:GMObject:");
        data.Collection("com.t.forced", "1.0.0", "Forced", "Me", "obj_x:GMObject:");
        data.Collection("com.t.linked", "1.0.0", "Linked", "Me", "obj_l:GMObject:");
        // Linked is in use through obj_p's parent link; Forced is referenced only through
        // ForcedPrefabReferences.
        GameLinking(data, "com.t.linked-1.0.0", "obj_l", ",\"ForcedPrefabReferences\":[{\"link\":\"com.t.forced-1.0.0\"}]");

        // Free gets a reference added, Forced and Linked get removal attempts, and Free's menu is
        // shown again before the used-collections filter is applied.
        string output = data.Run(Open, "item rclick Free", "show", "menu PrefabLibrary_AddLibraryReference",
            "item rclick Forced", "menu PrefabLibrary_RemoveLibraryReference",
            "item rclick Linked", "menu PrefabLibrary_RemoveLibraryReference", "show", "close PackageMan_Title",
            "item rclick Free", "show", "click button_sort", "click PrefabLibrary_Filter_UsedPrefabCollections", "show");

        // Before any change, Free's menu offers adding a reference.
        Assert.Contains("entry \"PrefabLibrary_AddLibraryReference\"", output.Split("> menu")[0]);
        // Linked can't lose its reference while obj_p links into it.
        Assert.Contains("Label #message \"PrefabLibrary_PrefabInUse Linked\"", output);
        // After adding, Free's last menu offers removal instead.
        Assert.Contains("entry \"PrefabLibrary_RemoveLibraryReference\"", Menu(output.Split("> click button_sort")[0]));
        string used = After(output, "click PrefabLibrary_Filter_UsedPrefabCollections");
        // The used filter shows Free and Linked, but not Forced, whose forced reference was
        // removed.
        Assert.Contains("node 0 \"Free\"", used);
        Assert.Contains("node 0 \"Linked\"", used);
        Assert.DoesNotContain("\"Forced\"", used);
        string yyp = File.ReadAllText(data.Path("Game/Game.yyp"));
        // The saved .yyp is indented JSON, hence the space after the colon; Free's link was
        // written and every mention of Forced removed.
        Assert.Contains("\"link\": \"com.t.free-1.0.0\"", yyp);
        Assert.DoesNotContain("com.t.forced", yyp);
    }

    [Fact]
    public void ResourceReferenceOnAnExtensionFollowsTheUsedFilter()
    {
        using var data = new TestData();
        // An extension and an object in one collection.
        data.Collection("com.t.ext", "1.0.0", "Ext", "Me", "ext_net:GMExtension:", "obj_e:GMObject:");

        string output = data.Run(Open, "item dblclick Ext", "item rclick obj_e", "show", "item rclick ext_net", "menu PrefabLibrary_AddResourceReference",
            "click button_sort", "click PrefabLibrary_Filter_UsedPrefabsOnly", "show", "close AssetBrowser_Filters",
            "item rclick ext_net", "menu PrefabLibrary_RemoveResourceReference", "show");

        // The object's menu, printed before ext_net is right-clicked, has no resource-reference
        // entries.
        Assert.DoesNotContain("ResourceReference", Menu(output.Split("> item rclick ext_net")[0]));
        // With only used prefabs shown, the referenced extension appears and the unreferenced
        // object doesn't.
        Assert.Contains("item \"ext_net\"", After(output, "click PrefabLibrary_Filter_UsedPrefabsOnly").Split("> close")[0]);
        Assert.DoesNotContain("obj_e", After(output, "click PrefabLibrary_Filter_UsedPrefabsOnly").Split("> close")[0]);
        // Removing the reference drops ext_net both from the filtered view and from Game.yyp.
        Assert.DoesNotContain("item \"ext_net\"", After(output, "menu PrefabLibrary_RemoveResourceReference"));
        Assert.DoesNotContain("ext_net", File.ReadAllText(data.Path("Game/Game.yyp")));
    }

    [Fact]
    public void UninstallConfirmsDeletesAndRefreshesAndIsDisabledForNeededCollections()
    {
        using var data = new TestData();
        string free = data.Collection("com.t.free", "1.0.0", "Free", "Me", "obj_f:GMObject:");
        data.Collection("com.t.linked", "1.0.0", "Linked", "Me", "obj_l:GMObject:");
        // Linked is in use through obj_p's parent link, Free is not.
        GameLinking(data, "com.t.linked-1.0.0", "obj_l");

        string output = data.Run(Open, "item rclick Linked", "show", "menu PrefabLib_UninstallPrefab",
            "item rclick Free", "menu PrefabLib_UninstallPrefab", "click button_no", "show",
            "item rclick Free", "menu PrefabLib_UninstallPrefab", "show", "click button_yes", "show");

        // The entry is printed disabled, and choosing it is refused with a log line.
        Assert.Contains("entry \"PrefabLib_UninstallPrefab\" (disabled)", output.Split("> menu")[0]);
        Assert.Contains("menu entry disabled: PrefabLib_UninstallPrefab", output);
        // Answering No leaves Free listed.
        Assert.Contains("item \"Free\"", After(output, "click button_no"));
        // The confirmation names the id-version folder that is then deleted.
        Assert.Contains("Label #message \"PrefabLib_ConfirmDelete " + free + "\"", output);
        string after = After(output, "click button_yes");
        Assert.DoesNotContain("item \"Free\"", after);
        Assert.Contains("log: prefab uninstalled: " + free, after);
        // Yes removes the folder from disk, refreshes the list and logs the uninstall.
        Assert.False(Directory.Exists(data.Path("prefabs/" + free)));
    }

    [Fact]
    public void UpgradeIsOfferedForADirectlyNeededCollectionAndFiltersTheVersionsDialog()
    {
        using var data = new TestData();
        data.Collection("com.t.s", "1.0.0", "Shapes", "Me", "obj_l:GMObject:");
        data.Collection("com.t.s", "2.0.0", "Shapes", "Me", "obj_l:GMObject:");
        data.Collection("com.t.fx", "1.0.0", "Fx", "Me", "obj_x:GMObject:");
        data.Collection("com.t.fx", "2.0.0", "Fx", "Me", "obj_x:GMObject:");
        // com.t.s 1.0.0 is needed through obj_p's link, com.t.fx 1.0.0 only through a forced
        // reference; both ids also have a 2.0.0.
        GameLinking(data, "com.t.s-1.0.0", "obj_l", ",\"ForcedPrefabReferences\":[{\"link\":\"com.t.fx-1.0.0\"}]");

        string output = data.Run(Open, "item rclick Shapes - 2.0.0", "show", "item rclick Shapes - 1.0.0", "menu PrefabLib_UpgradePrefabCollection", "show",
            "click cancel_button", "item rclick Shapes - 2.0.0", "menu PrefabLib_ChangePrefabCollectionVersions", "show");

        // The newest version gets no upgrade entry.
        Assert.DoesNotContain("PrefabLib_UpgradePrefabCollection", output.Split("> item rclick Shapes - 1.0.0")[0]);
        // The upgrade dialog lists only com.t.s, the directly needed id; the version-change dialog
        // opened from 2.0.0 lists both ids.
        string upgrade = After(output, "menu PrefabLib_UpgradePrefabCollection").Split("> click")[0];
        Assert.Contains("Label \"com.t.s\"", upgrade);
        Assert.DoesNotContain("Label \"com.t.fx\"", upgrade);
        string all = After(output, "menu PrefabLib_ChangePrefabCollectionVersions");
        Assert.Contains("Label \"com.t.s\"", all);
        Assert.Contains("Label \"com.t.fx\"", all);
    }

    [Fact]
    public void ShowInPackageManagerOpensTheStorePackageOrThePrefabsTab()
    {
        using var data = new TestData();
        string name = data.Collection("com.t.a", "1.0.0", "Alpha", "Me", "obj_a:GMObject:");
        data.Collection("com.t.b", "1.0.0", "Beta", "Me", "obj_b:GMObject:");
        // Alpha is in the store as "Alpha Package", Beta is only installed.
        Store(data, name, "alpha", "Alpha Package");

        string output = data.Run(Open, "item rclick Alpha", "menu PrefabLib_ShowInPackageManager", "item rclick Beta", "menu PrefabLib_ShowInPackageManager", "show");

        // A store package opens the store page under its display name; otherwise the Prefabs tab
        // opens on the collection.
        Assert.Contains("log: package manager opened: store, Alpha Package", output);
        Assert.Contains("log: package manager opened: Prefabs, Beta", output);
    }

    [Fact]
    public void ShowInInspectorAndAReadOnlyInfoEditorOutsideAnOwningPrefabProject()
    {
        // Without prefab-builder.
        using var data = new TestData("\"prefab-library\"");
        data.Collection("com.t.a", "1.0.0", "Alpha", "Me", "obj_a:GMObject:");
        // a prefab project, but the resource belongs to a collection
        data.Write("Game/prefab.json", "{\"PackageId\":\"com.t.me\",\"Version\":\"1.0.0\",\"DisplayName\":\"Mine\",\"Author\":\"Me\",\"Exports\":[]}");

        // obj_a belongs to Alpha, not to this project's prefab.json, so its info editor is
        // read-only.
        string output = data.Run(Open, "item dblclick Alpha", "item rclick obj_a", "menu TextDocumentTab_CMenu_ShowInInspector",
            "item dblclick obj_a", "show", "type display_name New", "click button_ok", "show");

        Assert.Contains("log: inspector open: obj_a", output);
        // Typing into the field is refused, OK closes the editor, and Alpha's prefab.json keeps
        // the old display name.
        Assert.Contains("TextBox #display_name \"obj_a\" (read-only)", output);
        Assert.Contains("display_name is read-only", output);
        Assert.DoesNotContain("PrefabEditorWindow", After(output, "click button_ok"));
        Assert.Contains("\"DisplayName\":\"obj_a\"", File.ReadAllText(data.Path("prefabs/com.t.a-1.0.0/prefab.json")));
    }

    [Fact]
    public void InfoEditorInTheOwningPrefabProjectAppliesOnOkAndCancelCloses()
    {
        using var data = new TestData();
        // Here obj_p is exported by the project's own prefab.json as Player.
        data.Game("{\"id\":{\"name\":\"obj_p\",\"path\":\"objects/obj_p/obj_p.yy\"}}");
        data.Write("Game/objects/obj_p/obj_p.yy", "{\"resourceType\":\"GMObject\",\"%Name\":\"obj_p\",\"eventList\":[]}");
        data.Write("Game/prefab.json", "{\"PackageId\":\"com.t.me\",\"Version\":\"1.0.0\",\"DisplayName\":\"Mine\",\"Author\":\"Me\",\"Exports\":[{\"AssetName\":\"obj_p\",\"ResourceType\":\"GMObject\",\"DisplayName\":\"Player\",\"FolderPath\":\"\",\"ImageFileName\":\"p.png\"}]}");

        // The editor is first opened from the menu, edited and cancelled, then reopened by
        // double-click, edited and confirmed.
        string output = data.Run(Open, "item dblclick Mine", "item rclick Player", "menu PrefabMetadataEditor_SetPrefabInformation", "type display_name Other", "click button_cancel", "show",
            "item dblclick Player", "type display_name Hero", "click button_ok", "show");

        Assert.DoesNotContain("PrefabEditorWindow", After(output, "click button_cancel"));
        Assert.DoesNotContain("PrefabEditorWindow", After(output, "click button_ok"));
        // Only the confirmed name is written, and the indented form shows that the file was
        // rewritten.
        string meta = File.ReadAllText(data.Path("Game/prefab.json"));
        Assert.Contains("\"DisplayName\": \"Hero\"", meta);
        Assert.DoesNotContain("Other", meta);
        // the project was marked dirty, so the host saved it at quit
        Assert.Contains("\"resourceType\": \"GMProject\"", File.ReadAllText(data.Path("Game/Game.yyp")));
    }

    [Fact]
    public void PreviewOpensTheEditorOfCodeResourcesOnlyWithCodeEditor2()
    {
        using var data = new TestData();
        // Six kinds: object, notes, shader and script resources can be previewed, the sprite
        // can't.
        data.Collection("com.t.a", "1.0.0", "Alpha", "Me", "obj_ev:GMObject:", "obj_none:GMObject:", "nt_a:GMNotes:", "sh_a:GMShader:", "scr_a:GMScript:", "spr_a:GMSprite:");
        // obj_ev gets one event while obj_none keeps an empty eventList.
        data.Write("prefabs/com.t.a-1.0.0/objects/obj_ev/obj_ev.yy", "{\"resourceType\":\"GMObject\",\"%Name\":\"obj_ev\",\"eventList\":[{\"resourceType\":\"GMEvent\",\"eventType\":0}]}");
        // The same script runs twice, the second time with codeEditor2 switched off in
        // settings.json.
        string[] script = { Open, "item dblclick Alpha", "item rclick obj_none", "show", "item rclick spr_a", "show", "item rclick obj_ev", "menu Inspector_PreviewCode",
            "item rclick nt_a", "menu Button_Preview", "item rclick sh_a", "menu Button_Preview", "item rclick scr_a", "menu Button_Preview", "show" };

        string output = data.Run(script);
        data.Write("settings.json", File.ReadAllText(data.Path("settings.json")).Replace("\"codeEditor2\":true", "\"codeEditor2\":false"));
        string off = data.Run(script);

        // An object without events shows the preview entry disabled; a sprite's menu has no
        // preview entry at all.
        Assert.Contains("entry \"Inspector_PreviewCode\" (disabled)", output.Split("> item rclick spr_a")[0]);
        Assert.DoesNotContain("Preview", Menu(output.Split("> item rclick obj_ev")[0]));
        // Each code kind opens its own editor.
        Assert.Contains("log: open_object_editor: obj_ev", output);
        Assert.Contains("log: open_note_editor: nt_a", output);
        Assert.Contains("log: open_shader_editor: sh_a", output);
        Assert.Contains("log: open_script_editor: scr_a", output);
        // With codeEditor2 off, no editor opens and the Button_Preview entry doesn't exist.
        Assert.DoesNotContain("_editor", off);
        Assert.Contains("no menu entry: Button_Preview", off);
    }

    [Fact]
    public void EditCollectionConfirmsBeforeANewIdeAndOpenInExplorerIsRecorded()
    {
        using var data = new TestData();
        string name = data.Collection("com.t.a", "1.0.0", "Alpha", "Me", "obj_a:GMObject:");
        // The script runs once with the builder feature and once in a second folder with only the
        // library feature.
        string[] script = { Open, "item rclick Alpha", "menu PrefabLib_EditCollection", "show", "click button_cancel", "show",
            "item rclick Alpha", "menu PrefabLib_EditCollection", "click button_ok", "item rclick Alpha", "menu IDEMenu_Help_OpenInExplorer", "show" };

        string output = data.Run(script);
        using var plain = new TestData("\"prefab-library\"");
        plain.Collection("com.t.a", "1.0.0", "Alpha", "Me", "obj_a:GMObject:");
        string withoutBuilder = plain.Run(script);

        Assert.Contains("Label #message \"PrefabLib_EditCollectionMsg\"", output);
        // Cancel in the confirmation spawns nothing; OK spawns an IDE on the collection's own
        // .yyp.
        Assert.DoesNotContain("spawn new IDE", output.Split("> click button_ok")[0]);
        Assert.Contains("log: spawn new IDE: " + data.Path("prefabs/" + name + "/" + name + ".yyp"), output);
        // Open in Explorer is logged with the collection folder.
        Assert.Contains("log: open location: " + data.Path("prefabs/" + name), output);
        // Without prefab-builder the edit entry is absent.
        Assert.Contains("no menu entry: PrefabLib_EditCollection", withoutBuilder);
    }

    [Fact]
    public void CustomiseAndDuplicateAppearOnlyWhenEveryLeafQualifies()
    {
        using var data = new TestData();
        data.Collection("com.t.a", "1.0.0", "Alpha", "Me", "obj_a:GMObject:Round", "scr_a:GMScript:");
        // Right-clicks the collection, then one of its resources.
        string collection = data.Run(Open, "item rclick Alpha", "show", "item dblclick Alpha", "item rclick scr_a", "show");
        data.Game("{\"id\":{\"name\":\"obj_p\",\"path\":\"objects/obj_p/obj_p.yy\"}}");
        data.Write("Game/objects/obj_p/obj_p.yy", "{\"resourceType\":\"GMObject\",\"%Name\":\"obj_p\",\"eventList\":[]}");
        data.Write("Game/prefab.json", "{\"PackageId\":\"com.t.me\",\"Version\":\"1.0.0\",\"DisplayName\":\"Mine\",\"Author\":\"Me\",\"Exports\":[{\"AssetName\":\"obj_p\",\"ResourceType\":\"GMObject\",\"DisplayName\":\"Player\",\"FolderPath\":\"\",\"ImageFileName\":\"p.png\"}]}");
        // The same library once the game is a prefab project exporting obj_p as Player.
        string own = data.Run(Open, "item rclick Mine", "show", "item dblclick Mine", "item rclick Player", "show");

        // Both menus, the collection's and scr_a's, offer customising and duplicating, so each
        // entry matches twice.
        Assert.Equal(2, Regex.Matches(collection, "entry \"PrefabLibrary_GhostCustomiseItems\"").Count);
        Assert.Equal(2, Regex.Matches(collection, "entry \"PrefabLibrary_DuplicateIntoProject\"").Count);
        Assert.Contains("entry \"GMLVisualToolbox_Menu_Favorite\"", own);
        // The project's own collection and its item offer favourites but neither customise nor
        // duplicate.
        Assert.DoesNotContain("PrefabLibrary_GhostCustomiseItems", own);
        Assert.DoesNotContain("PrefabLibrary_DuplicateIntoProject", own);
    }

    [Fact]
    public void DragRecordsRecentsSendsAnalyticsAndWarnsOfPreferredVersions()
    {
        using var data = new TestData();
        data.Collection("com.t.s", "1.0.0", "Shapes", "Me", "obj_l:GMObject:", "scr_a:GMScript:");
        data.Collection("com.t.s", "2.0.0", "Shapes", "Me", "obj_l:GMObject:", "scr_b:GMScript:");
        // Version 1.0.0 is the one the game links to.
        GameLinking(data, "com.t.s-1.0.0", "obj_l");

        // scr_a is dragged from the linked version, then, after going back, scr_b from 2.0.0; the
        // warning dialog is closed before filtering by recent prefabs.
        string output = data.Run(Open, "item dblclick Shapes - 1.0.0", "drag scr_a", "show", "click <", "item dblclick Shapes - 2.0.0", "drag scr_b", "show",
            "close Prefab_Library_DragInconsistentLibs_Title", "click button_sort", "click PrefabLibrary_Filter_RecentPrefabs", "show");

        // A drag sends one analytics event naming asset, type and collection folder.
        Assert.Contains("log: analytics: prefab_added Prefab, scr_a, Prefab Asset Type, GMScript, Prefab Collection, com.t.s-1.0.0", output);
        // No warning for a drag from the version already in use.
        Assert.DoesNotContain("DragInconsistentLibs", output.Split("> click <")[0]);
        // Dragging from 2.0.0 warns and lists the version the project uses.
        Assert.Contains("Label #message \"Prefab_Library_DragInconsistentLibs_Message_WithList com.t.s-1.0.0\"", After(output, "drag scr_b"));
        string recent = After(output, "click PrefabLibrary_Filter_RecentPrefabs");
        // Recents hold the dragged items only, not obj_l.
        Assert.Contains("item \"scr_a\"", recent);
        Assert.Contains("item \"scr_b\"", recent);
        Assert.DoesNotContain("item \"obj_l\"", recent);
    }

    [Fact]
    public void EnsurePrefabReferencedForcesInstalledIdsAndInstallsMissingOnes()
    {
        using var data = new TestData();
        data.Collection("com.t.a", "1.0.0", "Alpha", "Me", "obj_a:GMObject:");
        string b = data.Collection("com.t.b", "1.0.0", "Beta", "Me", "obj_b:GMObject:");
        string c = data.Collection("com.t.c", "1.0.0", "Gamma", "Me", "obj_c:GMObject:");
        Store(data, b, "beta", "Beta");
        Store(data, c, "gamma", "Gamma");
        // b and c now exist only as store archives; a stays installed.
        Directory.Delete(data.Path("prefabs/" + b), true);
        Directory.Delete(data.Path("prefabs/" + c), true);

        // Three calls: an installed id, a store-only id with the installed one, and a store-only
        // id with an id found nowhere.
        string output = data.Run("command ensure_prefab_referenced com.t.a-1.0.0 cb",
            "command ensure_prefab_referenced com.t.b-1.0.0,com.t.a-1.0.0 cb", "click button_yes", "show",
            "command ensure_prefab_referenced com.t.c-1.0.0,com.t.none-1.0.0 cb", "show", "click button_yes", "show");

        // The installed id alone gets its callback and a True result straight away.
        Assert.Contains("callback: False, True\nresult: True", output);
        // Confirming installs com.t.b and reports it as a notification.
        Assert.Contains("callback: True, True", After(output, "command ensure_prefab_referenced com.t.b-1.0.0,com.t.a-1.0.0 cb").Split("> command")[0]);
        Assert.Contains("notification: PrefabsNotificationCategory: PrefabInstalled com.t.b-1.0.0", output);
        string last = After(output, "command ensure_prefab_referenced com.t.c-1.0.0,com.t.none-1.0.0 cb");
        // An id found nowhere makes the call return False and is named as required, while com.t.c
        // is still offered for install.
        Assert.Contains("result: False", last);
        Assert.Contains("Label #message \"PrefabLib_InstallMissing com.t.c-1.0.0\"", last);
        Assert.Contains("callback: False, False", last);
        Assert.Contains("Label #message \"PrefabRequired com.t.none-1.0.0\"", last);
        // a, b and c end up referenced in Game.yyp; the unknown id does not.
        string yyp = File.ReadAllText(data.Path("Game/Game.yyp"));
        Assert.Contains("com.t.a-1.0.0", yyp);
        Assert.Contains("com.t.b-1.0.0", yyp);
        Assert.Contains("com.t.c-1.0.0", yyp);
        Assert.DoesNotContain("com.t.none", yyp);
    }
}
