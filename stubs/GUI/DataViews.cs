// Stand-in for the IDE host: data trees and list boxes, tree views, tables and combo boxes.
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets
{
    public interface IDataView
    {
        void ApplyRefresh();
        List<(object item, int depth, GUIBase gadget)> Rows { get; }
        bool IsSelected(object _item);
        bool Collapsed(object _item);
        string Act(string _verb, object _item);
        void SelectOnly(List<object> _items);
        string Kind { get; }
    }

    public static class DataTree
    {
        public enum eNodeMouseDownHandling
        {
            Select,
            LetDragSelect,
        }
    }

    public class DataTree<T> : ScrollPanel, IDataView where T : class
    {
        public delegate IEnumerable<T> SortItemsDel(IEnumerable<T> _in);
        public delegate bool FilterDel(object _state, T _node, ref uint _flag);

        IEnumerable<T> mSource;
        SortItemsDel mSort;
        bool mHideLeaves;
        List<(T node, int depth)> mShown;
        Dictionary<T, GUIBase> mGadgets = new();
        public Func<T, GUIBase> CreateNodeGadget;
        public Action<GUIBase, T> UpdateNodeGadget;
        public Func<T, IEnumerable<T>> GetNodeChildren;
        public Func<object> StartFilterTreeFunction;
        public FilterDel FilterFunction;
        public Func<List<T>, ContextMenu> GetContextMenu;
        public bool MultiSelect, EnterKeySimulatesMouseDown, ShowDefaultContextMenuItems = true;
        public string ExpandedIconStyle, CollapsedIconStyle;
        public DataTree.eNodeMouseDownHandling NodeMouseDownHandling;
        public WeakEventStruct<Action<T, eMouseButtons>> OnNodeMouseUp = new(), OnNodeMouseDown = new();
        public WeakEventStruct<Action<T>> OnSelectedByKey = new();
        public WeakEventStruct<Action<List<T>>> OnSelectionChanged = new();
        public List<T> SelectedItems = new();
        public HashSet<T> ExpandedNodes = new();
        public bool IsFiltered { get; private set; }
        public string Kind => "node";

        public IEnumerable<T> SourceList
        {
            get => mSource;
            set
            {
                mSource = value;
                RequestRefresh();
            }
        }

        public SortItemsDel SortItems
        {
            get => mSort;
            set
            {
                mSort = value;
                RequestRefresh();
            }
        }

        public bool HideLeafNodes
        {
            get => mHideLeaves;
            set
            {
                mHideLeaves = value;
                RequestRefresh();
            }
        }

        public T SelectedNode => SelectedItems.FirstOrDefault();

        public T NodeToSelect
        {
            get => SelectedNode;
            set => Select(new List<T> { value });
        }

        public int ItemCount => Shown.Count;

        public bool IsItemInViewList(T _node) => Shown.Any(s => s.node == _node);

        public void RequestRefresh()
        {
            mShown = null;
            WindowManager.RequestRefresh(this);
        }

        public void UpdateFilter(bool _filtered = true)
        {
            IsFiltered = _filtered;
            RequestRefresh();
        }

        public void ExpandNode(T _node)
        {
            if (ExpandedNodes.Add(_node))
            {
                RequestRefresh();
            }
        }

        public void ClearSelectedNodes() => Select(new List<T>());

        public void SelectOnly(List<object> _items) => Select(_items.Cast<T>().ToList());

        void Select(List<T> _nodes)
        {
            SelectedItems = _nodes.Where(n => n != null).ToList();
            RequireRender = true;
            OnSelectionChanged.Throw(SelectedItems.ToList());
        }

        IEnumerable<T> Sorted(IEnumerable<T> _l) => _l == null ? Enumerable.Empty<T>() : mSort == null ? _l : mSort(_l) ?? Enumerable.Empty<T>();

        IEnumerable<T> Kids(T _n) => GetNodeChildren?.Invoke(_n);

        // Unfiltered, a node is shown unless leaves are hidden and it has no children.
        bool Visible(T _n) => !mHideLeaves || Kids(_n)?.Any() == true;

        List<(T node, int depth)> Shown
        {
            get
            {
                if (mShown != null)
                {
                    return mShown;
                }
                var r = new List<(T, int)>();
                if (IsFiltered)
                {
                    var state = StartFilterTreeFunction?.Invoke();
                    void Walk(IEnumerable<T> _nodes, int _depth, uint _flag)
                    {
                        foreach (var n in Sorted(_nodes).ToList())
                        {
                            uint f = _flag;
                            if (FilterFunction == null || FilterFunction(state, n, ref f))
                            {
                                r.Add((n, _depth));
                            }
                            Walk(Kids(n), _depth + 1, f);
                        }
                    }
                    Walk(mSource, 0, 0);
                }
                else
                {
                    void Visit(IEnumerable<T> _nodes, int _depth)
                    {
                        foreach (var n in Sorted(_nodes).ToList())
                        {
                            if (!Visible(n))
                            {
                                continue;
                            }
                            r.Add((n, _depth));
                            if (ExpandedNodes.Contains(n))
                            {
                                Visit(Kids(n), _depth + 1);
                            }
                        }
                    }
                    Visit(mSource, 0);
                }
                return mShown = r;
            }
        }

        public void ApplyRefresh()
        {
            var keep = new Dictionary<T, GUIBase>();
            foreach (var (n, d) in Shown)
            {
                if (!mGadgets.TryGetValue(n, out var g))
                {
                    g = CreateNodeGadget?.Invoke(n) ?? new Label();
                }
                keep[n] = g;
                UpdateNodeGadget?.Invoke(g, n);
                AddChildGadget(g);
            }
            foreach (var kv in mGadgets.Where(kv => !keep.ContainsKey(kv.Key)))
            {
                kv.Value.Destroy();
            }
            mGadgets = keep;
        }

        public List<(object item, int depth, GUIBase gadget)> Rows => Shown.Select(s => ((object)s.node, s.depth, mGadgets.GetValueOrDefault(s.node))).ToList();

        public bool IsSelected(object _item) => SelectedItems.Contains(_item);

        public bool Collapsed(object _item) => !IsFiltered && !ExpandedNodes.Contains((T)_item) && Kids((T)_item)?.Any(Visible) == true;

        public string Act(string _verb, object _item)
        {
            var n = (T)_item;
            if (_verb == "dblclick")
            {
                if (!ExpandedNodes.Remove(n))
                {
                    ExpandedNodes.Add(n);
                }
                RequestRefresh();
                mGadgets.GetValueOrDefault(n)?.OnMouseLeftDoubleClick.Throw(0f, 0f, eMouseButtons.MouseLeft);
                return ExpandedNodes.Contains(n) ? "expanded" : "collapsed";
            }
            var button = _verb == "rclick" ? eMouseButtons.MouseRight : eMouseButtons.MouseLeft;
            if (button == eMouseButtons.MouseLeft || !SelectedItems.Contains(n))
            {
                Select(new List<T> { n });
            }
            OnNodeMouseDown.Throw(n, button);
            OnNodeMouseUp.Throw(n, button);
            if (button == eMouseButtons.MouseRight)
            {
                return ContextMenu.Open(GetContextMenu?.Invoke(SelectedItems.ToList()), this);
            }
            return "selected";
        }
    }

    public delegate void GadgetSelected(GUIBase _gadget, int _listIndex);

    public class TableRow : GUIBase
    {
        public GUIBase GetGadget(int _index) => _index < Children.Count ? Children[_index] : null;
    }

    public class TableListBox : GUIBase
    {
        public bool HighlightSelected = true, EnableMouseOverHiglighting = true;
        public WeakEventStruct<GadgetSelected> OnGadgetSelected = new();

        public void AddRow(GUIBase[] _columns, GridLayout[] _sizes)
        {
            var row = new TableRow();
            foreach (var c in _columns)
            {
                row.AddChildGadget(c);
            }
            AddChildGadget(row);
        }

        public void UpdateRowColouring()
        {
            int i = 0;
            foreach (var r in Children)
            {
                r.StyleName = (i++ & 1) == 0 ? "row_even" : "row_odd";
            }
        }
    }

    public class ListBox : GUIBase
    {
        public GUIBase SelectedItem;

        public void AddListItem(GUIBase _g) => AddChildGadget(_g);

        public void RemoveAllListItems(bool _destroy)
        {
            foreach (var c in Children.ToList())
            {
                c.Destroy();
            }
            SelectedItem = null;
        }

        public void SelectListItem(int _index, bool _notify = false) => SelectedItem = _index >= 0 && _index < Children.Count ? Children[_index] : null;

        public void SelectFirstItem() => SelectListItem(0);
    }

    public class ComboBox : GUIBase
    {
        public ListBox SelectionListBox = new();

        public void AddItem(GUIBase _item) => SelectionListBox.AddListItem(_item);

        public GUIBase SelectedItem => SelectionListBox.SelectedItem;

        public override string ShownText => SelectedItem?.ShownText;
    }

    public class TreeViewNode : GUIBase
    {
        public GUIBase Content;
        public bool Expanded;
        public List<TreeViewNode> Nodes = new();
        public TreeViewNode ParentNode;

        public TreeViewNode() : this(null)
        {
        }

        public TreeViewNode(GUIBase _content)
        {
            Content = _content;
            if (_content != null)
            {
                AddChildGadget(_content);
            }
        }

        public void Expand() => Expanded = true;

        public override string ShownText => Content?.Walk().Select(g => g.ShownText).FirstOrDefault(t => t != null);
    }

    public class TreeView : GUIBase
    {
        public TreeViewNode RootNode = new();
        public TreeViewNode SelectedNode;
        public List<TreeViewNode> SelectedNodes = new();
        public bool AcceptDraggedNodes;
        public WeakEventStruct<Action<List<TreeViewNode>>> OnSelectedNodesChanged = new();

        public TreeView()
        {
            AddChildGadget(RootNode);
        }

        public List<TreeViewNode> Nodes => RootNode.Nodes;

        public static void VisitNodes(TreeViewNode _node, Action<TreeViewNode> _visit)
        {
            if (_node == null)
            {
                return;
            }
            _visit(_node);
            foreach (var c in _node.Nodes.ToList())
            {
                VisitNodes(c, _visit);
            }
        }

        public void AddNode(TreeViewNode _node, TreeViewNode _parent, int _index = -1)
        {
            _node.ParentNode = _parent;
            _parent.Nodes.Insert(_index < 0 ? _parent.Nodes.Count : Math.Min(_index, _parent.Nodes.Count), _node);
            _parent.AddChildGadget(_node, _index < 0 ? -1 : _index + (_parent.Content == null ? 0 : 1));
        }

        public void RemoveNode(TreeViewNode _node)
        {
            _node.ParentNode?.Nodes.Remove(_node);
            _node.Destroy();
        }

        public void ClearSelectedNodes()
        {
            SelectedNode = null;
            SelectedNodes.Clear();
        }

        // A double click's first click selects the node too.
        public string Act(string _verb, TreeViewNode _node)
        {
            Select(new List<TreeViewNode> { _node });
            if (_verb != "dblclick")
            {
                return "selected";
            }
            _node.OnMouseLeftDoubleClick.Throw(0f, 0f, eMouseButtons.MouseLeft);
            return "double-clicked";
        }

        public void Select(List<TreeViewNode> _nodes)
        {
            SelectedNode = _nodes[0];
            SelectedNodes = _nodes;
            OnSelectedNodesChanged.Throw(_nodes.ToList());
        }
    }

    public class ResourceSelectorTreeView : TreeView
    {
        public LayoutID LabelLayoutId = "resource_label";
        public TreeView DropSource;
        public Action OnDrop;
        public HashSet<ResourceBase> AddedResources = new();

        public void InitDragDrop(TreeView _source, Action _onDrop)
        {
            DropSource = _source;
            OnDrop = _onDrop;
        }

        public void SetAddedResources(HashSet<ResourceBase> _set) => AddedResources = _set == null ? new() : new(_set);
    }
}

