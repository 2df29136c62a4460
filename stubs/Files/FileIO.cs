// Stand-in for the IDE host: path and file helpers (paths use '/').
namespace SolbeTec.Resources
{
    public static class FileIO
    {
        public static string PathCombine(params string[] _parts) => ResourceReferencePath(Path.Combine(_parts.Where(p => !string.IsNullOrEmpty(p)).ToArray()));
        public static string ResourceReferencePath(string _p) => _p?.Replace('\\', '/');
        public static string ChangeExtension(string _p, string _ext) => ResourceReferencePath(Path.ChangeExtension(_p, _ext));
        public static string FolderName(string _p) => ResourceReferencePath(Path.GetDirectoryName(_p));
        public static string GetFileName(string _p) => Path.GetFileName(_p);
        public static bool CheckFileExists(string _p) => File.Exists(_p);
        public static bool CheckFolderExists(string _p) => Directory.Exists(_p);
        public static List<string> GetFolderNamesFromFolder(string _p) => Directory.Exists(_p) ? Directory.GetDirectories(_p).Select(ResourceReferencePath).OrderBy(d => d).ToList() : null;
        public static List<string> GetFileNamesFromFolder(string _p) => Directory.Exists(_p) ? Directory.GetFiles(_p).Select(ResourceReferencePath).OrderBy(d => d).ToList() : new();
        public static byte[] ReadDataFile(string _p) => File.ReadAllBytes(_p);
        public static void MoveFolder(string _from, string _to) => Directory.Move(_from, _to);
        public static void CopyFile(string _from, string _to) => File.Copy(_from, _to, true);

        public static void DeleteFile(string _p)
        {
            if (File.Exists(_p)) File.Delete(_p);
        }

        public static void CopyFolder(string _from, string _to)
        {
            Directory.CreateDirectory(_to);
            foreach (var f in Directory.GetFiles(_from))
            {
                File.Copy(f, Path.Combine(_to, Path.GetFileName(f)), true);
            }
            foreach (var d in Directory.GetDirectories(_from))
            {
                CopyFolder(d, Path.Combine(_to, Path.GetFileName(d)));
            }
        }
    }
}
