/*
 * Tests drive the Prefab Library window through scripted host commands run by TestData, then read
 * the text dump that each `show` prints to check list items, tree nodes, breadcrumbs, labels and
 * check boxes. Library builds a shared fixture of three collections plus a game that links to,
 * forces and ghosts some of them. Shows cuts the output into one string per show, and Items pulls
 * item names from one of them. FilterRun opens the sort/filter menu before its clicks, so show i
 * reflects clicks 0 to i together. The last test works on SortFilterParams directly and counts its
 * change events.
 */
using SolbeTec.Plugins.PrefabPlugin;

namespace PrefabPlugin.Tests;

/// <summary>The Prefab Library window: navigation, counts, search, sort and filter, layouts, remembered settings.</summary>
public class LibraryWindowTests
{
    /// <summary>
    /// Host event that opens the window; every window test begins its script with it.
    /// </summary>
    const string Open = "event open_prefab_library";

    /// <summary>
    /// "Shapes" (Alice): folder Zone holding obj_circle (tag "round"), and scr_area; "Effects" (Bob):
    /// obj_spark; "Misc" (Carol): obj_misc. The game's obj_player links to obj_circle, forces
    /// Effects, and its scr_mine is a ghost of scr_area.
    /// </summary>
    static TestData Library()
    {
        var data = new TestData();
        // Each entry after the author reads name:ResourceType:folder, and an empty folder puts the
        // asset at the collection's top level, so Shapes opens on the folder Zone and scr_area.
        data.Collection("com.test.shapes", "1.0.0", "Shapes", "Alice", "obj_circle:GMObject:Zone", "scr_area:GMScript:");
        data.Collection("com.test.fx", "1.0.0", "Effects", "Bob", "obj_spark:GMObject:");
        data.Collection("com.test.misc", "1.0.0", "Misc", "Carol", "obj_misc:GMObject:");
        // Rewrites obj_circle's .yy so that it carries the "round" tag, which is what the tag
        // filter test later finds.
        data.Write("prefabs/com.test.shapes-1.0.0/objects/obj_circle/obj_circle.yy", "{\"resourceType\":\"GMObject\",\"%Name\":\"obj_circle\",\"tags\":[\"round\"],\"eventList\":[]}");
        // The "link" in parentObjectId ties obj_player to obj_circle in the Shapes collection, so
        // Shapes counts as used and obj_circle as a used prefab.
        data.Write("Game/objects/obj_player/obj_player.yy", "{\"resourceType\":\"GMObject\",\"%Name\":\"obj_player\",\"tags\":[],\"eventList\":[],"
            + "\"parentObjectId\":{\"name\":\"obj_circle\",\"path\":\"objects/obj_circle/obj_circle.yy\",\"link\":\"com.test.shapes-1.0.0\"}}");
        data.Write("Game/scripts/scr_mine/scr_mine.yy", "{\"resourceType\":\"GMScript\",\"%Name\":\"scr_mine\",\"tags\":[]}");
        // The ghost origin file is what makes scr_area the only result of the overridden-prefabs
        // filter.
        data.Write("Game/scripts/scr_mine/yy.ghost.origin", "{\"link\":\"com.test.shapes-1.0.0\",\"path\":\"scripts/scr_area\"}");
        // The second argument is appended to the project JSON, and its ForcedPrefabReferences
        // entry is what makes Effects a used collection even though nothing links to it.
        data.Game("{\"id\":{\"name\":\"obj_player\",\"path\":\"objects/obj_player/obj_player.yy\"}},{\"id\":{\"name\":\"scr_mine\",\"path\":\"scripts/scr_mine/scr_mine.yy\"}}",
            ",\"ForcedPrefabReferences\":[{\"link\":\"com.test.fx-1.0.0\"}]");
        return data;
    }

    /// <summary>What each `show` printed, in order, without the drawing records.</summary>
    static string[] Shows(string _output) =>
        System.Text.RegularExpressions.Regex.Replace(_output.Replace("\r", ""), "\n *drawn: [^\n]*", "").Split("> show\n").Skip(1).ToArray();