namespace SolbeTec.GUI.Gadgets.Inspector
{
    public class DataListBox<T> : ScrollPanel, IDataView where T : class
    {
        IEnumerable<T> mSource;
        List<T> mItems = new();
        List<GUIBase> mPool = new();
        GUIBase mHeader;
        public bool Grid, AllowMultiSelect;
        public float ItemWidthDPI, ItemHeightDPI;
        public List<T> SelectedItems = new();
        public string Kind => "item";
        public Func<List<T>, ContextMenu> GetContextMenu;
        public WeakEventStruct<Action<T, eMouseButtons>> OnItemMouseUp = new();
        public WeakEventStruct<Action<T>> OnSelectedByKey = new();
        public WeakEventStruct<Action<List<T>>> OnSelectionChanged = new();

        public DataListBox(bool _grid)
        {
            Grid = _grid;
        }

        public IEnumerable<T> SourceList
        {
            get => mSource;
            set
            {
                mSource = value;
                RequestRefresh();
            }
        }

        public GUIBase HeaderGadget
        {
            get => mHeader;
            set
            {
                mHeader?.RemoveFromParent();
                mHeader = value;
                AddChildGadget(value, 0);
            }
        }

        public int ItemCount => mItems.Count;

        public void RequestRefresh() => WindowManager.RequestRefresh(this);

