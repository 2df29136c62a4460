// Starts the IDE stand-in with the prefab plug-in; the console then reads commands from standard input.
using System.Runtime.CompilerServices;

static class Program
{
    static int Main(string[] args)
    {
        string settings = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(Folder(), "settings.json");
        return IdeHost.Start.Run(settings, typeof(SolbeTec.Plugins.PrefabPlugin.EntryPoint), Console.In, Console.Out);
    }

    static string Folder([CallerFilePath] string _file = "") => Path.GetDirectoryName(_file);
}