    /// <summary>The list items a show printed, in order.</summary>
    static string Items(string _show) => string.Join(",", _show.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("item \"")).Select(l => l[6..l.IndexOf('"', 6)]));

    /// <summary>
    /// FilterRun(data, "A", "B") runs: open, click button_sort, click A, show, click B, show. That
    /// yields two shows, the second with both clicks applied.
    /// </summary>
    static string[] FilterRun(TestData _data, params string[] _clicks) =>
        Shows(_data.Run(new[] { Open, "click button_sort" }.Concat(_clicks.SelectMany(c => new[] { "click " + c, "show" })).ToArray()));

    [Fact]
    public void NavigatesByTreeListBreadcrumbAndMultiSelection()
    {
        using var data = Library();
        // Clicking a tree node lists that collection's top level, double-clicking the folder item
        // enters it, "<" returns to the root, and a right-click on two nodes selects both.
        var s = Shows(data.Run(Open, "node click Shapes", "show", "item dblclick Zone", "show", "click <", "show", "node rclick Shapes,Effects", "show"));

        Assert.Equal("Zone,scr_area", Items(s[0]));
        Assert.Contains("BreadcrumbStack\n            Button \"<\"\n            VerticalSeparator\n            Button \"Shapes\"\n", s[0]);
        Assert.Equal("obj_circle", Items(s[1]));
        Assert.Contains("Button \"Shapes\"\n            VerticalSeparator\n            Button \"Zone\"\n", s[1]);
        Assert.Contains("node 1 \"Zone\" (selected)", s[1]);
        // At the root the list holds the three collections by name, and there is no back button.
        Assert.Equal("Effects,Misc,Shapes", Items(s[2]));
        Assert.DoesNotContain("Button \"<\"", s[2]);
        // both selected folders' children, and no breadcrumb for several
        Assert.Equal("Zone,obj_spark,scr_area", Items(s[3]));
        Assert.DoesNotContain("Button \"<\"", s[3]);
    }

    [Fact]
    public void CountLabelsFollowTheListOrTheTree()
    {
        using var data = Library();
        // s[0] is before any selection; s[1] is Effects with obj_spark selected; s[2] is the tree
        // layout with Effects expanded; s[3] is the simple layout after the combo popup picks a
        // collection and view_button rebuilds the view.
        var s = Shows(data.Run(Open, "show", "node click Effects", "item click obj_spark", "show",
            "click button_menu", "menu PrefabLibrary_TreeView", "node dblclick Effects", "show",
            "click button_menu", "menu PrefabLibrary_SimpleView", "click tree_combo", "node click Shapes", "click view_button",
            "click tree_combo", "node click Effects", "item click obj_spark", "show"));

        // Three collections at the root give the plural label, and with nothing selected the
        // selection label is disabled and carries no number.
        Assert.Contains("#asset_count_label \"AssetBrowser_ItemCountPlural 3\"", s[0]);
        Assert.Contains("#select_count_label \"AssetBrowser_SelectedCount\" (disabled)", s[0]);
        Assert.Contains("#asset_count_label \"AssetBrowser_ItemCountSingle 1\"", s[1]);
        Assert.Contains("#select_count_label \"AssetBrowser_SelectedCount 1\"\n", s[1]);
        // Tree layout: three roots and the expanded leaf, one selected node
        Assert.Contains("#asset_count_label \"AssetBrowser_ItemCountPlural 4\"", s[2]);
        Assert.Contains("#select_count_label \"AssetBrowser_SelectedCount 1\"\n", s[2]);
        // the view made by the grid/list toggle keeps the labels up to date
        Assert.Contains("#asset_count_label \"AssetBrowser_ItemCountSingle 1\"", s[3]);
        Assert.Contains("#select_count_label \"AssetBrowser_SelectedCount 1\"\n", s[3]);
    }

    [Fact]
    public void ANotesThumbnailIsReadFromItsOwnFolderInTheGridAndTheInfoEditor()
    {
        using var data = new TestData();
        data.Collection("com.test.docs", "1.0.0", "Docs", "Dan", "nt_readme:GMNotes:");
        data.Collection("com.test.bare", "1.0.0", "Bare", "Dan", "nt_other:GMNotes:");
        // Path gives the absolute file path, and that same string must appear verbatim in the
        // drawing record.
        string image = data.Path("prefabs/com.test.docs-1.0.0/notes/nt_readme/nt_readme.png");
        data.Write(image, "png");
        // Only Docs gets a collection thumbnail named after its folder, so Bare's tree row must
        // fall back to the font icon.
        data.Write("prefabs/com.test.docs-1.0.0/com.test.docs-1.0.0.png", "png");
        // Split is used here instead of Shows because the drawn records are what this test checks.
        var s = data.Run(Open, "node click Docs", "show", "item rclick nt_readme", "menu PrefabMetadataEditor_GetPrefabInformation", "show").Split("> show");

        Assert.Contains("drawn: image " + image + " drawn", s[1]);
        // a tree row draws its collection's thumbnail, or the font icon where that fails
        Assert.Matches("node 0 \"Docs\"[^\n]*\n +drawn: image [^\n]*docs-1.0.0.png drawn\n(?! +drawn)", s[1].Replace("\r", ""));
        Assert.Matches("node 0 \"Bare\"\n +drawn: image [^\n]*bare-1.0.0.png failed\n +drawn: icon start_screen_icon_font/icon_G\n", s[1].Replace("\r", ""));
        Assert.Contains("Image #thumbnail\n      drawn: image " + image + " drawn", s[2].Replace("\r", ""));
    }

    [Fact]
    public void SearchListsEveryMatchInAnyCaseAndClearingReturnsToFolders()
    {
        using var data = Library();
        // "O" matches Zone and the three obj_ names in any case; scr_area and the collection names
        // have no o.
        var s = Shows(data.Run(Open, "type search_bar O", "show", "type search_bar sPaRk", "show", "type search_bar ", "show"));

        Assert.Contains("Button \"PrefabLib_AllResults\"", s[0]);
        Assert.Equal("Zone,obj_circle,obj_misc,obj_spark", Items(s[0]));
        Assert.Equal("obj_spark", Items(s[1]));
        // After clearing, the list holds the top-level content of every collection, folder first,
        // and the tree shows the collections again.
        Assert.Equal("Zone,obj_misc,obj_spark,scr_area", Items(s[2]));
        Assert.Contains("node 0 \"Shapes\"", s[2]);
    }

    [Fact]
    public void SortIsAtoZOrZtoAWithFoldersFirst()
    {
        using var data = Library();
        // The third show comes after clicking the checked Z-A entry again and going back to the
        // root with "<".
        var s = Shows(data.Run(Open, "node click Shapes", "click button_sort", "show", "click AssetBrowser_SortZA", "show", "click AssetBrowser_SortZA", "click <", "show"));

        Assert.Contains("\"AssetBrowser_SortAZ\" [x]", s[0]);
        Assert.Equal("Zone,scr_area", Items(s[0]));
        Assert.Contains("\"AssetBrowser_SortAZ\" [ ]", s[1]);
        Assert.Contains("\"AssetBrowser_SortZA\" [x]", s[1]);
        // Z-A leaves the Shapes listing unchanged because the folder Zone stays ahead of scr_area,
        // while the tree roots reverse.
        Assert.Equal("Zone,scr_area", Items(s[1]));
        Assert.Contains("node 0 \"Shapes\" (selected) (collapsed)\n            node 0 \"Misc\"\n            node 0 \"Effects\"", s[1]);
        // unchecking the active sort keeps it checked
        Assert.Contains("\"AssetBrowser_SortZA\" [x]", s[2]);
        Assert.Equal("Shapes,Misc,Effects", Items(s[2]));
    }

    [Fact]
    public void UsedAndOverriddenFiltersExcludeEachOtherAndColourTheSortButton()
    {
        using var data = Library();
        // Each filter click below is made while the previous filter is on, so each show checks
        // that turning one on turns the other off.
        var s = FilterRun(data, "PrefabLibrary_Filter_UsedPrefabCollections", "PrefabLibrary_Filter_UsedPrefabsOnly", "PrefabLibrary_Filter_OverriddenPrefabs", "AssetBrowser_ClearFilters");

        // collections the game links to or forces, without their content
        Assert.Equal("Effects,Shapes", Items(s[0]));
        // While any filter is on, the sort button's icon takes this colour, and it returns to the
        // other value once filters are cleared.
        Assert.Contains("Button #button_sort (pressed) icon ff81de04", s[0]);
        Assert.Equal("obj_circle", Items(s[1]));
        Assert.Contains("\"PrefabLibrary_Filter_UsedPrefabCollections\" [ ]", s[1]);
        // scr_area is listed because the game's scr_mine has a ghost origin pointing to it.
        Assert.Equal("scr_area", Items(s[2]));
        Assert.Contains("\"PrefabLibrary_Filter_UsedPrefabsOnly\" [ ]", s[2]);
        Assert.Contains("\"PrefabLibrary_Filter_OverriddenPrefabs\" [ ]", s[3]);
        Assert.Contains("Button #button_sort (pressed) icon ffc0c0c0", s[3]);
        Assert.Contains("item \"scr_area\"", s[3]);
    }

    [Fact]
    public void EffectsSplitRecentAndFavouritesFilters()
    {
        using var data = Library();
        // A collection whose id has the maker prefix and whose author is the maker author counts
        // as an effect collection, so the default view hides it.
        data.Collection(TestData.MakerIdPrefix + "gm_effect_glow", "1.0.0", "Glow", PrefabLibraryModule.GAMEMAKER_AUTHOR, "obj_glow:GMObject:");
        // Favouriting scr_area and dragging obj_circle are what make them the favourite and the
        // recent prefab. Each filter is clicked a second time to turn it off before the next one
        // is tested.
        var s = Shows(data.Run(Open, "show", "node click Shapes", "item rclick scr_area", "menu GMLVisualToolbox_Menu_Favorite",
            "item dblclick Zone", "drag obj_circle", "click button_sort",
            "click GMLVisualModule_Toolbox_Favorites", "show", "click GMLVisualModule_Toolbox_Favorites",
            "click PrefabLibrary_Filter_RecentPrefabs", "show", "click PrefabLibrary_Filter_RecentPrefabs",
            "click Inspector_Category_FiltersEffects", "show"));

        Assert.DoesNotContain("\"Glow\"", s[0]);
        Assert.Equal("scr_area", Items(s[1]));
        Assert.Equal("obj_circle", Items(s[2]));
        Assert.Equal("obj_glow", Items(s[3]));
        // The effects filter swaps the tree to effect collections only, so Glow appears and Shapes
        // does not.
        Assert.Contains("node 0 \"Glow\"", s[3]);
        Assert.DoesNotContain("node 0 \"Shapes\"", s[3]);
    }

    [Fact]
    public void AuthorTypeAndTagFiltersWithTheirAllBoxes()
    {
        using var data = Library();
        // Clicking one author narrows the list to that author alone. Each All box, once clicked,
        // clears the single boxes it covers, and clicking a tag keeps only the assets with that
        // tag.
        var s = FilterRun(data, "Bob", "PrefabLibrary_AllAuthors", "ResourceType_GMScript", "AssetBrowser_AllTypes", "round");

        Assert.Contains("CheckBox \"" + PrefabLibraryModule.GAMEMAKER_AUTHOR + "\" [ ]", s[0]);
        Assert.Contains("CheckBox \"PrefabLibrary_AllAuthors\" [ ]", s[0]);
        Assert.Equal("Effects", Items(s[0]));
        Assert.Contains("CheckBox \"Bob\" [ ]", s[1]);
        Assert.Contains("CheckBox \"PrefabLibrary_AllAuthors\" [x]", s[1]);
        Assert.Equal("scr_area", Items(s[2]));
        Assert.Contains("CheckBox \"AssetBrowser_AllTypes\" [ ]", s[2]);
        Assert.Contains("CheckBox \"ResourceType_GMScript\" [ ]", s[3]);
        Assert.Equal("obj_circle", Items(s[4]));
    }

    [Fact]
    public void LayoutsMoveTheTreeAndTheViewButtonSwapsGridAndList()
    {
        using var data = Library();
        // The layout menu is read with the menu still open after the first show. Simple view
        // replaces the tree with a combo whose popup picks the collection, tree view drops the
        // breadcrumb, and view_button toggles between the grid and a list whose rows add type,
        // version and collection.
        var s = Shows(data.Run(Open, "click button_menu", "menu PrefabLibrary_VerticalView", "click button_menu", "show",
            "menu PrefabLibrary_SimpleView", "click tree_combo", "show", "node click Effects", "show",
            "click button_menu", "menu PrefabLibrary_TreeView", "node dblclick Effects", "show",
            "click button_menu", "menu PrefabLibrary_HorizontalView", "click view_button", "show", "click view_button", "show"));

        Assert.Contains("entry \"PrefabLibrary_HorizontalView\" [ ]\n  entry \"PrefabLibrary_VerticalView\" [x]", s[0]);
        Assert.Contains("cell 0,1\n      GUIBase\n        GUIBase #breadcrumb_cell", s[0]);
        Assert.Contains("GUIBase #tree_combo\n            Label #tree_combo_label \"...\"", s[1]);
        Assert.Contains("PopupWindow\n  PrefabTree\n    node 0 \"Effects\"", s[1]);
        Assert.Contains("Label #tree_combo_label \"Effects\"", s[2]);
        Assert.DoesNotContain("PopupWindow", s[2]);
        Assert.Equal("obj_spark", Items(s[2]));
        Assert.Contains("node 0 \"Effects\" (selected)\n            node 1 \"obj_spark\"", s[3]);
        Assert.DoesNotContain("#breadcrumb_cell", s[3]);
        Assert.Contains("PrefabItemList", s[4]);
        Assert.Contains("item \"obj_spark | ResourceTypeSingular_GMObject | 1.0.0 | Effects\"", s[4]);
        Assert.Contains("PrefabItemGrid\n            item \"obj_spark\"", s[5]);
    }

    [Fact]
    public void LayoutAndViewArePreferencesAndTheProjectLayoutReopensTheWindow()
    {
        using var data = Library();
        // Saving the layout stores the grid/list and tree choices as preferences. The project
        // layout close event shuts the window, so the first show has no library window.
        string first = data.Run(Open, "click view_button", "click button_menu", "menu PrefabLibrary_TreeView", "layout save", "event close_project_layout", "show");
        // Moving the saved left edge from 0 to 40 proves the restored window takes its position
        // from this file.
        File.WriteAllText(data.Path("user/layout.xml"), File.ReadAllText(data.Path("user/layout.xml")).Replace("left=\"0 ", "left=\"40 "));
        // Switching to horizontal after the restore still shows a list, so the list view choice
        // was remembered on its own.
        var s = Shows(data.Run("layout restore", "show", "click button_menu", "menu PrefabLibrary_HorizontalView", "show"));

        Assert.Contains("log: preferences saved", first);
        Assert.DoesNotContain("Window \"Prefab Library", Shows(first)[0]);
        Assert.Contains("Window \"Prefab Library - Available Prefabs\" at 40,0 ", s[0]);
        Assert.Contains("log: restore dock state", s[0]);
        Assert.DoesNotContain("#breadcrumb_cell", s[0]);
        Assert.Contains("node 0 \"Effects\"", s[0]);
        Assert.Contains("PrefabItemList", s[1]);
    }

    [Fact]
    public void RefreshFindsNewCollectionsAndAnEmptyLibrarySaysSo()
    {
        // The library starts empty, and the Shapes files are built in a separate TestData so they
        // can arrive only after the first show.
        using var data = new TestData();
        var shapes = new TestData();
        shapes.Collection("com.test.shapes", "1.0.0", "Shapes", "Alice", "scr_area:GMScript:");
        // RunPaused runs the open and the first show, then the callback that copies the files, and
        // then the refresh and the second show.
        var s = Shows(data.RunPaused(new[] { Open, "show" }, () =>
        {
            foreach (var f in Directory.GetFiles(shapes.Path("prefabs"), "*", SearchOption.AllDirectories))
            {
                // The relative path keeps the prefabs/... layout, so the files land where the
                // library scans.
                data.Write(Path.GetRelativePath(shapes.Dir, f), File.ReadAllText(f));
            }
            shapes.Dispose();
        }, "command refresh_prefabs", "show"));

        Assert.Contains("StackPanel #prefab_library_empty\n", s[0]);
        Assert.Contains("Label #prefab_library_empty_description \"Prefab_Library_empty_description\"", s[0]);
        Assert.Contains("StackPanel #prefab_library_empty (hidden)", s[1]);
        Assert.Equal("Shapes", Items(s[1]));
    }

    [Fact]
    public void APrefabProjectListsItsOwnExports()
    {
        using var data = new TestData();
        // With prefab.json in the game folder, the window lists the project's own exports instead
        // of installed collections, so Effects is absent.
        data.Write("Game/objects/obj_a/obj_a.yy", "{\"resourceType\":\"GMObject\",\"%Name\":\"obj_a\",\"tags\":[],\"eventList\":[]}");
        data.Game("{\"id\":{\"name\":\"obj_a\",\"path\":\"objects/obj_a/obj_a.yy\"}}");
        data.Write("Game/prefab.json", "{\"PackageId\":\"com.me.mine\",\"Version\":\"1.0.0\",\"DisplayName\":\"Mine\",\"Author\":\"Me\",\"Exports\":["
            + "{\"AssetName\":\"obj_a\",\"ResourceType\":\"GMObject\",\"DisplayName\":\"Thing\",\"FolderPath\":\"\",\"ImageFileName\":\"obj_a.png\"}]}");
        data.Collection("com.test.fx", "1.0.0", "Effects", "Bob", "obj_spark:GMObject:");
        var s = Shows(data.Run(Open, "show", "node click Mine", "show"));

        Assert.Contains("Window \"Prefab Library - Exports\"", s[0]);
        Assert.Equal("Mine", Items(s[0]));
        Assert.DoesNotContain("Effects", s[0]);
        Assert.Contains("StackPanel #prefab_library_empty (hidden)", s[0]);
        // An export is listed by its DisplayName, not by its asset name.
        Assert.Equal("Thing", Items(s[1]));
    }

    [Fact]
    public void AFavouriteLetsItsOwnDescendantsThroughAndNoOthers()
    {
        using var data = Library();
        // Effects is favourited from the root list and Zone from inside Shapes. The Favourites
        // filter then keeps each favourite and its descendants, but not obj_misc or scr_area.
        var s = Shows(data.Run(Open, "item rclick Effects", "menu GMLVisualToolbox_Menu_Favorite", "node click Shapes", "item rclick Zone", "menu GMLVisualToolbox_Menu_Favorite",
            "click button_sort", "click GMLVisualModule_Toolbox_Favorites", "show"));

        Assert.Equal("Effects,Zone,obj_circle,obj_spark", Items(s[0]));
        Assert.Contains("node 0 \"Effects\"\n            node 1 \"obj_spark\"\n            node 1 \"Zone\"\n            node 2 \"obj_circle\"\n", s[0]);
    }

    [Fact]
    public void SortFilterParamsRaiseOnlyRealChanges()
    {
        var p = new SortFilterParams();
        var events = new List<string>();
        // Each event is recorded as "s" for a sort change and "f" for a filter change, or "sf" for
        // both.
        p.OnSortFilterChanged.DoEveryTime((s, f) => events.Add($"{(s ? "s" : "")}{(f ? "f" : "")}"));

        p.ResetFilter();
        p.SortType = SortFilterParams.eSortType.AtoZ;
        p.SortType = SortFilterParams.eSortType.ZtoA;
        p.FilterEffectPrefabs = true;
        p.Authors = new() { "a", "b", "a" };
        p.Authors = new() { "b", "a" };
        p.TagList = null;
        p.SetTypes(new() { "GMObject" });
        p.SetTypes(new() { "GMObject" });
        p.SearchTerm = "x";
        p.SearchTerm = "x";
        // The expected string has two sort events and four filter events across the calls above.
        // Repeated values, and the author set given again in another order, must raise nothing,
        // and the duplicate "a" is dropped.
        Assert.Equal("s,s,f,f,f,f", string.Join(",", events));
        Assert.Equal(2, p.Authors.Count);

        events.Clear();
        p.ResetFilter();
        // The reset raises a single filter event. Afterwards nothing counts as filtered and the
        // types are empty, but the effect-prefab flag keeps its value.
        Assert.Equal("f", string.Join(",", events));
        Assert.False(p.IsFiltered);
        Assert.True(p.FilterEffectPrefabs);
        Assert.Empty(p.Types);
    }
}
