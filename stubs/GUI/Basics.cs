// Stand-in for the IDE host: GUI primitives, measurements, styles, language, drawing records.
using SolbeTec.GUI;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using Core.CoreOS.Graphics;

namespace SolbeTec.Core.Utils
{
    public struct rect
    {
        public float x, y, w, h;
        public rect(float _x, float _y, float _w, float _h, bool _wh = true)
        {
            x = _x; y = _y; w = _w; h = _h;
        }
        public float left => x;
        public float top => y;
        public float right => x + w;
        public float bottom => y + h;
    }

    public struct point
    {
        public float x, y;
        public point(float _x, float _y)
        {
            x = _x; y = _y;
        }
    }

    public class Colour
    {
        public uint argb;
        public Colour(uint _argb)
        {
            argb = _argb;
        }
        public Colour(Colour _colour) : this(_colour.argb)
        {
        }
        public float alphaf
        {
            get => (argb >> 24) / 255f;
            set => argb = (argb & 0xffffff) | ((uint)(value * 255) << 24);
        }
        public static Colour White => new(0xffffffff);
        public static Colour Gray => new(0xff808080);
        public static Colour SlateGrey => new(0xff908070);
        public override string ToString() => argb.ToString("x8");
    }

    [Flags]
    public enum eMouseButtons
    {
        MouseLeft = 1,
        MouseRight = 2,
        Right = MouseRight,
    }

    public static class Language
    {
        public static string GetString(string _key, params string[] _args)
        {
            return _args == null || _args.Length == 0 ? _key : _key + " " + string.Join(" ", _args);
        }
    }
}

namespace SolbeTec.GUI
{
    public enum eGUIMeasurementMode
    {
        eGUIMeasurementMode_Pixel,
        DPI_PIXEL,
        Percentage,
    }

    public struct GUIMeasurement
    {
        public float Value;
        public eGUIMeasurementMode Mode;
        public GUIMeasurement(float _v, eGUIMeasurementMode _m = eGUIMeasurementMode.DPI_PIXEL)
        {
            Value = _v; Mode = _m;
        }
        public static GUIMeasurement DpiPixels(float _v) => new(_v);
        public static GUIMeasurement NativePixels(float _v) => new(_v, eGUIMeasurementMode.eGUIMeasurementMode_Pixel);
        public static GUIMeasurement Percentage(float _v) => new(_v, eGUIMeasurementMode.Percentage);
        public static GUIMeasurement ZeroDpiPixels => new(0);
        public float ToPixels(GUIBase _g) => ToPixels(_g?.parent == null ? 800 : _g.parent.RelativeContentRect.w);
        public float ToPixels(float _parentSize) => Mode == eGUIMeasurementMode.Percentage ? _parentSize * Value / 100 : Value;
        public override string ToString() => Mode == eGUIMeasurementMode.Percentage ? Value + "%" : Value.ToString();
    }

    public static class GUIMeasurementExtensions
    {
        public static GUIMeasurement DpiPixels(this float _v) => GUIMeasurement.DpiPixels(_v);
    }

    public enum eGUIDirection
    {
        X,
        Y,
    }
}

namespace SolbeTec.GUI.Layout
{
    public static class GUILayout
    {
        public static float CalculateValue(float _dpi, GUIMeasurement _m) => _m.ToPixels(0) * _dpi;
    }
}

namespace SolbeTec.GUI.Styles
{
    public enum eCSSMode
    {
        Full,
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class CSSAttribute : Attribute
    {
        public string Name, Description;
        public eCSSMode Mode;
        public CSSAttribute(string _name, string _desc, eCSSMode _mode = eCSSMode.Full)
        {
            Name = _name; Description = _desc; Mode = _mode;
        }
    }

    public static class StyleManager
    {
        public static Colour DefaultFontIconColour = new(0xffc0c0c0);
        public static void Set(GUIBase _g, string _style) => _g.StyleName = _style;
    }

    public class GUIFrame
    {
        public GUIStyle Style;
        public void RenderFrame(float _x, float _y, float _w, float _h, Colour _colour, float _dpi)
        {
            Scene.Record($"frame {Style.StyleName} {_x},{_y} {_w}x{_h}");
        }
    }

    public class GUIStyle
    {
        public string StyleName;
        public GUIFrame Frame;
        public GUIStyle()
        {
            Frame = new GUIFrame { Style = this };
        }
        public static string ResolveGUIPath(string _path) => _path;
    }
}

namespace Core.CoreOS.Graphics
{
    [Flags]
    public enum RendererTextureFlags
    {
        Clamp = 1,
        Linear = 2,
    }

    [Flags]
    public enum RendererTextureMode
    {
        Minification = 1,
        Magnification = 2,
    }
}

namespace SolbeTec.Graphics
{
    public static class CachedTextureManager
    {
        public enum DrawImageFromFileResult
        {
            Drawn,
            PreviouslyFoundAndDrawn,
            DrewNothing,
            Failed,
        }
    }

    public interface IImageLoadCompletionListener
    {
        void ImageLoadCompletionHandler(AsyncImageLoadCompletions recentCompletions);
    }

    public class AsyncImageLoadCompletions
    {
        public HashSet<string> Files = new();
        public HashSet<SolbeTec.GUI.Styles.GUIStyle> Styles = new();
        public bool ContainsFileCompletion(string _file) => _file != null && Files.Contains(_file);
        public bool ContainsGUIStyleCompletion(SolbeTec.GUI.Styles.GUIStyle _s) => Styles.Contains(_s);
    }

    public static class Scene
    {
        public enum eImageStretchAndAlignment
        {
            ABS_MIN,
            FitCenter,
            StretchedToFitRectangle,
        }

        [ThreadStatic]
        public static GUIBase Current;

        public static void Record(string _what)
        {
            Current?.Drawn.Add(_what);
        }

        public static CachedTextureManager.DrawImageFromFileResult DrawImageFromFile(string _path, rect _r, eImageStretchAndAlignment _stretch, RendererTextureFlags _flags = 0, RendererTextureMode _mode = 0)
        {
            bool ok = File.Exists(_path);
            Record($"image {_path} {(ok ? "drawn" : "failed")}");
            return ok ? CachedTextureManager.DrawImageFromFileResult.Drawn : CachedTextureManager.DrawImageFromFileResult.Failed;
        }

        public static void DrawQuad(float _x, float _y, float _w, float _h, Colour _colour)
        {
            Record($"quad {_x},{_y} {_w}x{_h} {_colour}");
        }
    }
}

namespace Graphics
{
    public class IconTTF
    {
        public static Dictionary<string, int> Indirection = new();
        public string Font, Name;
        public int VectorIconSizeDPI;
        public IconTTF(string _font, string _name)
        {
            Font = _font; Name = _name;
        }
        public IconTTF(string _fontIcon) : this(null, _fontIcon)
        {
        }
        public void Draw(float _x, float _y, bool _centre, Colour _colour, float _alpha = 1f)
        {
            Scene.Record($"icon {(Font == null ? "" : Font + "/")}{Name}");
        }
    }
}

namespace SolbeTec.KeyboardShortcuts
{
    public interface IShortcutContext
    {
    }
}

namespace SolbeTec.Core.AllWindows
{
    public static class NodePropertiesWindow
    {
    }

    public static class AssetBrowser
    {
    }
}

namespace SolbeTec.GUI.Dlg
{
    internal static class DlgNamespace
    {
    }
}
