// Stand-in for the IDE host: file commands and their sequential runner (undoing what ran when one fails).
using SolbeTec.Resources;

namespace SolbeTec.Resources.ExecutableCommandFramework
{
    public interface IExecutableCommand
    {
        string Description { get; }
        void Execute();
        void Unwind();
    }

    public class ExecutableCommand : IExecutableCommand
    {
        public Func<string> Describe;
        public Action Run, Undo;
        public string Description => Describe();
        public void Execute() => Run();
        public void Unwind() => Undo?.Invoke();
        public static IExecutableCommand Of(Func<string> _describe, Action _run) => new ExecutableCommand { Describe = _describe, Run = _run };
    }

    public static class FileIOCommand
    {
        public static IExecutableCommand CopyFolderWithUnwind(string _from, string _to) => new ExecutableCommand
        {
            Describe = () => $"Copy folder '{_from}' to '{_to}'",
            Run = () => FileIO.CopyFolder(_from, _to),
            Undo = () => { if (Directory.Exists(_to)) Directory.Delete(_to, true); }
        };

        public static IExecutableCommand WriteDataFile(string _path, Func<byte[]> _data) => ExecutableCommand.Of(() => $"Write '{_path}'", () =>
        {
            Directory.CreateDirectory(FileIO.FolderName(_path));
            File.WriteAllBytes(_path, _data());
        });

        public static IExecutableCommand CreateFolder(string _path)
        {
            bool made = false;
            return new ExecutableCommand
            {
                Describe = () => $"Create folder '{_path}'",
                Run = () => { made = !Directory.Exists(_path); Directory.CreateDirectory(_path); },
                Undo = () => { if (made && !Directory.EnumerateFileSystemEntries(_path).Any()) Directory.Delete(_path); }
            };
        }
    }

    public static class FileWatcherCommands
    {
        public static IExecutableCommand DisableWatchingOf(GMProject _p, GMProject _owner) => new ExecutableCommand
        {
            Describe = () => $"Stop watching {_p.name}",
            Run = () => { },
            Undo = () => IdeHost.Host.Log($"Watch {_p.name}")
        };
        public static IExecutableCommand EnableWatchingOf(GMProject _p, GMProject _owner) => ExecutableCommand.Of(() => $"Watch {_p.name}", () => { });
    }

    public static class Runner
    {
        public static readonly Action<string> StandardTraceAction = IdeHost.Host.Log;

        public static void RunSequence(IEnumerable<IExecutableCommand> _commands, Action<string> _trace, Action<int, int> _progress = null)
        {
            var list = _commands.ToList();
            var done = new Stack<IExecutableCommand>();
            try
            {
                foreach (var c in list)
                {
                    _trace?.Invoke(c.Description);
                    c.Execute();
                    done.Push(c);
                    _progress?.Invoke(done.Count, list.Count);
                }
            }
            catch (Exception e)
            {
                _trace?.Invoke("Failed: " + e.Message + "; undoing");
                while (done.Count > 0)
                {
                    done.Pop().Unwind();
                }
                throw;
            }
        }
    }
}
