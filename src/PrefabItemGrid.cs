/*
 * Shows prefab library nodes as a grid of fixed-size cells, each drawn by a reusable ItemGadget.
 * The grid takes its sort function and the filter/effect flag from a shared SortFilterParams, and
 * re-sorts and refreshes whenever that object raises its change event. Filtering splits
 * filter/effect packages from all others, so only one group is listed at a time. Each cell draws
 * its background, thumbnail or fallback icon, favourite mark and override mark, and handles hover,
 * double-click and drag using the owner's selection. Cells re-render when their image or the
 * shared frame styles finish loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Utils;
using Graphics;
using static SolbeTec.Graphics.Scene;

namespace SolbeTec.Plugins.PrefabPlugin
{
    /// <summary>
    /// Specialised list box showing prefab library items as a grid
    /// </summary>
    class PrefabItemGrid : GUI.Gadgets.Inspector.DataListBox<PrefabTreeNode>
    {
        /// <summary>
        /// Icon size in DPI units, applied to FavouriteIcon in the constructor.
        /// </summary>
        private static int kFavVectorIconSizeDPI = 14;
        
        /// <summary>
        /// Shared sort and filter settings; the constructor subscribes to their change event and
        /// Destroy unsubscribes.
        /// </summary>
        private SortFilterParams mSortFilter;
        /// <summary>
        /// Colour that can be set from the style sheet, used for the favourite mark drawn in each
        /// cell's top-left corner.
        /// </summary>
        [GUI.Styles.CSS("favourite_icon_colour", "favourite icon colour", GUI.Styles.eCSSMode.Full)]
        public Core.Utils.Colour FavouriteIconColour { get; set; } = new Core.Utils.Colour(0xff1b1bd3);
        /// <summary>
        /// Colour of the override mark drawn in the top-right corner of ghosted items.
        /// </summary>
        [GUI.Styles.CSS("override_icon_colour", "override icon colour", GUI.Styles.eCSSMode.Full)]
        public Core.Utils.Colour OverrideIconColour { get; set; } = new Core.Utils.Colour(0xff66b2ff);
        public IconTTF FavouriteIcon = new IconTTF("asset_browser_icon_font", "AB_icon_favourites");
        /// <summary>
        /// Override-arrow icon shared by every cell. The first Setup call creates it, and it is set
        /// to 16 DPI units each time it is drawn.
        /// </summary>
        static IconTTF gGhostCustomiseIconTTF = null;
        public GUI.Gadgets.Image OverrideIcon = new GUI.Gadgets.Image();
        /// <summary>
        /// Frame styles drawn behind selected and hovered cells; cells re-render when either one
        /// finishes loading.
        /// </summary>
        private GUI.Styles.GUIStyle mSelectFrame;
        private GUI.Styles.GUIStyle mHiFrame;
        /// <summary>
        /// Background drawn behind non-folder cells that are neither selected nor hovered.
        /// </summary>
        [GUI.Styles.CSS("item_bg_colour", "item background colour", GUI.Styles.eCSSMode.Full)]
        public Core.Utils.Colour ItemBGColour { get; set; } = new Core.Utils.Colour(0xff2a2a2a);
        
        /// <summary>
        /// Current sort function, rebuilt only when the sort type changes. The constructor's first
        /// OnSortFilterChanged call sets it before any refresh.
        /// </summary>
        public DataTree<PrefabTreeNode>.SortItemsDel SortItems { get; private set; }
        
        public PrefabItemGrid(SortFilterParams _sortFilter) : base(true)
        {
            StyleManager.Set(this, "prefablib_list_style");
            mSortFilter = _sortFilter;

            // Cell size in DPI units; each ItemGadget converts these values into its own width and
            // height.
            ItemWidthDPI = 115f;
            ItemHeightDPI = 147f;

            FavouriteIcon.VectorIconSizeDPI = kFavVectorIconSizeDPI;

            AllowMultiSelect = true;
            mSelectFrame = new GUI.Styles.GUIStyle();
            mSelectFrame.StyleName = "prefab_griditem_select_frame";
            mHiFrame = new GUI.Styles.GUIStyle();
            mHiFrame.StyleName = "prefab_griditem_hilight_frame";

            mSortFilter.OnSortFilterChanged.DoEveryTime(OnSortFilterChanged);
            // The first call, with both flags true, sets SortItems and requests the first refresh.
            OnSortFilterChanged(true, true);
        }

        public void NavigateToFolderOnDoubleClick(PrefabTreeNode item)
        {
            PrefabLibraryModule.NavigateToFolderOnDoubleClick(item);
        }

        public override void Destroy()
        {
            base.Destroy();
            // Removing the handler stops the shared SortFilterParams from calling back into this
            // destroyed grid.
            mSortFilter.OnSortFilterChanged.Remove(OnSortFilterChanged);
        }
        
        /// <summary>
        /// A filter-only change just refreshes, because SortFilterItems reads FilterEffectPrefabs
        /// each time it runs.
        /// </summary>
        void OnSortFilterChanged(bool _sortChanged, bool _filterChanged)
        {
            if(_sortChanged == true)
            {
                SortItems = SortHelper.GetSortFunc(mSortFilter.SortType);
            }

            RequestRefresh();
        }
        
        /// <summary>
        /// Sorts first, then keeps one of two separate groups. Items whose PackageId starts with
        /// io.gamemaker.gm_filter or io.gamemaker.gm_effect appear only while FilterEffectPrefabs
        /// is true, and all other items only while it is false. For example, with the flag false a
        /// node from io.gamemaker.gm_effect_x is hidden. A null sort result is passed on as null.
        /// </summary>
        protected override IEnumerable<PrefabTreeNode> SortFilterItems(IEnumerable<PrefabTreeNode> _in)
        {
            var sorted = SortItems.Invoke(_in);
            if (sorted == null) return null;

            return sorted.Where(_x => (_x.PackageId.StartsWith("io.gamemaker.gm_filter") || _x.PackageId.StartsWith("io.gamemaker.gm_effect"))
                                        ? mSortFilter.FilterEffectPrefabs
                                        : !mSortFilter.FilterEffectPrefabs);
        }

        protected override GUIBase CreateItemGadget()
        {
            return new ItemGadget(this);
        }
        /// <summary>
        /// Gadgets can be reused for different items, so Setup overwrites the item, caption, image
        /// path and icon each time.
        /// </summary>
        protected override void InitItemGadget(GUIBase _gadget, PrefabTreeNode _item, bool _itemNewThisTime)
        {
            (_gadget as ItemGadget)?.Setup(_item);
        }

        /// <summary>
        /// One grid cell, with a flexible top row for the art and a 32-pixel bottom row for the
        /// name label.
        /// </summary>
        class ItemGadget : GUI.Gadgets.Grid, IImageLoadCompletionListener
        {
            PrefabItemGrid mOwner;
            GUI.Gadgets.Label mNameLabel;

            PrefabTreeNode mItem;
            string mImagePath;
            IconTTF         mIconTTF;

            bool            mMouseOver;

            /// <summary>
            /// Selection is read from the owner each time, so a cell keeps no selection state of
            /// its own.
            /// </summary>
            bool IsSelected { get { return mOwner.SelectedItems.Contains(mItem); } }
            bool IsHighlighted { get { return mMouseOver; } }

            bool IsFavourite() { return PrefabLibraryModule.IsItemFavourited(mItem); }
            bool IsPrefabUsed() { return PrefabLibraryModule.IsItemUsed(mItem); }
            bool IsCollectionUsed() { return PrefabLibraryModule.IsCollectionUsed(mItem); }
            bool IsPrefabRecentlyUsed() { return PrefabLibraryModule.IsItemRecentlyUsed(mItem); }

            bool IsGhosted()
            {
                var asset = mItem.Asset;
                // An item without an asset is never ghosted.
                if (asset == null) return false;
                return asset.IsGhostedBy(ProjectInfo.Current);
            }

            public ItemGadget(PrefabItemGrid _owner)
            {
                mOwner = _owner;

                Width = GUIMeasurement.DpiPixels(_owner.ItemWidthDPI);
                Height = GUIMeasurement.DpiPixels(_owner.ItemHeightDPI);
                
                GridRowLayout = new[] { new GridLayout(1, eGridLayoutMode.Percent),
                                        new GridLayout(32, eGridLayoutMode.Pixels)};

                mNameLabel = new Label();
                mNameLabel.StyleName = "prefab_griditem_label";
                this[0, 1].AddChildGadget(mNameLabel);

                // ItemRender draws the cell. The hover handlers below set or clear mMouseOver and
                // ask for a re-render, and show the full name as a tooltip only when the label is
                // cut off with an ellipsis.
                OnRender.DoEveryTime(ItemRender);

                // For the highlight on hover support
                OnEnter.DoEveryTime((_mx, _my, _buttons) => { mMouseOver = true; RequireRender = true; ToolTipCaption = mNameLabel.IsEllipsed ? mNameLabel.Caption : null; });
                OnLeave.DoEveryTime((_mx, _my, _buttons) => { mMouseOver = false; RequireRender = true; });

                // A double-click opens a folder in place or shows the info editor for a prefab; a
                // cell with no item ignores it.
                OnMouseLeftDoubleClick.DoEveryTime((x, y, button) =>
                {
                    if (mItem != null)
                    {
                        if (mItem.IsFolder)
                        {
                            _owner.NavigateToFolderOnDoubleClick(mItem);
                        }
                        else
                        {
                            PrefabLibraryModule.ShowPrefabInfoEditor(mItem);
                        }
                    }
                });

                OnBeginDrag.DoEveryTime(_list =>
                {
                    // The other selected items are added to the drag list as gadgets tagged with
                    // their assets. This cell's asset and any assets already in the list are
                    // skipped.
                    var existing = _list.Select(_key => _key.Tag);

                    var selected = mOwner.SelectedItems.Select(_key => new GUIBase { Tag = _key.Asset })
                                                       .Where(_item => (_item.Tag != mItem.Asset) && !existing.Contains(_item.Tag));

                    PrefabLibraryModule.Drag(mOwner.SelectedItems);
                    _list.AddRange(selected);                    
                });
            }

            /// <summary>
            /// Picks the icon: root folders (no parent node) get one icon, other folders get a
            /// folder icon, and non-folders get the font icon registered for their resource type or
            /// a generic icon. Only non-folders can be dragged. Tag holds the asset for dragging
            /// and for the sprite fallback in ItemRender.
            /// </summary>
            public void Setup( PrefabTreeNode _item)
            {
                mItem = _item;
                mNameLabel.Caption = _item.DisplayName;
                mImagePath = _item.ThumbnailImage;

                if (_item.IsFolder)
                {
                    if (_item.ParentNode == null)
                    {
                        mIconTTF = new IconTTF("start_screen_icon_font","icon_G");
                    }
                    else
                    {
                        mIconTTF = new IconTTF("asset_type_icon_font", "AT_icon_default_folder");
                    }
                }
                else
                {
                    IDEAssetData iconReference = _item.ResourceTypeName != null ? IDEAssetData.GetData(_item.ResourceTypeName) : null;
                    if (iconReference?.fontIcon != null)
                    {
                        mIconTTF = new IconTTF(iconReference.fontIcon);
                    }
                    else
                    {
                        mIconTTF = new IconTTF("soundeditor_icon_font", "au_icon_copyfile");
                    }
                }
                AllowDrag = !_item.IsFolder;
                Tag = _item.Asset;
                if (gGhostCustomiseIconTTF == null)
                {
                    gGhostCustomiseIconTTF = new IconTTF("prefablibrary_icon_font", "icon_override-arrow");
                }
            }

            /// <summary>
            /// Draws in layers: a selection frame, else a hover frame, else a plain background for
            /// non-folders; then the thumbnail, then fallback art, then the favourite and override
            /// marks.
            /// </summary>
            void ItemRender(TimeSpan _deltatime, rect _contentArea)
            {                
                var factor = DPIPixelToScreenConversion;
                var area = this[0,0].RelativeContentRect;
                if (IsSelected)
                {                    
                    mOwner.mSelectFrame.Frame.RenderFrame(_contentArea.x + area.x, _contentArea.y + area.y, area.w, area.h,
                                                                Core.Utils.Colour.White, factor);
                }
                else if (IsHighlighted)
                {
                    mOwner.mHiFrame.Frame.RenderFrame(_contentArea.x + area.x, _contentArea.y + area.y, area.w, area.h,
                                                                Core.Utils.Colour.White, factor);
                }
                else if (mItem.IsFolder == false)
                {
                    Scene.DrawQuad(_contentArea.x + area.x, _contentArea.y + area.y, area.w, area.h, mOwner.ItemBGColour);
                }

                var result = CachedTextureManager.DrawImageFromFileResult.DrewNothing;
                if (!string.IsNullOrEmpty(mImagePath))
                {
                    // Padding is 4 DPI units on each side; at a factor of 2 that is 8 screen
                    // pixels, so the image is 16 pixels narrower than the area.
                    float padding = 4f*factor;
                    rect image_rect = new rect(_contentArea.left + padding, _contentArea.top + padding, area.w - padding*2, area.h - padding*2, true);
                    result = Scene.DrawImageFromFile(mImagePath,
                                                                image_rect,
                                                                Scene.eImageStretchAndAlignment.FitCenter);
                }

                // Fallback art is tried whenever the draw result differs from the enum's default
                // value. With no thumbnail path, the result stays DrewNothing.
                if(result != default(CachedTextureManager.DrawImageFromFileResult))
                {
                    // preview may be a sprite object
                    GMObject anobject = Tag as GMObject;
                    if ((anobject != null) && (anobject.spriteId != null))
                    {
                        // Overwrites mImagePath with the sprite's first composite image under its
                        // project folder. Later renders and ImageLoadCompletionHandler then use
                        // that file until Setup resets it.
                        mImagePath = FileIO.PathCombine(FileIO.FolderName(anobject.spriteId.project.pathToYYP), anobject.spriteId.GetDirectory(), anobject.spriteId.GetCompositePaths()[0]);
                        
                        float padding = 4f*factor;
                        rect image_rect = new rect(_contentArea.left + padding, _contentArea.top + padding, area.w - padding*2, area.h - padding*2, true);
                        result = Scene.DrawImageFromFile(mImagePath,
                            image_rect,
                            Scene.eImageStretchAndAlignment.FitCenter);
                    }
                    else if(mIconTTF != null)
                    {
                        Core.Utils.Colour colour = PrefabItemList.GetTTFIconColourForResource(mItem.Asset, result);
                        // The icon is two thirds of the cell width in DPI units; for example, a
                        // 115-pixel area at a conversion of 1 gives (int)75.9 = 75.
                        mIconTTF.VectorIconSizeDPI = (int)(area.w * 0.66f * ScreenToDPIPixelConversion);
                        mIconTTF.Draw(_contentArea.x+(area.w * 0.5f), _contentArea.y+(area.h * 0.5f), true, colour);
                    }
                }

                if (IsFavourite())
                {
                    float padding = 4f * factor;
                    float x = _contentArea.x + padding;
                    float y = _contentArea.y + padding;
                    mOwner.FavouriteIcon.Draw(x, y, false, mOwner.FavouriteIconColour);
                }

                if(IsGhosted() == true)
                {
                    float padding = 4f * factor;
                    // Right-aligned: the 16-unit icon is scaled by the factor, so at factor 2 x
                    // sits 8 + 32 = 40 pixels left of the right edge.
                    float x = _contentArea.x + _contentArea.w - padding - (16*factor);
                    float y = _contentArea.y + padding;
                    gGhostCustomiseIconTTF.VectorIconSizeDPI = 16;
                    gGhostCustomiseIconTTF.Draw(x, y, false, mOwner.OverrideIconColour);
                }
            }

            /// <summary>
            /// Asks for a re-render when the cell's current image file or either shared frame style
            /// has finished loading.
            /// </summary>
            public void ImageLoadCompletionHandler(AsyncImageLoadCompletions recentCompletions)
            {
                if(recentCompletions.ContainsFileCompletion(mImagePath) ||
                    recentCompletions.ContainsGUIStyleCompletion(mOwner.mSelectFrame) ||
                    recentCompletions.ContainsGUIStyleCompletion(mOwner.mHiFrame)) RequireRender = true;
            }
        }
    }
}
