/*
 * Runs the host on a console script with two collections installed and checks the text dump of the
 * Prefab Library window: the title, a node per collection, and what appears once the Shapes node
 * is opened. The run should log that the plug-in loaded, end on its unload line and contain no
 * exception.
 */
namespace PrefabPlugin.Tests;

public class StartTests
{
    [Fact]
    public void LibraryOpensWithCollectionsAndTheirExports()
    {
        using var data = new TestData();
        // The third colon-separated field of an export spec names its folder, so obj_circle is
        // expected under an item "Round" while scr_area, with an empty field, appears directly.
        data.Collection("com.test.shapes", "1.0.0", "Shapes", "Someone", "obj_circle:GMObject:Round", "scr_area:GMScript:");
        data.Collection("com.test.fx", "2.0.0", "Effects", "Other", "obj_spark:GMObject:");

        // The script opens the library, clicks the Shapes node between two dumps, then opens the
        // library again so the final dump shows the state after a repeated open.
        string output = data.Run("event open_prefab_library", "show", "node click Shapes", "show", "event open_prefab_library", "show");

        Assert.Contains("Window \"Prefab Library - Available Prefabs\"", output);
        Assert.Contains("node 0 \"Shapes\" (collapsed)", output);
        Assert.Contains("node 0 \"Effects\"", output);
        Assert.Contains("item \"Effects\"", output);
        Assert.Contains("AssetBrowser_ItemCountPlural 2", output);
        // inside the collection: its folder and its export
        Assert.Contains("item \"Round\"", output);
        Assert.Contains("item \"scr_area\"", output);
        Assert.Contains("plug-in loaded: PrefabPlugin", output);
        // EndsWith rather than Contains: the unload line must be the very last thing written,
        // after every scripted line has run.
        Assert.EndsWith("log: plug-in unloaded: PrefabPlugin\n", output);
        Assert.DoesNotContain("Exception", output);
        // a second open focuses the one window
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(output.Split("> show").Last(), "Window \"Prefab Library"));
    }
}