        protected virtual IEnumerable<T> SortFilterItems(IEnumerable<T> _in) => _in;

        protected virtual GUIBase CreateItemGadget() => new Label();

        protected virtual void InitItemGadget(GUIBase _gadget, T _item, bool _itemNewThisTime)
        {
        }

        protected virtual int RowHeight() => 24;

        protected virtual Colour RowBGColour(int _index) => null;

        public void ClearSelection() => SetSelection(new List<T>());

        public void SelectItem(T _item) => SetSelection(SelectedItems.Append(_item).Distinct().ToList());

        void SetSelection(List<T> _items)
        {
            SelectedItems = _items;
            RequireRender = true;
            OnSelectionChanged.Throw(_items.ToList());
        }

        public void ApplyRefresh()
        {
            mItems = SortFilterItems(mSource ?? Enumerable.Empty<T>())?.ToList() ?? new List<T>();
            for (int i = 0; i < mItems.Count; i++)
            {
                bool isNew = i >= mPool.Count;
                if (isNew)
                {
                    mPool.Add(CreateItemGadget());
                }
                InitItemGadget(mPool[i], mItems[i], isNew);
                AddChildGadget(mPool[i]);
            }
            foreach (var g in mPool.Skip(mItems.Count))
            {
                g.Destroy();
            }
            mPool.RemoveRange(mItems.Count, mPool.Count - mItems.Count);
        }

