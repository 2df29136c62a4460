// Stand-in for the IDE host: the file API (requests run at once; wait() gives their result) and the save-file dialog.
using System.Xml;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace Core.CoreOS.FileAPI
{
    public enum FileError
    {
        Ok,
        Success = Ok,
        NotFound,
        Error
    }

    public enum eFileMode
    {
        Create
    }
}

namespace SolbeTec.FileAPI
{
    public delegate void FileCallback(object _result, object _userData);
    public delegate void FileErrorCallback(object _result, string _message, object _userData);

    public class FileRequest
    {
        public FileError Result;
        public FileError wait() => Result;
    }

    public interface ISaveFileDialog
    {
        List<Tuple<string, string>> Filters { get; }
        string FileName { get; set; }
        string InitialDirectory { get; set; }
        void ShowDialog(FileCallback _ok, FileErrorCallback _cancel = null);
    }

    public class SaveFileDialogState : ISaveFileDialog
    {
        public List<Tuple<string, string>> Filters { get; } = new();
        public string FileName { get; set; }
        public string InitialDirectory { get; set; }

        // Waits for the console's `answer`: a path calls _ok, cancel calls _cancel.
        public void ShowDialog(FileCallback _ok, FileErrorCallback _cancel = null)
        {
            IdeHost.Screen.AskFile($"save {FileIO.PathCombine(InitialDirectory, FileName)} ({string.Join(", ", Filters.Select(f => f.Item2))})", p =>
            {
                if (p == null) _cancel?.Invoke(null, "cancelled", null);
                else _ok(Path.GetFullPath(MacroExpansion.Expand(p)), null);
            });
        }
    }

    public static class FileSystem
    {
        static FileRequest Do(string _path, Func<string, object> _work, FileCallback _ok, FileErrorCallback _err, object _ud = null)
        {
            object r;
            try
            {
                r = _work(MacroExpansion.Expand(_path));
            }
            catch (Exception e)
            {
                var code = e is FileNotFoundException or DirectoryNotFoundException ? FileError.NotFound : FileError.Error;
                _err?.Invoke(code, e.Message, _ud);
                return new FileRequest { Result = code };
            }
            _ok?.Invoke(r, _ud);
            return new FileRequest();
        }

        public static FileRequest ReadText(string _path, FileCallback _ok, FileErrorCallback _err = null) => Do(_path, File.ReadAllText, _ok, _err);
        public static FileRequest ReadBinary(string _path, FileCallback _ok, FileErrorCallback _err = null) => Do(_path, File.ReadAllBytes, _ok, _err);

        public static FileRequest ReadXML(string _path, FileCallback _ok, FileErrorCallback _err = null) => Do(_path, p =>
        {
            var d = new XmlDocument();
            d.Load(p);
            return d;
        }, _ok, _err);

        public static FileRequest WriteText(string _path, string _text, eFileMode _mode, FileCallback _ok = null, FileErrorCallback _err = null) => Do(_path, p =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(p)));
            File.WriteAllText(p, _text);
            return p;
        }, _ok, _err);

        public static FileRequest WriteXML(string _path, XmlDocument _doc, FileCallback _ok, FileErrorCallback _err = null) => Do(_path, p =>
        {
            _doc.Save(p);
            return p;
        }, _ok, _err);

        public static FileRequest GetDirectoryEntries(string _path, FileCallback _ok) => GetDirectoryEntries(_path, "*", SearchOption.TopDirectoryOnly, _ok);

        public static FileRequest GetDirectoryEntries(string _path, string _pattern, SearchOption _opt, FileCallback _ok, FileErrorCallback _err = null, object _ud = null) =>
            Do(_path, p => Directory.GetFileSystemEntries(p, _pattern, _opt), _ok, _err, _ud);

        public static FileRequest GetFiles(string _path, string _pattern, SearchOption _opt, FileCallback _ok, FileErrorCallback _err = null) =>
            Do(_path, p => Directory.GetFiles(p, _pattern, _opt), _ok, _err);

        public static FileRequest DeleteDirectory(string _path, FileCallback _ok) => Do(_path, p =>
        {
            Directory.Delete(p, true);
            SolbeTec.Resources.YYPSerialiser.Service.Forget(p);
            return p;
        }, _ok, null);

        public static FileRequest CreateDirectory(string _path) => Do(_path, Directory.CreateDirectory, null, null);
        public static FileRequest FileExists(string _path) => new() { Result = File.Exists(MacroExpansion.Expand(_path)) ? FileError.Ok : FileError.NotFound };
        public static FileRequest DirectoryExists(string _path) => new() { Result = Directory.Exists(MacroExpansion.Expand(_path)) ? FileError.Ok : FileError.NotFound };
        public static ISaveFileDialog SaveFileDialog() => new SaveFileDialogState();
        public static void OpenLocation(string _path) => IdeHost.Host.Log("open location: " + _path);
    }
}
