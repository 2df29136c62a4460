/*
 * Shows prefab library tree nodes as a striped, multi-select list whose rows display a thumbnail
 * or font icon, name, type, version and collection, plus favourite and override markers. The list
 * subscribes to a shared SortFilterParams; each change rebuilds the sort function when needed and
 * requests a refresh, and SortFilterItems then sorts and filters the nodes. Layout updates choose
 * a compact grid level from the content width and restyle the header, while each row gadget copies
 * that level when Setup binds it to a node. Row gadgets also handle double-click navigation,
 * dragging and re-rendering when their thumbnail finishes loading.
 */
using Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.PrefabPlugin
{
    internal class PrefabItemList : DataListBox<PrefabTreeNode>
    {
        private Grid mHeaderGadget;
        /// <summary>
        /// Index into kGridLayoutStyles, where 0 is the full grid and higher values are more
        /// compact; only LayoutUpdateEvent changes it, and row gadgets read it in Setup.
        /// </summary>
        public int GridCompactLevel { get; private set; }
        [CSS("bg_colour", "list bg colour")]
        public Colour BGColour { get; set; } = new Colour(0xff242424);
        [CSS("stripe_colour", "list stripe colour")]
        public Colour StripeColour { get; set; } = new Colour(0xff1b1b1b);
        /// <summary>
        /// One icon instance shared by every row; the constructor sets its size.
        /// </summary>
        public IconTTF FavouriteIcon = new IconTTF("asset_browser_icon_font", "AB_icon_favourites");
        [CSS("favourite_icon_colour", "favourite icon colour")]
        public Colour FavouriteIconColour { get; set; } = new Colour(0xff1b1bd3);
        [CSS("override_icon_colour", "override icon colour")]
        public Colour OverrideIconColour { get; set; } = new Colour(0xff66b2ff);
        /// <summary>
        /// Replaced whenever the sort type changes and invoked by SortFilterItems.
        /// </summary>
        public DataTree<PrefabTreeNode>.SortItemsDel SortItems { get; private set; }
        private SortFilterParams mSortFilter;

        /// <summary>
        /// Used both as the favourite icon size and as that icon's inset from the right edge of a
        /// row.
        /// </summary>
        private static int kFavouriteIconSizeDPI = 14;

        /// <summary>
        /// Created by the first Setup call and then shared by every row gadget.
        /// </summary>
        private static IconTTF gGhostCustomiseIconTTF = null;

        public PrefabItemList(SortFilterParams _sortFilter) : base(false)
        {
            SolbeTec.GUI.Styles.StyleManager.Set(this, "prefablib_list_style");

            mSortFilter = _sortFilter;
            AllowMultiSelect = true;

            var result = SolbeTec.GUI.Layout.LayoutManager.CreateLayout("PrefabLib_ListHeader");
            // The header is the first gadget of the created layout; LayoutUpdateEvent later
            // changes its style.
            mHeaderGadget = result[0] as Grid;
            HeaderGadget = mHeaderGadget;

            FavouriteIcon.VectorIconSizeDPI = kFavouriteIconSizeDPI;

            OnLayoutUpdate.DoEveryTime(LayoutUpdateEvent);
            mSortFilter.OnSortFilterChanged.DoEveryTime(OnSortFilterChanged);
            // Calling with both flags set gives SortItems a value before any SortFilterItems call.
            OnSortFilterChanged(true, true);
        }

        public void NavigateToFolderOnDoubleClick(PrefabTreeNode _item)
        {
            PrefabLibraryModule.NavigateToFolderOnDoubleClick(_item);
        }

        public override void Destroy()
        {
            base.Destroy();
            // mSortFilter comes from outside, so the handler is removed here so the event does not
            // call back into a destroyed list.
            mSortFilter.OnSortFilterChanged.Remove(OnSortFilterChanged);
        }

        /// <summary>
        /// Only a sort change rebuilds the sort function; any change, sort or filter, requests a
        /// refresh.
        /// </summary>
        private void OnSortFilterChanged(bool _sortChanged, bool _filterChanged)
        {
            if (_sortChanged)
            {
                SortItems = SortHelper.GetSortFunc(mSortFilter.SortType);
            }
            RequestRefresh();
        }

        /// <summary>
        /// A null result from the sort function is returned as is. Otherwise nodes whose PackageId
        /// starts with either gm_filter or gm_effect prefix are kept only when FilterEffectPrefabs
        /// is true, and all other nodes only when it is false, so the two groups are never shown
        /// together.
        /// </summary>
        protected override IEnumerable<PrefabTreeNode> SortFilterItems(IEnumerable<PrefabTreeNode> _in)
        {
            var preSortItems = SortItems.Invoke(_in);
            if (preSortItems == null)
            {
                return null;
            }
            return preSortItems.Where(_x => _x.PackageId.StartsWith("io.gamemaker.gm_filter") ||
            _x.PackageId.StartsWith("io.gamemaker.gm_effect") ? mSortFilter.FilterEffectPrefabs : !mSortFilter.FilterEffectPrefabs);
        }

        protected override int RowHeight()
        {
            // 32 DPI pixels scaled to screen pixels; for example, a conversion of 1.5 gives 48.
            return (int)(32f * DPIPixelToScreenConversion);
        }

        protected override Colour RowBGColour(int _index)
        {
            // Even rows use the stripe colour and odd rows the base colour, so row 0 is striped
            // and row 1 is not.
            if ((_index & 1) == 0)
            {
                return StripeColour;
            }
            return BGColour;
        }

        /// <summary>
        /// Pairs a grid style name with a width threshold in DPI pixels; the array index is the
        /// compact level.
        /// </summary>
        private static KeyValuePair<string, int>[] kGridLayoutStyles = new KeyValuePair<string, int>[]{
            new KeyValuePair<string, int>("prefab_list_grid_full", 0),
            new KeyValuePair<string, int>("prefab_list_grid_compact1", 500),
            new KeyValuePair<string, int>("prefab_list_grid_compact2", 400),
            new KeyValuePair<string, int>("prefab_list_grid_compact3", 300),
        };

        /// <summary>
        /// The scan runs from the most compact entry down and stops at the first threshold wider
        /// than the content; entry 0's threshold is never tested. With a conversion of 1, a width
        /// of 350 skips 300, matches 400 and gives level 2, and a width of 600 matches nothing and
        /// gives level 0. The header is restyled and a refresh requested only when the level
        /// changes.
        /// </summary>
        private void LayoutUpdateEvent(bool _updated, rect _contentArea, rect _clipArea)
        {
            if (_updated)
            {
                int layoutLevel = 0;
                for (int i = kGridLayoutStyles.Length - 1; i > 0; i--)
                {
                    var kvp = kGridLayoutStyles[i];
                    float value = kvp.Value * DPIPixelToScreenConversion;
                    if (_contentArea.w < value)
                    {
                        layoutLevel = i;
                        break;
                    }
                }

                if (layoutLevel != GridCompactLevel)
                {
                    GridCompactLevel = layoutLevel;
                    mHeaderGadget.StyleName = kGridLayoutStyles[layoutLevel].Key;
                    RequestRefresh();
                }
            }
        }

        /// <summary>
        /// Sprites get a gray icon and every other resource white; drawResult does not affect the
        /// choice.
        /// </summary>
        public static Colour GetTTFIconColourForResource(ResourceBase resource, CachedTextureManager.DrawImageFromFileResult drawResult)
        {
            if (!(resource is GMSprite))
            {
                return Colour.White;
            }
            return Colour.Gray;
        }

        /// <summary>
        /// One list row. It keeps its node, labels and icon between renders, and it implements the
        /// image-load listener so it can re-render once its thumbnail has loaded.
        /// </summary>
        private class ItemGadget : Grid, IImageLoadCompletionListener
        {
            private static int kIconSizeDPI = 24;
            private PrefabTreeNode mItem;
            private Label mNameLabel;
            private Label mTypeLabel;
            private Label mVersionLabel;
            private Label mCollectionLabel;
            private string ImagePath;
            private IconTTF mIconTTF;

            private PrefabItemList mOwner;

            /// <summary>
            /// Starts at -1, which matches no index of kGridLayoutStyles.
            /// </summary>
            public int GridCompactLevel = -1;

            private bool IsFavourite()
            {
                return PrefabLibraryModule.IsItemFavourited(mItem);
            }
            private bool IsPrefabUsed()
            {
                return PrefabLibraryModule.IsItemUsed(mItem);
            }

            private bool IsPrefabRecentlyUsed()
            {
                return PrefabLibraryModule.IsItemRecentlyUsed(mItem);
            }

            private bool IsCollectionUsed()
            {
                return PrefabLibraryModule.IsCollectionUsed(mItem);
            }
            private bool IsGhosted()
            {
                // A node without an asset, such as a folder, is never ghosted.
                var fileResource = mItem.Asset;
                if (fileResource == null)
                {
                    return false;
                }
                return fileResource.IsGhostedBy(ProjectInfo.Current);
            }

            public ItemGadget(PrefabItemList _owner)
            {
                mOwner = _owner;
                StyleName = "prefab_list_item";
                // The labels are looked up by name in this layout, so the layout has to provide
                // gadgets with these names.
                LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("PrefabLib_ListItem_Content"));
                mNameLabel = FindGadget<Label>("name");
                mTypeLabel = FindGadget<Label>("type");
                mVersionLabel = FindGadget<Label>("version");
                mCollectionLabel = FindGadget<Label>("collection");

                OnRender.DoEveryTime(ItemRender);

                

                // Does nothing before Setup has bound a node. Folders navigate through the owner,
                // and other nodes open the info editor.
                OnMouseLeftDoubleClick.DoEveryTime((_x, _y, _button) =>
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

                // Adds one placeholder gadget per selected node, tagged with its asset. It skips
                // this row's own asset and any asset already tagged in the list, so no asset is
                // added twice.
                OnBeginDrag.DoEveryTime((List<GUIBase> _list) =>
                {
                    var existing = _list.Select(_key => _key.Tag);
                    var newDragStuff = mOwner.SelectedItems.Select(_key => new GUIBase() { Tag = _key.Asset }).Where(_item => _item.Tag != this.mItem.Asset && !existing.Contains(_item.Tag));
                    PrefabLibraryModule.Drag(mOwner.SelectedItems);
                    _list.AddRange(newDragStuff);
                });
            }

            /// <summary>
            /// Rebinds the gadget to a node. It fills the labels, picks the icon, enables dragging
            /// only for non-folders and stores the asset in Tag, which ItemRender and the drag
            /// handler read.
            /// </summary>
            public void Setup(PrefabTreeNode _item)
            {
                mItem = _item;
                // A new gadget always takes the owner's level style; a reused one restyles only
                // when its level differs from the owner's.
                if (mOwner.GridCompactLevel != GridCompactLevel)
                {
                    GridCompactLevel = mOwner.GridCompactLevel;
                    StyleName = kGridLayoutStyles[GridCompactLevel].Key;
                }
                mNameLabel.Caption = _item.DisplayName;
                if (_item.IsFolder)
                {
                    mTypeLabel.LocalisationCaption = "PrefabLib_Folder";
                    ImagePath = _item.ThumbnailImage;
                    // A folder with no parent is the root and gets its own icon.
                    if (_item.ParentNode == null)
                    {
                        mIconTTF = new IconTTF("start_screen_icon_font", "icon_G");
                    }
                    else
                    {
                        mIconTTF = new IconTTF("asset_type_icon_font", "AT_icon_default_folder");
                    }
                    mIconTTF.VectorIconSizeDPI = kIconSizeDPI;
                    mVersionLabel.Caption = "-";
                    mCollectionLabel.Caption = "-";
                }
                else
                {
                    // With no type name, or no asset data for it, the type caption is null and the
                    // fallback icon is used.
                    var res = _item.ResourceTypeName != null ? IDEAssetData.GetData(_item.ResourceTypeName) : null;
                    mTypeLabel.LocalisationCaption = res?.singularName;
                    if (res?.fontIcon != null)
                    {
                        mIconTTF = new IconTTF(res.fontIcon){ VectorIconSizeDPI = kIconSizeDPI };
                    }
                    else
                    {
                       mIconTTF = new IconTTF("soundeditor_icon_font", "au_icon_copyfile"){ VectorIconSizeDPI = kIconSizeDPI };
                    }

                    ImagePath = _item.ThumbnailImage;
                    mVersionLabel.Caption = _item.PackageMeta.Version;
                    mCollectionLabel.Caption = _item.PackageName;
                }

                AllowDrag = !_item.IsFolder;

                Tag = _item.Asset;

                if(gGhostCustomiseIconTTF == null)
                {
                    gGhostCustomiseIconTTF = new IconTTF("prefablibrary_icon_font", "icon_override-arrow");
                }
            }

            /// <summary>
            /// Draws the thumbnail first. If that is not reported as Drawn, an object resource with
            /// a sprite draws its sprite image instead; otherwise the font icon is drawn. The
            /// favourite and override markers are then drawn near the right edge of the first grid
            /// cell.
            /// </summary>
            private void ItemRender(TimeSpan _deltatime, rect _contentArea)
            {
                float leftOffset = 8;

                // Image
                var drawResult = CachedTextureManager.DrawImageFromFileResult.PreviouslyFoundAndDrawn;

                if (!string.IsNullOrEmpty(ImagePath))
                {
                    rect thumbnailArea = new rect(_contentArea.left + leftOffset, _contentArea.top + 1f, _contentArea.h - 2f, _contentArea.h - 2f, true);
                    drawResult = Scene.DrawImageFromFile(ImagePath, thumbnailArea, Scene.eImageStretchAndAlignment.StretchedToFitRectangle);
                }

                if (drawResult != CachedTextureManager.DrawImageFromFileResult.Drawn)
                {
                    if(Tag is GMObject objRes && objRes.spriteId != null)
                    {
                        // ImagePath now points at the sprite's first composite image, so
                        // ImageLoadCompletionHandler watches that file until Setup resets the
                        // path.
                        ImagePath = FileIO.PathCombine(FileIO.FolderName(objRes.spriteId.project.pathToYYP), objRes.spriteId.GetDirectory(), objRes.spriteId.GetCompositePaths()[0]);
                        rect thumbnailArea = new rect(_contentArea.left + leftOffset, _contentArea.top + 1f, _contentArea.h - 2f, _contentArea.h - 2f, true);
                        drawResult = Scene.DrawImageFromFile(ImagePath, thumbnailArea, Scene.eImageStretchAndAlignment.StretchedToFitRectangle);
                    }
                    else if(mIconTTF!=null)
                    {
                        Colour clr = GetTTFIconColourForResource(mItem.Asset, drawResult);
                        var iconSize = _contentArea.h;
                        // The icon is centred in a square as tall as the row; with a height of 48
                        // its centre is 8 + 24 = 32 pixels from the left edge.
                        mIconTTF.Draw(_contentArea.x + leftOffset + iconSize * 0.5f, _contentArea.y + iconSize * 0.5f, true, clr);
                    }
                }

                // Favourite
                float dpiScale = DPIPixelToScreenConversion;
                if (IsFavourite())
                {
                    // Placed kFavouriteIconSizeDPI scaled pixels left of the first cell's right
                    // edge and centred vertically.
                    float rightPosition = base[0, 0].RelativeContentRect.right - kFavouriteIconSizeDPI * dpiScale;
                    float y = _contentArea.top + _contentArea.h * 0.5f;
                    mOwner.FavouriteIcon.Draw(rightPosition, y, true, mOwner.FavouriteIconColour);
                }

                if(IsGhosted())
                {
                    // Drawn 24 scaled pixels left of that edge and 20% down the row. The size is
                    // set on every draw because the icon is shared by all rows.
                    float rightPosition = base[0, 0].RelativeContentRect.right - 24 * dpiScale;
                    float y = _contentArea.top + _contentArea.h * 0.2f;
                    gGhostCustomiseIconTTF.VectorIconSizeDPI = 16;
                    gGhostCustomiseIconTTF.Draw(rightPosition, y, false, mOwner.OverrideIconColour);
                }
            }

            public void ImageLoadCompletionHandler(AsyncImageLoadCompletions recentCompletions)
            {
                // Only a completed load of this row's current image path triggers a re-render.
                if (recentCompletions.ContainsFileCompletion(ImagePath))
                {
                    RequireRender = true;
                }
            }
        }

        protected override GUIBase CreateItemGadget()
        {
            return new ItemGadget(this);
        }

        /// <summary>
        /// Every gadget comes from CreateItemGadget, so the cast succeeds; _itemNewThisTime is not
        /// used.
        /// </summary>
        protected override void InitItemGadget(GUIBase _gadget, PrefabTreeNode _item, bool _itemNewThisTime)
        {
            (_gadget as ItemGadget).Setup(_item);
        }
    }
}
