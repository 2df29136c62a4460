// Stand-in for the IDE host: windows, popups, menus, dialogs and the plain gadgets.
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets
{
    public enum eWindowCloseReason
    {
        Programmatic,
        User,
        OKClicked,
        SCRIPTED,
        Options,
        ButtonPress,
        Normal,
    }

    [Flags]
    public enum eWindowFlags
    {
        Resizable = 1,
        Moveable = 2,
        CloseButton = 4,
        TitleBar = 8,
        Frame = 16,
        Dialog = 32,
    }

    public class Window : GUIBase
    {
        public string Title, LocaliseTitle;
        public bool Docked;
        public eWindowFlags Flags;
        public GUIMeasurement MinWidth, MinHeight;
        public WeakEventStruct<Action> OnCloseBegin = new();

        public Window()
        {
        }

        public Window(eWindowFlags _flags)
        {
            Flags = _flags;
        }

        public override string ShownText => Title ?? (LocaliseTitle != null ? Language.GetString(LocaliseTitle) : Walk().OfType<TitleBar>().FirstOrDefault()?.ShownText);

        public void SetMinimumSize(GUIMeasurement _w, GUIMeasurement _h)
        {
            MinWidth = _w;
            MinHeight = _h;
        }

        public virtual void Close(eWindowCloseReason _reason = eWindowCloseReason.Programmatic)
        {
            if (Destroyed)
            {
                return;
            }
            OnCloseBegin.Throw();
            Destroy();
        }
    }

    public class PopupWindow : Window
    {
        public bool ClampToView, DestroyOnClose = true, CloseOnFocusLost, DisableCloseAnimation;
        public ScrollPanel ClientPanel;

        public void ActivatePopup(bool _grabFocus) => WindowManager.Raise(this);

        public void ActivateAt(point _pos, point _size, bool _grabFocus, bool _clampToView, int _anchorIndex, bool _animate)
        {
            Left = GUIMeasurement.NativePixels(_pos.x);
            Top = GUIMeasurement.NativePixels(_pos.y);
            Width = GUIMeasurement.NativePixels(_size.x);
            Height = GUIMeasurement.NativePixels(_size.y);
            WindowManager.Raise(this);
        }

        public void DeactivatePopup() => Close();

        public override void Close(eWindowCloseReason _reason = eWindowCloseReason.Programmatic)
        {
            if (DestroyOnClose)
            {
                base.Close(_reason);
            }
            else
            {
                OnCloseBegin.Throw();
                WindowManager.Forget(this);
            }
        }
    }

    public class TitleBar : GUIBase
    {
        public string LocaliseTitle;
        public override string ShownText => LocaliseTitle == null ? null : Language.GetString(LocaliseTitle);
    }

    public class Label : GUIBase
    {
        string mCaption, mKey;
        public string[] LocalisationArguments;
        public float FontSize;
        public bool IsEllipsed;
        public Colour ContentColour = Colour.White;

        public Label()
        {
        }

        public Label(string _caption)
        {
            mCaption = _caption;
        }

        public string Caption
        {
            get => mCaption ?? (mKey == null ? null : Language.GetString(mKey, LocalisationArguments));
            set
            {
                mCaption = value;
                mKey = null;
            }
        }

        public string LocalisationCaption
        {
            get => mKey;
            set
            {
                mKey = value;
                mCaption = null;
            }
        }

        public override string ShownText => Caption;
    }

    public class GUIFont
    {
        public GUIFont FontForCurrentDPI() => this;

        public void MeasureString(string _s, out float _w, out float _h)
        {
            _w = 7 * (_s?.Length ?? 0);
            _h = 14;
        }
    }

    // A gadget shown with a text label: buttons and checkboxes.
    public class LabelledGadget : GUIBase
    {
        public Label LabelGadget = new();

        public string Label
        {
            get => LabelGadget.Caption;
            set => LabelGadget.Caption = value;
        }

        public string LocalisedLabel
        {
            get => LabelGadget.LocalisationCaption;
            set => LabelGadget.LocalisationCaption = value;
        }

        public override string ShownText => LabelGadget.Caption;
    }

    public class Button : LabelledGadget
    {
        public GUIFont LabelFont = new();
        public bool Pressed;
        public Colour IconColour;
        public string Icon;
        public WeakEventStruct<Action> OnButtonClick = new();
        public WeakEventStruct<Action<bool>> OnButtonStateChange = new();
    }

    public class CheckBox : LabelledGadget
    {
        bool mChecked;
        public bool ReadOnly;
        public WeakEventStruct<Action<bool>> OnUpdated = new();
        public WeakEventStruct<Action<string>> OnValueChanged = new();

        public CheckBox()
        {
        }

        public CheckBox(string _label)
        {
            Label = _label;
        }

        public bool Checked
        {
            get => mChecked;
            set
            {
                if (value != mChecked)
                {
                    mChecked = value;
                    OnUpdated.Throw(value);
                    OnValueChanged.Throw(value.ToString());
                }
            }
        }

        public void SetChecked(bool _checked) => mChecked = _checked;
    }

    public class TextBox : GUIBase
    {
        string mText = "";
        public string Text { get => mText; set => mText = value ?? ""; }
        public bool ReadOnly;
        public Colour TextColour = Colour.White;
        public override string ShownText => Text;
    }

    public class NumericTextBox : TextBox
    {
        public int Value
        {
            get => int.TryParse(Text, out int v) ? v : 0;
            set => Text = value.ToString();
        }
    }

    public class MultiLineTextBox : TextBox
    {
    }

    public class SearchBar : TextBox
    {
        public WeakEventStruct<Action<string>> OnSearchTextUpdated = new();
    }

    public class ZoomSlider : GUIBase
    {
        public WeakEventStruct<Action<int>> OnZoomFactorChange = new();
    }

    [Flags]
    public enum eImageFlags
    {
        CENTRE_X_TO_FIT = 1,
        CENTRE_Y_TO_FIT = 2,
    }

    public class Image : GUIBase
    {
        public string ImagePath, FontImagePath;
        public eImageFlags ImageFlags;

        public Image()
        {
            OnRender.DoEveryTime((_t, _r) =>
            {
                if (ImagePath != null)
                {
                    SolbeTec.Graphics.Scene.DrawImageFromFile(ImagePath, _r, SolbeTec.Graphics.Scene.eImageStretchAndAlignment.FitCenter);
                }
                else if (FontImagePath != null)
                {
                    new global::Graphics.IconTTF(FontImagePath).Draw(_r.x, _r.y, false, Colour.White);
                }
            });
        }

        public void ReloadCurrentFrame() => RequireRender = true;
    }

    public class FileInputGadget : GUIBase
    {
        public string FilterName, FilterExtension, Value;
        public WeakEventStruct<Action<string>> OnValueChanged = new();

        public void SetFilterType(string _name, string _ext)
        {
            FilterName = _name;
            FilterExtension = _ext;
        }

        public override string ShownText => Value;
    }

    public class HorizontalSeparator : GUIBase
    {
    }

    public class VerticalSeparator : GUIBase
    {
    }

    public enum eStackPanelResizeMode
    {
        NONE,
        extend,
        eStackPanelResizeMode_MatchAndClipSharedAxis,
    }

    public enum eStackOrder
    {
        eStackOrder_Normal,
    }

    public class StackPanel : GUIBase
    {
        public eStackPanelResizeMode ResizeMode;
        public eStackOrder StackOrder;

        public StackPanel()
        {
        }

        public StackPanel(string _id, string _style)
        {
            LayoutID = _id;
            StyleName = _style;
        }

        public List<GUIBase> StackedGadgets => Children;

        public void RemoveStackedGadgets(bool _destroy)
        {
            foreach (var c in Children.ToList())
            {
                if (_destroy)
                {
                    c.Destroy();
                }
                else
                {
                    c.RemoveFromParent();
                }
            }
        }
    }

    [Flags]
    public enum eScrollPanelFlags
    {
        DrawHorizontalSeparatorLines = 1,
        eScrollPanelFlags_AutoScrollHideVerticalBar = 2,
        eScrollPanelFlags_HorizontalBar = 4,
    }

    public class ScrollPanel : GUIBase
    {
        public eScrollPanelFlags ScrollPanelFlags;
    }

    public enum eGridLayoutMode
    {
        Pixels,
        Percent,
    }

    public class GridLayout
    {
        public float Value;
        public eGridLayoutMode Mode;
        public GridLayout(float _v, eGridLayoutMode _m)
        {
            Value = _v;
            Mode = _m;
        }
        public static GridLayout DpiPixels(float _v) => new(_v, eGridLayoutMode.Pixels);
        public static GridLayout Percentage(float _v) => new(_v, eGridLayoutMode.Percent);
    }

    public class GridCell : GUIBase
    {
        public int Col, Row;
    }

    public class Grid : GUIBase
    {
        public GridLayout[] GridRowLayout = new GridLayout[0];
        public List<string> Splitters = new();

        public GUIBase this[int _col, int _row]
        {
            get
            {
                var cell = Children.OfType<GridCell>().FirstOrDefault(c => c.Col == _col && c.Row == _row);
                if (cell == null)
                {
                    cell = new GridCell { Col = _col, Row = _row };
                    AddChildGadget(cell);
                    if (GridRowLayout.Length <= _row)
                    {
                        var rows = GridRowLayout;
                        Array.Resize(ref rows, _row + 1);
                        GridRowLayout = rows;
                    }
                }
                return cell;
            }
        }

        public void AddChildGadget(GUIBase _g, int _col, int _row, int _cols, int _rows) => this[_col, _row].AddChildGadget(_g);

        public void RemoveSplitters() => Splitters.Clear();

        public void AddSplitter(eGUIDirection _dir, int _col, int _row, int _cols, int _rows) => Splitters.Add($"{_dir} {_col},{_row}");
    }

    public class MenuEntry
    {
        public string Label;
        public string LocalisedLabel;
        public CheckBox CheckBox;
        public object Tag;
        public bool Deactivated, IsSeparator;
        public Action OnChosen;
        public Action<bool> OnChecked;

        public bool Active
        {
            get => !Deactivated;
            set => Deactivated = !value;
        }

        public string ShownText => LocalisedLabel != null ? Language.GetString(LocalisedLabel) : Label;
    }

    public class ContextMenu : GUIBase
    {
        public List<MenuEntry> Entries = new();
        public WeakEventStruct<Action<bool>> OnActiveStateChange = new();

        MenuEntry Add(MenuEntry _e)
        {
            Entries.Add(_e);
            return _e;
        }

        public MenuEntry AddLocalisedEntry(string _key, Action _chosen) => Add(new MenuEntry { LocalisedLabel = _key, OnChosen = _chosen });

        public MenuEntry AddLocalisedCheckBoxEntry(string _key, bool _checked, Action<bool> _onChecked) => Add(new MenuEntry { LocalisedLabel = _key, CheckBox = MenuCheckBox(_checked), OnChecked = _onChecked });

        public MenuEntry AddCheckBoxEntry(string _label, bool _checked, Action<bool> _onChecked) => Add(new MenuEntry { Label = _label, CheckBox = MenuCheckBox(_checked), OnChecked = _onChecked });

        static CheckBox MenuCheckBox(bool _checked)
        {
            var c = new CheckBox();
            c.SetChecked(_checked);
            return c;
        }

        public void AddSeparator() => Add(new MenuEntry { IsSeparator = true });

        public void ActivateMenuAtMousePos(GUIBase _owner)
        {
            WindowManager.Raise(this);
            OnActiveStateChange.Throw(true);
        }

        // A right click's menu, if the view gives one, opened at the mouse; says which.
        internal static string Open(ContextMenu _menu, GUIBase _owner)
        {
            _menu?.ActivateMenuAtMousePos(_owner);
            return _menu == null ? "no context menu" : "context menu opened";
        }

        public void Deactivate()
        {
            WindowManager.Forget(this);
            OnActiveStateChange.Throw(false);
        }

        public string Choose(string _text)
        {
            var e = Entries.FirstOrDefault(x => !x.IsSeparator && x.ShownText == _text) ?? throw new InvalidOperationException("no menu entry: " + _text);
            if (e.Deactivated)
            {
                throw new InvalidOperationException("menu entry disabled: " + _text);
            }
            Deactivate();
            if (e.CheckBox != null)
            {
                e.CheckBox.SetChecked(!e.CheckBox.Checked);
                e.OnChecked?.Invoke(e.CheckBox.Checked);
            }
            else
            {
                e.OnChosen?.Invoke();
            }
            return "chose " + _text;
        }
    }

    public class TabItem : GUIBase
    {
        public string LocalisedLabel;
        public bool IgnoreLayoutSerialization, AllowEditTitle = true;
        public GUIBase TabPanel = new();
        public TabControl TabControlGadget => parent as TabControl;

        public TabItem()
        {
            AddChildGadget(TabPanel);
        }

        public override string ShownText => LocalisedLabel == null ? null : Language.GetString(LocalisedLabel);
    }

    public class TabControl : GUIBase
    {
        public TabItem ActiveTab;

        public void ActivateTab(TabItem _t) => ActiveTab = _t;

        public void CloseTab(TabItem _t)
        {
            _t.Destroy();
            if (ActiveTab == _t)
            {
                ActiveTab = Children.OfType<TabItem>().LastOrDefault();
            }
        }
    }

    public static class MessageDialog
    {
        public static Window ShowWarning(string _title, string _msg, string[] _args = null, bool _modal = false) => ConfirmDialog.Open(new Window(), _title, _msg, _args, "button_ok", null);

        public static Window ShowError(string _msg) => ShowWarning("Dialog_Error", _msg);

        public static Window ShowLayout(string _layout, string _title, string _msg, string[] _args) => ConfirmDialog.Open((Window)LayoutManager.CreateLayout(_layout)[0], _title, _msg, _args, "button_ok", null);
    }

    public static class ConfirmDialog
    {
        public enum eResult
        {
            OK,
            Yes,
            No,
            Cancel,
            ConfirmYes = Yes,
        }

        public static Window ShowDialog(string _kind, Action<eResult> _done, string _msg, string _title, GUIBase _owner = null, bool _modal = true, int _default = -1, string[] _args = null, bool _blocking = false)
        {
            string buttons = _kind == "YesNoDialog" ? "button_yes button_no" : _kind == "OKCancelDialog" ? "button_ok button_cancel" : "button_ok";
            return Open(new Window(), _title, _msg, _args, buttons, _done);
        }

        internal static Window Open(Window _w, string _title, string _msg, string[] _args, string _buttons, Action<eResult> _done)
        {
            _w.Title = Language.GetString(_title);
            _w.AddChildGadget(new Label { LayoutID = "message", LocalisationCaption = _msg, LocalisationArguments = _args });
            foreach (var id in _buttons.Split(' '))
            {
                var b = _w.FindGadget<Button>(id);
                if (b == null)
                {
                    b = new Button { LayoutID = id, LocalisedLabel = "Button_" + char.ToUpper(id[7]) + id[8..] };
                    _w.AddChildGadget(b);
                }
                var result = id == "button_yes" ? eResult.Yes : id == "button_no" ? eResult.No : id == "button_cancel" ? eResult.Cancel : eResult.OK;
                b.OnButtonClick.DoEveryTime(() =>
                {
                    _w.Close(eWindowCloseReason.ButtonPress);
                    _done?.Invoke(result);
                });
            }
            WindowManager.AddWindow(_w);
            return _w;
        }
    }
}

