// Stand-in for the IDE host: the frame loop, the host's window manager and the console's screen.
using System.Diagnostics;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Graphics;

namespace IdeHost
{
    public class HostWindows : IWindowInterface, IDockContainer
    {
        public List<(string title, string name, Window win)> Tabs = new();
        public int ActiveTab = -1;
        TabControl mDesktop;

        public bool DraggingActive => WindowManager.DraggingActive;

        public List<IGadget> CreateLayout(string _name) => LayoutManager.CreateLayout(_name);

        public void AddWindow(Window _w, bool _modal = false, bool _centre = false, int _index = -1) => WindowManager.AddWindow(_w);

        public void SetFocus(Window _w, bool _focus = true, bool _raise = false, bool _flash = false)
        {
            WindowManager.AddWindow(_w);
            int t = Tabs.FindIndex(x => x.win == _w);
            if (t >= 0)
            {
                ActiveTab = t;
            }
        }

        public void SetOwner(Window _w)
        {
        }

        public IDockContainer GetDock(eDockContainerType _type, int _index) => this;

        public IDockContainer FindContainingDock(Window _w, out int _group, out int _tab, out int _insertBefore)
        {
            _group = _tab = Tabs.FindIndex(x => x.win == _w);
            _insertBefore = -1;
            return this;
        }

        public void UpdateProgressBar(string _name, float _fraction, bool _show = false) => Host.Log($"progress {_name} {_fraction:P0}");

        public void CompleteProgressBar(string _name) => Host.Log($"progress {_name} done");

        public TabItem OpenLocalisedDesktopTab(string _label, bool _closable)
        {
            if (mDesktop == null || mDesktop.Destroyed)
            {
                var w = new Window { Title = "Desktop" };
                mDesktop = new TabControl();
                w.AddChildGadget(mDesktop);
                WindowManager.AddWindow(w);
            }
            var t = new TabItem { LocalisedLabel = _label };
            mDesktop.AddChildGadget(t);
            mDesktop.ActivateTab(t);
            return t;
        }

        public int FindDockTab(string _name) => Tabs.FindIndex(x => x.name == _name);

        public int CreateTab(string _title, string _name)
        {
            Tabs.Add((_title, _name, null));
            return Tabs.Count - 1;
        }

        public void DockGadget(Window _w, int _tab, bool _activate)
        {
            Tabs[_tab] = (Tabs[_tab].title, Tabs[_tab].name, _w);
            _w.Docked = true;
            _w.OnDestroyed.DoEveryTime(g => Tabs.RemoveAll(x => x.win == g));
            WindowManager.AddWindow(_w);
            if (_activate)
            {
                ActiveTab = _tab;
            }
        }

        public void CloseTab(int _tab)
        {
            var w = Tabs[_tab].win;
            Tabs.RemoveAt(_tab);
            ActiveTab = Math.Min(ActiveTab, Tabs.Count - 1);
            w?.Close(eWindowCloseReason.User);
        }

        public int GetActiveTab() => ActiveTab;
    }

    public static class Frames
    {
        static Stopwatch sClock = Stopwatch.StartNew();
        static TimeSpan sPrev;

        static void Safe(Action _work)
        {
            try
            {
                _work();
            }
            catch (Exception e)
            {
                Host.Log($"exception: {e.GetType().Name}: {e.Message} {e.StackTrace?.Split('\n')[0].Trim()}");
            }
        }

