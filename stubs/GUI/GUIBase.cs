// Stand-in for the IDE host: the gadget tree, window manager queues and the XML layout loader.
using System.Collections.Concurrent;
using System.Xml.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.GUI
{
    public interface IGadget
    {
    }

    public class LayoutID
    {
        public string Name;
        public LayoutID(string _name)
        {
            Name = _name;
        }
        public static implicit operator LayoutID(string _s) => new(_s);
        public override string ToString() => Name;
    }

    public class GUIBase : IGadget
    {
        public GUIBase parent;
        public List<GUIBase> Children = new();
        public List<string> Drawn = new();
        public LayoutID LayoutID;
        public object Tag;
        public string StyleName, ToolTipCaption;
        public GUIMeasurement Left, Top, Width = GUIMeasurement.Percentage(100), Height = GUIMeasurement.Percentage(100), MaxHeight;
        public GUIMeasurement MarginLeft, MarginRight, MarginTop, MarginBottom;
        public GUIMeasurement[] Clip;
        public bool HandleMouseEvents = true, AllowDrag, AllowRender = true, RequireRender, RequestDisabled, Deactivated;
        public bool Destroyed { get; private set; }
        public WeakEventStruct<Action<GUIBase>> OnDestroyed = new();
        public WeakEventStruct<Action<bool, rect, rect>> OnLayoutUpdate = new(), OnPostLayoutUpdate = new();
        public WeakEventStruct<Action<TimeSpan, rect>> OnRender = new();
        public WeakEventStruct<Action<float, float, eMouseButtons>> OnMouseDown = new(), OnEnter = new(), OnLeave = new(), OnMouseLeftDoubleClick = new();
        public WeakEventStruct<Action<List<GUIBase>>> OnBeginDrag = new();
        public float DPIPixelToScreenConversion => 1f;
        public float ScreenToDPIPixelConversion => 1f;
        internal bool LayoutDirty = true;

        public rect RelativeContentRect
        {
            get
            {
                // The parent's rectangle once (asking for it per axis doubles the work at each level up).
                var p = parent?.RelativeContentRect;
                float pw = p?.w ?? 800, ph = p?.h ?? 600;
                return new rect(Left.ToPixels(pw), Top.ToPixels(ph), Width.ToPixels(pw), Height.ToPixels(ph));
            }
        }
        public rect RelativeClipRect => RelativeContentRect;
        public rect AbsoluteContentRect
        {
            get
            {
                var r = RelativeContentRect;
                if (parent != null)
                {
                    var p = parent.AbsoluteContentRect;
                    r.x += p.x;
                    r.y += p.y;
                }
                return r;
            }
        }

        public virtual string ShownText => null;

        public void AddChildGadget(GUIBase _g) => AddChildGadget(_g, -1);

        public void AddChildGadget(GUIBase _g, bool _reparent) => AddChildGadget(_g, -1);

        public virtual void AddChildGadget(GUIBase _g, int _index)
        {
            _g.RemoveFromParent();
            _g.parent = this;
            if (_index < 0 || _index > Children.Count)
            {
                Children.Add(_g);
            }
            else
            {
                Children.Insert(_index, _g);
            }
            DirtyLayout();
        }

        public void RemoveFromParent()
        {
            parent?.Children.Remove(this);
            parent?.DirtyLayout();
            parent = null;
        }

        public GUIBase FindGadget(string _id) => FindGadget<GUIBase>(_id);

        public T FindGadget<T>(string _id, bool _recursive = true) where T : GUIBase
        {
            foreach (var c in Children.ToList())
            {
                if (c.LayoutID?.Name == _id && c is T t)
                {
                    return t;
                }
                var f = _recursive ? c.FindGadget<T>(_id) : null;
                if (f != null)
                {
                    return f;
                }
            }
            return null;
        }

        public virtual void Destroy()
        {
            if (Destroyed)
            {
                return;
            }
            Destroyed = true;
            RemoveFromParent();
            foreach (var c in Children.ToList())
            {
                c.Destroy();
            }
            WindowManager.Forget(this);
            OnDestroyed.Throw(this);
        }

        public void DirtyLayout()
        {
            LayoutDirty = true;
        }

        public void UpdateLayout(bool _updateClip, bool _propagate)
        {
            var r = RelativeContentRect;
            OnLayoutUpdate.Throw(true, r, r);
            OnPostLayoutUpdate.Throw(true, r, r);
            LayoutDirty = false;
        }

        public IEnumerable<GUIBase> Walk()
        {
            yield return this;
            foreach (var c in Children.ToList())
            {
                foreach (var g in c.Walk())
                {
                    yield return g;
                }
            }
        }
    }

    public enum eDockContainerType
    {
        Mdi,
    }

    public interface IDockContainer
    {
        int FindDockTab(string _name);
        int CreateTab(string _title, string _name);
        void DockGadget(Window _w, int _tab, bool _activate);
        void CloseTab(int _tab);
        int GetActiveTab();
    }

    public interface IWindowInterface
    {
        bool DraggingActive { get; }
        List<IGadget> CreateLayout(string _name);
        void AddWindow(Window _w, bool _modal = false, bool _centre = false, int _index = -1);
        void SetFocus(Window _w, bool _focus = true, bool _raise = false, bool _flash = false);
        void SetOwner(Window _w);
        IDockContainer GetDock(eDockContainerType _type, int _index);
        IDockContainer FindContainingDock(Window _w, out int _group, out int _tab, out int _insertBefore);
        void UpdateProgressBar(string _name, float _fraction, bool _show = false);
        void CompleteProgressBar(string _name);
        TabItem OpenLocalisedDesktopTab(string _label, bool _closable);
    }

    public static class WindowManager
    {
        public static List<GUIBase> Open = new();
        public static ConcurrentQueue<Action> MainQueue = new();
        public static List<(Func<bool> when, Action act)> Future = new();
        public static HashSet<GUIBase> PendingRefresh = new();
        public static WeakEventStruct<Action<TimeSpan>> OnPreProcess = new();
        public static WeakEventStruct<Action> OnPostLayout = new();
        public static WeakEventStruct<Action<List<GUIBase>, bool>> OnEndDrag = new();
        public static bool DraggingActive;
        public static object DragData;
        public static int MainThread = -1;
        public static float Height => 600;

        public static void DoLaterOnMainThread(Action _work) => MainQueue.Enqueue(_work);

        public static void DoNowIfOnMainThreadOrDefer(Action _work)
        {
            if (Environment.CurrentManagedThreadId == MainThread)
            {
                _work();
            }
            else
            {
                DoLaterOnMainThread(_work);
            }
        }

        public static void InFutureWhenDo(Func<bool> _when, Action _work)
        {
            lock (Future) Future.Add((_when, _work));
        }

        public static void SetDragDataObject(object _o) => DragData = _o;

        public static void AddWindow(Window _w) => Raise(_w);

        public static void Raise(GUIBase _g)
        {
            lock (Open)
            {
                Open.Remove(_g);
                Open.Add(_g);
            }
        }

        public static void SetFocus(Window _w) => AddWindow(_w);

        public static void Forget(GUIBase _g)
        {
            lock (Open) Open.Remove(_g);
        }

        public static void RequestRefresh(GUIBase _g)
        {
            lock (PendingRefresh) PendingRefresh.Add(_g);
        }
    }
}