        public List<(object item, int depth, GUIBase gadget)> Rows => mItems.Select((t, i) => ((object)t, 0, i < mPool.Count ? mPool[i] : null)).ToList();

        public bool IsSelected(object _item) => SelectedItems.Contains(_item);

        public bool Collapsed(object _item) => false;

        public string Act(string _verb, object _item)
        {
            var item = (T)_item;
            var g = mPool[mItems.IndexOf(item)];
            if (_verb == "dblclick")
            {
                g.OnMouseLeftDoubleClick.Throw(0f, 0f, eMouseButtons.MouseLeft);
                return "double-clicked";
            }
            var button = _verb == "rclick" ? eMouseButtons.MouseRight : eMouseButtons.MouseLeft;
            if (button == eMouseButtons.MouseLeft || !SelectedItems.Contains(item))
            {
                SetSelection(new List<T> { item });
            }
            g.OnMouseDown.Throw(0f, 0f, button);
            OnItemMouseUp.Throw(item, button);
            if (button == eMouseButtons.MouseRight)
            {
                return ContextMenu.Open(GetContextMenu?.Invoke(SelectedItems.ToList()), this);
            }
            return "selected";
        }

        public void SelectOnly(List<object> _items) => SetSelection(_items.Cast<T>().ToList());
    }
}