        static bool Frame()
        {
            WindowManager.MainThread = Environment.CurrentManagedThreadId;
            bool busy = false;
            for (int n = WindowManager.MainQueue.Count; n > 0 && WindowManager.MainQueue.TryDequeue(out var a); n--)
            {
                Safe(a);
                busy = true;
            }
            List<(Func<bool> when, Action act)> future;
            lock (WindowManager.Future) future = WindowManager.Future.ToList();
            foreach (var f in future.Where(f => f.when()).ToList())
            {
                lock (WindowManager.Future) WindowManager.Future.Remove(f);
                Safe(f.act);
                busy = true;
            }
            var dt = sClock.Elapsed - sPrev;
            sPrev = sClock.Elapsed;
            busy |= WindowManager.OnPreProcess.HasListeners;
            Safe(() => WindowManager.OnPreProcess.Throw(dt));
            List<GUIBase> refresh;
            lock (WindowManager.PendingRefresh)
            {
                refresh = WindowManager.PendingRefresh.ToList();
                WindowManager.PendingRefresh.Clear();
            }
            foreach (var g in refresh.Where(g => !g.Destroyed))
            {
                Safe(((IDataView)g).ApplyRefresh);
                busy = true;
            }
            foreach (var g in Screen.Windows().SelectMany(w => w.Walk()).Where(g => g.LayoutDirty).ToList())
            {
                Safe(() => g.UpdateLayout(true, true));
            }
            busy |= WindowManager.OnPostLayout.HasListeners;
            Safe(() => WindowManager.OnPostLayout.Throw());
            foreach (var w in Screen.Windows())
            {
                Render(w, dt);
            }
            return busy;
        }

        static void Render(GUIBase _g, TimeSpan _dt)
        {
            if (!_g.AllowRender)
            {
                return;
            }
            _g.Drawn.Clear();
            Scene.Current = _g;
            Safe(() => _g.OnRender.Throw(_dt, _g.AbsoluteContentRect));
            Scene.Current = null;
            _g.RequireRender = false;
            foreach (var c in _g.Children.ToList())
            {
                Render(c, _dt);
            }
        }

        public static void RunUntilIdle()
        {
            var quiet = Stopwatch.StartNew();
            var total = Stopwatch.StartNew();
            while (quiet.ElapsedMilliseconds < 300 && total.Elapsed.TotalSeconds < 30)
            {
                if (Frame())
                {
                    quiet.Restart();
                }
                Thread.Sleep(5);
            }
        }
    }

    public static class Screen
    {
        static Action<string> sFileAnswer;
        static string sFileQuestion;

        public static List<GUIBase> Windows()
        {
            lock (WindowManager.Open) return WindowManager.Open.ToList();
        }

        public static void AskFile(string _question, Action<string> _answer)
        {
            sFileQuestion = _question;
            sFileAnswer = _answer;
        }

        public static void Show(TextWriter _w)
        {
            Frames.RunUntilIdle();
            foreach (var g in Windows())
            {
                Print(_w, g, "");
            }
            if (sFileAnswer != null)
            {
                _w.WriteLine("file dialog: " + sFileQuestion);
            }
            foreach (var n in Host.TakeNotifications())
            {
                _w.WriteLine("notification: " + n);
            }
            PrintLog(_w);
        }

        // The output log lines since they were last printed.
        public static void PrintLog(TextWriter _w)
        {
            foreach (var l in Host.TakeLog())
            {
                _w.WriteLine("log: " + l);
            }
        }

        static string Describe(GUIBase _g)
        {
            var s = _g is GridCell gc ? $"cell {gc.Col},{gc.Row}" : _g.GetType().Name;
            if (_g is GridCell { parent: Grid gr } zc && gr.GridRowLayout.ElementAtOrDefault(zc.Row) is { Mode: eGridLayoutMode.Pixels, Value: 0 })
            {
                s += " (zero height)";
            }
            if (_g.LayoutID != null)
            {
                s += " #" + _g.LayoutID.Name;
            }
            if (_g.ShownText != null)
            {
                s += " \"" + _g.ShownText.Replace("\r", "").Replace("\n", "\\n") + "\"";
            }
            if (_g is CheckBox c)
            {
                s += c.Checked ? " [x]" : " [ ]";
            }
            if (_g is Button { Pressed: true })
            {
                s += " (pressed)";
            }
            if (_g is Window w and not PopupWindow && (w.Left.Value != 0 || w.Top.Value != 0))
            {
                s += $" at {w.Left},{w.Top} {w.Width}x{w.Height}";
            }
            if (_g is Button { IconColour: not null } ib)
            {
                s += " icon " + ib.IconColour;
            }
            if (_g.RequestDisabled || _g.Deactivated)
            {
                s += " (disabled)";
            }
            if (_g is TextBox { ReadOnly: true })
            {
                s += " (read-only)";
            }
            if (_g is TreeViewNode n && Ancestors(n).OfType<TreeView>().FirstOrDefault()?.SelectedNodes.Contains(n) == true)
            {
                s += " (selected)";
            }
            return _g.AllowRender ? s : s + " (hidden)";
        }