namespace SolbeTec.GUI.Layout
{
    public static class LayoutManager
    {
        public static LayoutID RetrieveLayoutID(string _name) => new(_name);

        public static void AddLayout(GUIBase _parent, LayoutID _id)
        {
            foreach (GUIBase g in CreateLayout(_id.Name))
            {
                _parent.AddChildGadget(g);
            }
        }

        public static List<IGadget> CreateLayout(string _name)
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Layouts", _name + ".xml");
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("layout not found: " + _name, file);
            }
            return new List<IGadget> { Build(XElement.Load(file)) };
        }

        static GUIBase Build(XElement _e)
        {
            var type = typeof(GUIBase).Assembly.GetTypes().FirstOrDefault(t => t.Name == _e.Name.LocalName && t.Namespace.StartsWith("SolbeTec.GUI") && typeof(GUIBase).IsAssignableFrom(t))
                ?? throw new InvalidDataException("unknown gadget in layout: " + _e.Name.LocalName);
            var g = (GUIBase)Activator.CreateInstance(type);
            foreach (var a in _e.Attributes())
            {
                var n = a.Name.LocalName;
                if (n == "id")
                {
                    g.LayoutID = a.Value;
                }
                else if (n != "col" && n != "row")
                {
                    var p = type.GetProperty(n);
                    var f = p == null ? type.GetField(n) : null;
                    var t = p?.PropertyType ?? f?.FieldType ?? throw new InvalidDataException($"{type.Name} has no {n}");
                    object v = t == typeof(GUIMeasurement) ? (a.Value.EndsWith("%") ? GUIMeasurement.Percentage(float.Parse(a.Value.TrimEnd('%'))) : GUIMeasurement.DpiPixels(float.Parse(a.Value)))
                        : t.IsEnum ? Enum.Parse(t, a.Value) : Convert.ChangeType(a.Value, t, System.Globalization.CultureInfo.InvariantCulture);
                    if (p != null)
                    {
                        p.SetValue(g, v);
                    }
                    else
                    {
                        f.SetValue(g, v);
                    }
                }
            }
            foreach (var c in _e.Elements())
            {
                var child = Build(c);
                if (g is Grid grid && (c.Attribute("col") != null || c.Attribute("row") != null))
                {
                    grid[(int?)c.Attribute("col") ?? 0, (int?)c.Attribute("row") ?? 0].AddChildGadget(child);
                }
                else
                {
                    g.AddChildGadget(child);
                }
            }
            return g;
        }
    }
}