namespace SolbeTec.GUI.Gadgets.Prefabs
{
    public class BasePrefabDialogGadget : GUIBase
    {
        public Button ButtonOK = new() { LayoutID = "button_ok", LocalisedLabel = "Button_OK" };
        public Button ButtonCancel = new() { LayoutID = "button_cancel", LocalisedLabel = "Button_Cancel" };

        public BasePrefabDialogGadget()
        {
            AddChildGadget(ButtonOK);
            AddChildGadget(ButtonCancel);
        }

        public virtual bool ChangesMade() => false;

        public virtual void Apply()
        {
        }
    }

    public class PrefabExportMetadataEditorGadget : BasePrefabDialogGadget
    {
        public bool ReadOnlyMode;
        public string FileBrowserDefaultLocation, ThumbnailImageFilePath;
        PrefabExportMetadata mExport;
        TextBox mName = new() { LayoutID = "display_name" }, mDescription = new() { LayoutID = "description" };
        Image mThumb = new() { LayoutID = "thumbnail" };

        public PrefabExportMetadataEditorGadget()
        {
            AddChildGadget(mName, 0);
            AddChildGadget(mDescription, 1);
            AddChildGadget(mThumb, 2);
        }

        public PrefabExportMetadata Export
        {
            get => mExport;
            set
            {
                mExport = value;
                mName.Text = value?.DisplayName ?? "";
                mDescription.Text = value?.Description ?? "";
                mThumb.ImagePath = ThumbnailImageFilePath;
                mName.ReadOnly = mDescription.ReadOnly = ReadOnlyMode;
            }
        }

        public override bool ChangesMade() => !ReadOnlyMode && mExport != null && (mName.Text != (mExport.DisplayName ?? "") || mDescription.Text != (mExport.Description ?? ""));

        public override void Apply()
        {
            mExport.DisplayName = mName.Text;
            mExport.Description = mDescription.Text;
        }
    }
}