        static string RowText(GUIBase _g) => _g?.Walk().Select(x => x.ShownText).FirstOrDefault(t => !string.IsNullOrEmpty(t));

        static void PrintDrawn(TextWriter _w, GUIBase _g, string _indent)
        {
            foreach (var d in _g?.Drawn ?? new())
            {
                _w.WriteLine(_indent + "  drawn: " + d);
            }
        }

        static void Print(TextWriter _w, GUIBase _g, string _indent)
        {
            _w.WriteLine(_indent + Describe(_g));
            PrintDrawn(_w, _g, _indent);
            if (!_g.AllowRender)
            {
                return;
            }
            var inner = _indent + "  ";
            if (_g is ContextMenu m)
            {
                foreach (var e in m.Entries)
                {
                    _w.WriteLine(inner + (e.IsSeparator ? "---" : "entry \"" + e.ShownText + "\"" + (e.CheckBox == null ? "" : e.CheckBox.Checked ? " [x]" : " [ ]") + (e.Deactivated ? " (disabled)" : "")));
                }
                return;
            }
            if (_g is ComboBox cb)
            {
                _w.WriteLine(inner + "options: " + string.Join(" | ", cb.SelectionListBox.Children.Select(x => x.ShownText)));
                return;
            }
            if (_g is TreeViewNode tn)
            {
                foreach (var n in tn.Nodes)
                {
                    Print(_w, n, inner);
                }
                return;
            }
            if (_g is IDataView v)
            {
                var rows = v.Rows;
                foreach (var c in _g.Children.Where(c => !rows.Any(r => r.gadget == c)))
                {
                    Print(_w, c, inner);
                }
                foreach (var r in rows)
                {
                    _w.WriteLine($"{inner}{v.Kind} {(v.Kind == "node" ? r.depth + " " : "")}\"{string.Join(" | ", r.gadget?.Walk().Select(x => x.ShownText).Where(t => !string.IsNullOrEmpty(t)) ?? new string[0])}\"{(v.IsSelected(r.item) ? " (selected)" : "")}{(v.Collapsed(r.item) ? " (collapsed)" : "")}");
                    PrintDrawn(_w, r.gadget, inner);
                }
                return;
            }
            foreach (var c in _g.Children.ToList())
            {
                Print(_w, c, inner);
            }
        }

        static GUIBase Find(string _id)
        {
            Frames.RunUntilIdle();
            foreach (var w in Windows().AsEnumerable().Reverse())
            {
                var all = w.Walk().ToList();
                var g = all.FirstOrDefault(x => x.LayoutID?.Name == _id) ?? all.Where(x => x.ShownText == _id && x is not Window).OrderBy(x => x is Button or CheckBox ? 0 : 1).FirstOrDefault();
                if (g != null)
                {
                    return g;
                }
            }
            throw new InvalidOperationException("no gadget: " + _id);
        }

        // Disabled itself or inside a disabled gadget.
        static bool Disabled(GUIBase _g) => Ancestors(_g).Prepend(_g).Any(g => g.RequestDisabled || g.Deactivated);

