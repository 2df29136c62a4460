using System.Diagnostics;

namespace PrefabPlugin.Tests;

/// <summary>
/// A folder of test data (settings, a game project, prefab collections) and a run of the example
/// host on it, in its own process, with a console script.
/// </summary>
sealed class TestData : IDisposable
{
    /// <summary>The package-id prefix that the plug-in's own code gives the maker's collections (room effects, SDF shaders).</summary>
    public static readonly string MakerIdPrefix = "io." + SolbeTec.Plugins.PrefabPlugin.PrefabLibraryModule.GAMEMAKER_AUTHOR.ToLowerInvariant() + ".";

    public readonly string Dir = Directory.CreateTempSubdirectory("prefabtest").FullName;

    public TestData(string _features = "\"prefab-library\",\"prefab-builder\"")
    {
        Write("settings.json", "{\"project\":\"Game/Game.yyp\",\"userDirectory\":\"user\",\"environmentPackages\":\"prefabs\",\"packageStore\":\"store\",\"tempDirectory\":\"temp\",\"myProjectsDirectory\":\"projects\",\"features\":[" + _features + "],\"internalDeveloper\":false,\"codeEditor2\":true}");
        Game("");
    }

    public string Path(string _relative) => System.IO.Path.Combine(Dir, _relative);

    public void Write(string _relative, string _text)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path(_relative)));
        File.WriteAllText(Path(_relative), _text);
    }

    /// <summary>The game project; _extra is more top-level JSON members, e.g. ForcedPrefabReferences.</summary>
    public void Game(string _resources, string _extra = "")
    {
        Write("Game/Game.yyp", "{\"resourceType\":\"GMProject\",\"name\":\"Game\",\"resources\":[" + _resources + "],\"Folders\":[]" + _extra + "}");
    }

    /// <summary>
    /// A collection under a prefab root; each export is "AssetName:ResourceType:FolderPath", and
    /// gets its .yy file under the collection's folder.
    /// </summary>
    public string Collection(string _id, string _version, string _displayName, string _author, params string[] _exports)
    {
        string name = _id + "-" + _version, folder = "prefabs/" + name + "/";
        var exports = new List<string>();
        var resources = new List<string>();
        foreach (var export in _exports)
        {
            var parts = export.Split(':');
            string yy = parts[1].Substring(2).ToLower().TrimEnd('s') + "s/" + parts[0] + "/" + parts[0] + ".yy";
            Write(folder + yy, "{\"resourceType\":\"" + parts[1] + "\",\"%Name\":\"" + parts[0] + "\",\"tags\":[],\"eventList\":[]}");
            resources.Add("{\"id\":{\"name\":\"" + parts[0] + "\",\"path\":\"" + yy + "\"}}");
            exports.Add("{\"AssetName\":\"" + parts[0] + "\",\"ResourceType\":\"" + parts[1] + "\",\"DisplayName\":\"" + parts[0] + "\",\"FolderPath\":\"" + parts[2] + "\",\"ImageFileName\":\"" + parts[0] + ".png\"}");
        }
        Write(folder + "prefab.json", "{\"PackageId\":\"" + _id + "\",\"Version\":\"" + _version + "\",\"DisplayName\":\"" + _displayName + "\",\"Author\":\"" + _author + "\",\"Exports\":[" + string.Join(",", exports) + "]}");
        Write(folder + name + ".yyp", "{\"resourceType\":\"GMProject\",\"name\":\"" + name + "\",\"resources\":[" + string.Join(",", resources) + "],\"Folders\":[]}");
        return name;
    }

    /// <summary>Packs an installed collection's folder into _dir as "<name>.yymps"; the folder goes unless _keep.</summary>
    public string Archive(string _collection, string _dir, bool _keep = false)
    {
        string file = Path(_dir + "/" + _collection + ".yymps");
        Directory.CreateDirectory(Path(_dir));
        System.IO.Compression.ZipFile.CreateFromDirectory(Path("prefabs/" + _collection), file);
        if (!_keep)
        {
            Directory.Delete(Path("prefabs/" + _collection), true);
        }
        return file;
    }

    /// <summary>Runs the example host on this folder with the console lines given; returns what it printed.</summary>
    public string Run(params string[] _lines) => RunPaused(_lines, null);

    /// <summary>Runs the host with the first lines; given _between, waits until they are done, calls it, then sends the rest.</summary>
    public string RunPaused(string[] _first, Action _between, params string[] _rest)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(System.IO.Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        start.ArgumentList.Add(Path("settings.json"));
        using var process = Process.Start(start);
        var error = process.StandardError.ReadToEndAsync();
        var output = new System.Text.StringBuilder();
        if (_between != null)
        {
            process.StandardInput.WriteLine(string.Join("\n", _first) + "\nevent paused");
            process.StandardInput.Flush();
            for (string line; (line = process.StandardOutput.ReadLine()) != null && line != "event paused";)
            {
                output.AppendLine(line);
            }
            _between();
            _first = _rest;
        }
        process.StandardInput.Write(string.Join("\n", _first) + "\nquit\n");
        process.StandardInput.Close();
        output.Append(process.StandardOutput.ReadToEnd());
        Assert.True(process.WaitForExit(120000), "host did not quit");
        return output + error.Result;
    }

    public void Dispose() => Directory.Delete(Dir, true);
}
