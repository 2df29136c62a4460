// Stand-in for the IDE host: the IDE's path helper, on System.IO.Path.
namespace SolbeTec.Core.Utils
{
    public static class EvdaRenPath
    {
        public static string Combine(params string[] _parts) => Path.Combine(_parts);
        public static string GetFileName(string _path) => Path.GetFileName(_path);
        public static string GetFileNameWithoutExtension(string _path) => Path.GetFileNameWithoutExtension(_path);
        public static string GetDirectoryName(string _path) => Path.GetDirectoryName(_path);
        public static char[] GetInvalidFileNameChars() => Path.GetInvalidFileNameChars();
        public static string GetLastDirectoryName(string _path) => Path.GetFileName(_path.TrimEnd('/', '\\'));
    }
}