        public static string Click(string _id)
        {
            var g = Find(_id);
            while ((!g.HandleMouseEvents || !(g is Button or CheckBox or TableRow || g.OnMouseDown.HasListeners)) && g.parent != null)
            {
                g = g.parent;
            }
            if (Disabled(g))
            {
                throw new InvalidOperationException(_id + " is disabled");
            }
            if (g is TableRow row)
            {
                ((TableListBox)row.parent).OnGadgetSelected.Throw(row, row.parent.Children.IndexOf(row));
                return "selected row " + RowText(row);
            }
            if (g is CheckBox c)
            {
                c.Checked = !c.Checked;
                return $"{_id} {(c.Checked ? "checked" : "unchecked")}";
            }
            g.OnMouseDown.Throw(0f, 0f, eMouseButtons.MouseLeft);
            if (g is Button b)
            {
                if (b.OnButtonStateChange.HasListeners)
                {
                    b.Pressed = !b.Pressed;
                    b.OnButtonStateChange.Throw(b.Pressed);
                }
                b.OnButtonClick.Throw();
            }
            return "clicked " + _id;
        }

        public static string Type(string _id, string _text)
        {
            var g = Find(_id);
            if (g is TextBox { ReadOnly: true })
            {
                throw new InvalidOperationException(_id + " is read-only");
            }
            if (g is TextBox t)
            {
                t.Text = _text;
                (g as SearchBar)?.OnSearchTextUpdated.Throw(_text);
            }
            else if (g is FileInputGadget f)
            {
                f.Value = _text;
                f.OnValueChanged.Throw(_text);
            }
            else
            {
                throw new InvalidOperationException(_id + " takes no text");
            }
            return $"typed into {_id}";
        }

        public static string Pick(string _id, string _item)
        {
            var c = Find(_id) as ComboBox ?? throw new InvalidOperationException(_id + " is not a combo box");
            c.SelectionListBox.SelectedItem = c.SelectionListBox.Children.FirstOrDefault(x => x.ShownText == _item) ?? throw new InvalidOperationException("no option: " + _item);
            return $"picked {_item}";
        }

        static (IDataView view, object item) FindRow(string _kind, string _name)
        {
            Frames.RunUntilIdle();
            foreach (var w in Windows().AsEnumerable().Reverse())
            {
                foreach (var v in w.Walk().OfType<IDataView>().Where(v => v.Kind == _kind))
                {
                    var r = v.Rows.FirstOrDefault(r => RowText(r.gadget) == _name);
                    if (r.item != null)
                    {
                        return (v, r.item);
                    }
                }
            }
            return (null, null);
        }

        public static string Node(string _verb, string _name)
        {
            // several names: select them all in their data tree (as with a held key), then act on the first
            var rows = _name.Contains(',') ? _name.Split(',').Select(n => FindRow("node", n.Trim())).ToList() : null;
            var tree = rows?[0].view;
            if (tree != null && rows.All(r => r.view == tree))
            {
                tree.SelectOnly(rows.Select(r => r.item).ToList());
                return $"selected {_name}" + (_verb == "click" ? "" : ": " + tree.Act(_verb, rows[0].item));
            }
            var (v, item) = FindRow("node", _name);
            if (v != null)
            {
                return $"{_verb} {_name}: {v.Act(_verb, item)}";
            }
            var (t, nodes) = TreeNodes(new[] { _name });
            return $"{_verb} {_name}: {t.Act(_verb, nodes[0])}";
        }

