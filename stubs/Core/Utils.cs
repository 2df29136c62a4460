// Stand-in for the IDE host: output log, messages, macro expansion and small helpers.
using System.IO.Compression;
using IdeHost;

namespace SolbeTec.Core.Utils
{
    public enum eLog
    {
        DEBUG,
        WARNING,
        ERROR,
        FileSystem,
        Packaging,
        error = ERROR,
        Log_Error = ERROR
    }

    public static class Log
    {
        public static void WriteLine(eLog _level, string _format, params object[] _args)
        {
            Write(_level, _format, _args);
        }

        public static void Write(eLog _level, string _format, params object[] _args)
        {
            Host.Log(_level + ": " + (_args.Length > 0 ? string.Format(_format, _args) : _format));
        }
    }

    public static class StudioConsole
    {
        public static void WriteLine(string _text) => Host.Log(_text);
    }

    public static class MessageIO
    {
        public enum IDEMessageType
        {
            Warning
        }

        public static void ShowDebugInfo(string _text) => Host.Log("debug: " + _text);

        public static void ShowIDEMessage(IDEMessageType _type, string _title, string _message, params object[] _args)
        {
            SolbeTec.GUI.Gadgets.MessageDialog.ShowWarning(_title, _message, _args.Select(a => a?.ToString()).ToArray());
        }
    }

    public static class MacroExpansion
    {
        public static string Expand(string _text)
        {
            if (_text == null || !_text.Contains("${"))
            {
                return _text;
            }
            var s = Host.Settings;
            string proj = s.ProjectPath;
            return _text.Replace("${user_directory}", s.UserDirectory)
                .Replace("${project_dir}", proj == null ? "" : Path.GetDirectoryName(proj))
                .Replace("${project_name}", proj == null ? "" : Path.GetFileNameWithoutExtension(proj))
                .Replace("${temp_directory}", s.TempDirectory)
                .Replace("${my_projects_directory}", s.MyProjectsDirectory)
                .Replace("${current_skin}", Path.Combine(s.SettingsDir, "skin"));
        }
    }

    public static class ZipUtil
    {
        public static void ExtractZipArchive(string _file, string _dest, ref string _error, Action<float> _progress)
        {
            try
            {
                ZipFile.ExtractToDirectory(MacroExpansion.Expand(_file), MacroExpansion.Expand(_dest), true);
                _progress(1f);
            }
            catch (Exception e)
            {
                _error = e.Message;
            }
        }
    }

    public static class CollectionExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> _items, Action<T> _action)
        {
            foreach (var i in _items.ToList())
            {
                _action(i);
            }
        }

        public static string StringJoin<T>(this IEnumerable<T> _items, string _sep) => string.Join(_sep, _items);
    }
}

namespace SolbeTec.Utils
{
    public static class SearchReplace
    {
        public class Result
        {
            public SolbeTec.Resources.ResourceBase subresource;
        }
    }
}