        // Nodes of one tree by text, front-most window first; "#<tree id> " before the first name picks the tree.
        static (TreeView tree, List<TreeViewNode> nodes) TreeNodes(string[] _names)
        {
            var id = _names[0].StartsWith('#') ? _names[0].Split(' ', 2) : null;
            var names = _names.Select((n, i) => i == 0 && id != null ? id[1] : n.Trim()).ToList();
            foreach (var w in Windows().AsEnumerable().Reverse())
            {
                foreach (var t in w.Walk().OfType<TreeView>().Where(t => id == null || "#" + t.LayoutID?.Name == id[0]))
                {
                    var nodes = names.Select(n => t.RootNode.Walk().OfType<TreeViewNode>().FirstOrDefault(x => x.ShownText == n)).ToList();
                    if (!nodes.Contains(null))
                    {
                        return (t, nodes);
                    }
                }
            }
            throw new InvalidOperationException("no node: " + string.Join(",", _names));
        }

        static IEnumerable<GUIBase> Ancestors(GUIBase _g)
        {
            for (var p = _g.parent; p != null; p = p.parent)
            {
                yield return p;
            }
        }

        public static string Item(string _verb, string _name)
        {
            var (v, item) = FindRow("item", _name);
            return v == null ? throw new InvalidOperationException("no item: " + _name) : $"{_verb} {_name}: {v.Act(_verb, item)}";
        }

        public static string Menu(string _entry)
        {
            Frames.RunUntilIdle();
            var m = Windows().OfType<ContextMenu>().LastOrDefault() ?? throw new InvalidOperationException("no menu open");
            return m.Choose(_entry);
        }

        public static string Drag(string[] _items)
        {
            var rows = _items.Select(i => FindRow("item", i)).ToList();
            var v = rows[0].view;
            if (v == null)
            {
                // Tree nodes: selected in their tree, then dropped on the tree that takes drags from it.
                var (t, nodes) = TreeNodes(_items);
                var target = Windows().SelectMany(w => w.Walk()).OfType<ResourceSelectorTreeView>().FirstOrDefault(d => d.DropSource == t && d.AcceptDraggedNodes)
                    ?? throw new InvalidOperationException("no tree takes drags from " + _items[0]);
                t.Select(nodes);
                Host.Log("dropped: " + string.Join(", ", _items));
                target.OnDrop();
                return "dragged " + string.Join(", ", _items);
            }
            if (rows.Any(r => r.view != v))
            {
                throw new InvalidOperationException("items not in one list: " + string.Join(",", _items));
            }
            v.SelectOnly(rows.Select(r => r.item).ToList());
            var g = v.Rows.First(r => r.item == rows[0].item).gadget;
            if (!g.AllowDrag)
            {
                throw new InvalidOperationException(_items[0] + " cannot be dragged");
            }
            var list = new List<GUIBase> { g };
            g.OnBeginDrag.Throw(list);
            WindowManager.DraggingActive = true;
            var names = string.Join(", ", list.Select(x => (x.Tag as SolbeTec.Resources.ResourceBase)?.name ?? RowText(x)));
            Host.Log("dropped: " + names);
            // The accepting target is the open game, which then references each dropped resource.
            list.Select(x => x.Tag).OfType<SolbeTec.Resources.ResourceBase>().ToList().ForEach(r => SolbeTec.Resources.ProjectInfo.Current?.AddForcedPrefabReference(r));
            WindowManager.DraggingActive = false;
            WindowManager.OnEndDrag.Throw(list, true);
            return "dragged " + names;
        }

        public static string Answer(string _pathOrCancel)
        {
            var a = sFileAnswer ?? throw new InvalidOperationException("no file dialog open");
            sFileAnswer = null;
            a(_pathOrCancel == "cancel" ? null : _pathOrCancel);
            return "answered " + _pathOrCancel;
        }

        public static string Close(string _title)
        {
            Frames.RunUntilIdle();
            var g = Windows().AsEnumerable().Reverse().FirstOrDefault(x => x.ShownText == _title || (x is ContextMenu && _title == "menu")) ?? throw new InvalidOperationException("no window: " + _title);
            if (g is ContextMenu m)
            {
                m.Deactivate();
            }
            else
            {
                ((Window)g).Close(eWindowCloseReason.User);
            }
            return "closed " + _title;
        }
    }
}
