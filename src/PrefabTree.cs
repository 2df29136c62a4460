/*
 * Shows prefab library entries as a multi-select tree whose sorting, effect-package split and
 * filtering follow one shared SortFilterParams instance. The constructor wires the base DataTree's
 * delegates to this class: SortWithFilterPrefabs sorts each child list, and StartFilterTreeFunc
 * runs before FilterFunc tests each node. BuildFilterNodeList runs the same filter by hand to
 * flatten nodes into a list of matches. FilterFunc passes a parent flag down the tree by
 * reference, so a parent's result decides which tests its descendants face. NodeGadget draws each
 * row as a thumbnail or font icon, a label and a favourite star.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Core.CoreOS.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Framework;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.PrefabPlugin
{
	class PrefabTree : DataTree<PrefabTreeNode>
	{
		/// <summary>
		/// Shared with other owners of the same SortFilterParams; this tree subscribes in the
		/// constructor and must unsubscribe in Destroy.
		/// </summary>
		SortFilterParams m_sortFilter;
		/// <summary>
		/// One icon instance is shared by every row's NodeGadget for drawing the favourite star.
		/// </summary>
		global::Graphics.IconTTF FavouriteIcon;
		public SortFilterParams SortFilter => m_sortFilter;
		public PrefabTreeNode AllSearchResultsNode { get; private set; }
		[CSS("favicon_colour", "favourite icon colour")]
		public Colour FavIconColour { get; set; } = new Colour(0x80FFFFFF);
		
		/// <summary>
		/// Sorts with the function picked from the current SortType, then keeps only one side of
		/// the effect split. Null input stays null because the sort helpers return null for it.
		/// </summary>
		IEnumerable<PrefabTreeNode> SortWithFilterPrefabs(IEnumerable<PrefabTreeNode> _in)
		{
			var sorted = SortHelper.GetSortFunc(m_sortFilter.SortType).Invoke(_in);

			if (sorted is not null)
			{
				// A node from a package starting with either prefix is kept only when
				// FilterEffectPrefabs is true, and every other node only when it is false. For
				// example, with the flag false, a node from "io.gamemaker.gm_effect_x" is dropped.
				return sorted.Where(_x => _x.PackageId.StartsWith("io.gamemaker.gm_filter") || _x.PackageId.StartsWith("io.gamemaker.gm_effect") ? m_sortFilter.FilterEffectPrefabs : !m_sortFilter.FilterEffectPrefabs);
			}

			return null;
		}
		
		public PrefabTree(SortFilterParams _sortFilter)
		{
			EnterKeySimulatesMouseDown = true;
			
			StyleManager.Set(this, "prefablib_tree_style");
			m_sortFilter = _sortFilter;

			// Gadgets are created blank and bound to a node later through UpdateNodeGadget, so one
			// gadget can be rebound to different nodes.
			CreateNodeGadget = _node =>
			{
				return new NodeGadget(this);
			};
			
			UpdateNodeGadget = (_g, _node) =>
			{
				((NodeGadget)_g).Update(_node);
			};
			
			GetNodeChildren = _node =>
			{
				return _node.Children;
			};

			SortItems = SortWithFilterPrefabs;
			StartFilterTreeFunction = StartFilterTreeFunc;
			FilterFunction = FilterFunc;

			MultiSelect = true;
			OnNodeMouseUp.DoEveryTime((_node, _buttons) =>
			{
				if (_node.Asset != null)
				{
					InspectorManager.InspectSingle(_node.Asset);
				}
			});
			
			OnSelectedByKey.DoEveryTime(_node =>
			{
				if (_node.Asset != null)
				{
					InspectorManager.InspectSingle(_node.Asset);
				}
			});
			
			// Paired with the Remove in Destroy; without it the shared params would keep calling
			// into a destroyed tree.
			m_sortFilter.OnSortFilterChanged.DoEveryTime(OnSortFilterChanged);

			ExpandedIconStyle = "prefab_tree_expanded_icon";
			CollapsedIconStyle = "prefab_tree_collapsed_icon";

			AllSearchResultsNode = new PrefabTreeNode(Language.GetString("PrefabLib_AllResults"), null, null);

			FavouriteIcon = new global::Graphics.IconTTF("asset_browser_icon_font", "AB_icon_favourites");
			FavouriteIcon.VectorIconSizeDPI = kFavouriteIconSizeDPI;
			ScrollPanelFlags |= eScrollPanelFlags.DrawHorizontalSeparatorLines;
		}

		public override void Destroy()
		{
			base.Destroy();
			m_sortFilter.OnSortFilterChanged.Remove(OnSortFilterChanged);
		}
		
		/// <summary>
		/// Only sort changes are handled here. Reassigning SortItems makes the next pass use the
		/// current SortType and effect split. A filtered tree rebuilds its filter, and an
		/// unfiltered one just refreshes.
		/// </summary>
		private void OnSortFilterChanged(bool _sortChanged, bool _filterChanged)
		{
			if (_sortChanged)
			{
				SortItems = SortWithFilterPrefabs;

				if (IsFiltered)
				{
					UpdateFilter();
				}
				else
				{
					RequestRefresh();
				}
			}
		}
		
		/// <summary>
		/// Searches breadth-first from a snapshot of the top-level list, so a match nearer the root
		/// wins over a deeper one. Returns null when there is no source list or no match.
		/// </summary>
		public PrefabTreeNode FindNode(Predicate<PrefabTreeNode> predicate)
		{
			if (SourceList == null)
			{
				return null;
			}

			var searchQueue = new Queue<List<PrefabTreeNode>>();
			searchQueue.Enqueue(SourceList.ToList());

			while (searchQueue.Any())
			{
				var rootList = searchQueue.Dequeue();

				foreach (var node in rootList)
				{
					if (predicate(node))
					{
						return node;
					}

					if (node.Children?.Any() == true)
					{
						searchQueue.Enqueue(node.Children);
					}
				}
			}

			return null;
		}
		
		/// <summary>
		/// Expands every ancestor so the node can be shown. It expands the node itself only when
		/// asked, then hands the node to the base tree through NodeToSelect.
		/// </summary>
		public void SelectNode(PrefabTreeNode _node, bool _expand = false)
		{
			if (_node == null)
			{
				return;
			}

			if (_expand)
			{
				ExpandNode(_node);
			}

			var parent = _node.ParentNode;
			while (parent != null)
			{
				ExpandNode(parent);
				parent = parent.ParentNode;
			}

			NodeToSelect = _node;
		}

		/// <summary>
		/// Builds the per-pass filter state. It is a ghost-check delegate when ghosting is on and
		/// null otherwise, and FilterFunc casts it only in that case, so the two must be taken
		/// under the same settings.
		/// </summary>
		private object StartFilterTreeFunc()
		{
			if (m_sortFilter.GhostCustomisedPrefabs)
			{
				return ExtensionsForGMProject.GetFastIsGhostedByFunctionForGame(ProjectInfo.Current);
			}
			
			return null;
		}

		/// <summary>
		/// Returns whether the node matches. The _parent flag is both input and output: it holds
		/// the state inherited from the node's parent, and any change stays in the caller's copy
		/// even when a later test rejects the node, because it is passed by ref.
		/// </summary>
		private bool FilterFunc(object _filterState, PrefabTreeNode _node, ref uint _parent)
		{
			//favourites
			if (m_sortFilter.Favourites && _parent == (uint)PrefabTreeNode.FilterParentFlags.RootOnly)
			{
				// The favourites test runs only under RootOnly. A favourited node switches the
				// flag to ChildrenAllowed, so its descendants skip this test.
				if (!PrefabLibraryModule.IsItemFavourited(_node))
				{
					return false;
				}
				else
				{
					_parent = (uint)PrefabTreeNode.FilterParentFlags.ChildrenAllowed;
				}
			}
			
			//used in a collection
			if (m_sortFilter.UsedPrefabCollections)
			{
				// Trace with only this filter on, starting from ParentUsed: a used root A passes
				// and sets ChildrenAllowed, so A's child B reaches the final else and is rejected.
				// An unused root C fails but leaves ParentUsed, so C's children are still tested
				// on their own.
				var isCollectionUsed = PrefabLibraryModule.IsCollectionUsed(_node);
				
				//child node, with a used parent
				if (_parent == (uint)PrefabTreeNode.FilterParentFlags.ParentUsed)
				{
					if (!isCollectionUsed)
					{
						return false;
					}
					else
					{
						_parent = (uint)PrefabTreeNode.FilterParentFlags.ChildrenAllowed;
					}
				}
				//root node
				else if (_parent == (uint)PrefabTreeNode.FilterParentFlags.RootOnly)
				{
					//keep match but do not allow child nodes
					if (!isCollectionUsed)
					{
						return false;
					}
				}
				//some child we want to ignore
				else
				{
					return false;
				}
			}
			
			//used
			if (m_sortFilter.UsedPrefabsOnly && !PrefabLibraryModule.IsItemUsed(_node))
			{
				return false;
			}
			
			//ghosted, customised
			if (m_sortFilter.GhostCustomisedPrefabs)
			{
				if (_node.Asset == null)
				{
					return false;
				}
				
				// Safe to cast here because StartFilterTreeFunc returned this delegate under the
				// same GhostCustomisedPrefabs setting.
				var isGhostedBy = ((Func<ResourceBase, bool>)_filterState).Invoke(_node.Asset);
				
				//child node, with a used parent
				if (_parent == (uint)PrefabTreeNode.FilterParentFlags.ParentUsed)
				{
					if (!isGhostedBy)
					{
						return false;
					}
					else
					{
						_parent = (uint)PrefabTreeNode.FilterParentFlags.ChildrenAllowed;
					}
				}
				//root node
				else if (_parent == (uint)PrefabTreeNode.FilterParentFlags.RootOnly)
				{
					//keep match but do not allow child nodes
					if (!isGhostedBy)
					{
						return false;
					}
				}
				//some child we want to ignore
				else
				{
					return false;
				}
			}

			if (m_sortFilter.RecentPrefabs && !PrefabLibraryModule.IsItemRecentlyUsed(_node))
			{
				return false;
			}

			// The search is a case-insensitive substring match on the display name.
			if (!string.IsNullOrEmpty(m_sortFilter.SearchTerm) && !_node.DisplayName.Contains(m_sortFilter.SearchTerm, StringComparison.OrdinalIgnoreCase))
			{
				return false;	
			}

			// A node needs at least one tag in TagList; a node without an asset fails.
			if (m_sortFilter.TagList.Any())
			{
				var bValid = false;
				
				if (_node.Asset != null)
				{
					foreach (var tag in _node.Asset.tags)
					{
						if (m_sortFilter.TagList.Contains(tag))
						{
							bValid = true;
							break;
						}
					}
				}
				
				if (!bValid)
				{
					return false;
				}
			}

			if (m_sortFilter.Types.Any() && !m_sortFilter.Types.Contains(_node.ResourceTypeName))
			{
				return false;
			}

			if (m_sortFilter.Authors.Any())
			{
				// A node with no asset gives a null author, which matches only if null is in the
				// list. The parent-flag handling below follows the same pattern as the collection
				// test.
				var bIsListed = m_sortFilter.Authors.Contains(_node.Asset?.project.mPrefabMetadata.Author);
				
				if (_parent == (uint)PrefabTreeNode.FilterParentFlags.ParentUsed)
				{
					if (!bIsListed)
					{
						return false;
					}
					else
					{
						_parent = (uint)PrefabTreeNode.FilterParentFlags.ChildrenAllowed;
					}
				}
				else if (_parent == (uint)PrefabTreeNode.FilterParentFlags.RootOnly)
				{
					if (!bIsListed)
					{
						return false;
					}
				}
				else
				{
					return false;
				}
			}
			
			
			return true;
		}
		
		/// <summary>
		/// Flattens matches from the given nodes and all their descendants into one list in
		/// depth-first pre-order, reusing one filter state for the whole pass.
		/// </summary>
		public ImmutableArray<PrefabTreeNode> BuildFilterNodeList(ImmutableArray<PrefabTreeNode> _amalgamList)
		{
			var filterState = StartFilterTreeFunc();

			void buildFilterList(IList<PrefabTreeNode> rootList, List<PrefabTreeNode> accumulator, uint _parentFlag)
			{
                foreach (var node in rootList)
                {
                	// Each node gets its own copy of the flag, so a change made for one node
                	// reaches only its own subtree and not its siblings.
                	var newParentFlag = _parentFlag;
                    if (FilterFunc(filterState, node, ref newParentFlag))
                    {
                        accumulator.Add(node);
                    }
                    if (node.Children != null)
                    {
	                    buildFilterList(node.Children, accumulator, newParentFlag);
                    }
                }
			}
			
			// The filters that use the parent-chain rules start from ParentUsed, and all others
			// start from RootOnly.
			uint parentFlags = (m_sortFilter.Authors.Any() || (m_sortFilter.UsedPrefabCollections && !m_sortFilter.UsedPrefabsOnly) || m_sortFilter.GhostCustomisedPrefabs)
				? (uint)PrefabTreeNode.FilterParentFlags.ParentUsed 
				: (uint)PrefabTreeNode.FilterParentFlags.RootOnly;
			
			var filterList = new List<PrefabTreeNode>();
			//need to make sure we expose all parent nodes of a used/favourited node
			foreach (var node in _amalgamList)
			{
				// If the node or any ancestor is favourited, the walk starts from ChildrenAllowed
				// instead.
				var nodeFlags = parentFlags;
				var checkNode = node;
				while (checkNode != null)
				{
					if (PrefabLibraryModule.IsItemFavourited(checkNode))
					{
						nodeFlags = (uint)PrefabTreeNode.FilterParentFlags.ChildrenAllowed;
					}
					checkNode = checkNode.ParentNode;
				}
				buildFilterList(new[] { node }, filterList, nodeFlags);
			}
			
			return filterList.ToImmutableArray();
		}

		/// <summary>
		/// The row gadget for one tree entry, rebound through Update whenever the tree reuses it.
		/// </summary>
		private class NodeGadget : ScrollPanel, IImageLoadCompletionListener
		{
			public Label mLabel;
			public Image mIcon;
			public string ImagePath;
			public global::Graphics.IconTTF mIconTTF;
			private PrefabTree mOwner;
			private PrefabTreeNode mItem;

			private bool IsFavourite()
			{
				return PrefabLibraryModule.IsItemFavourited(mItem);
			}

			public NodeGadget(PrefabTree _owner)
			{
				mOwner = _owner;
				HandleMouseEvents = false;

				mLabel = new Label();
				// The 24 DPI-pixel inset leaves room for the thumbnail or icon that NodeRender
				// draws at the row's left edge.
				mLabel.Left = 24f.DpiPixels();
				AddChildGadget(mLabel);
				OnRender.DoEveryTime(NodeRender);
			}

			public void Update(PrefabTreeNode _node)
			{
				mItem = _node;

				mLabel.Caption = _node.DisplayName;
				ImagePath = _node.ThumbnailImage;

				// Root folders get the search icon when they are the all-results node and a
				// separate icon otherwise. Nested folders get the folder icon, and assets get
				// their type's font icon, or none if their type has no data.
				if (_node.IsFolder)
				{
					if (_node.ParentNode == null)
					{
						if (_node == mOwner.AllSearchResultsNode)
						{
							mIconTTF = new global::Graphics.IconTTF("asset_browser_icon_font", "AB_icon_search");
						}
						else
						{
							mIconTTF = new global::Graphics.IconTTF("start_screen_icon_font", "icon_G");
						}
					}
					else
					{
						mIconTTF = new global::Graphics.IconTTF("asset_type_icon_font", "AT_icon_default_folder");
					}
				}
				else
				{
					IDEAssetData data = _node.ResourceTypeName != null ? IDEAssetData.GetData(_node.ResourceTypeName) : null;
					mIconTTF = data?.fontIcon != null ? new global::Graphics.IconTTF(data.fontIcon) : null;
				}
				
				// Only assets can be dragged, and the asset travels in Tag.
				AllowDrag = !_node.IsFolder;

				Tag = _node.Asset;
			}

			void NodeRender(TimeSpan _deltatime, rect _contentArea)
			{
				bool bDrawn = false;
				
				if (!string.IsNullOrEmpty(ImagePath))
				{
					var topOffset = 1.0f;
					var lessWidth = 2.0f;
					
					// The thumbnail is a square sized from the row height. For example, a 24-pixel
					// row gives a 22×22 square placed 1 pixel below the top.
					var contentRect = new rect(_contentArea.left, _contentArea.top + topOffset, _contentArea.h - lessWidth, _contentArea.h - lessWidth);
					if (Scene.DrawImageFromFile(ImagePath,
						    contentRect,
						    Scene.eImageStretchAndAlignment.ABS_MIN,
						    RendererTextureFlags.Clamp | RendererTextureFlags.Linear,
						    RendererTextureMode.Minification | RendererTextureMode.Magnification) != CachedTextureManager.DrawImageFromFileResult.Failed)
					{
						bDrawn = true;
					}
				}

				// With no thumbnail path, or when its load failed, the font icon is drawn instead.
				if (!bDrawn && mIconTTF != null)
				{
					float contentWidth = _contentArea.h;

					// The icon is sized to the row height minus 4, converted to DPI pixels, and
					// centred in the left square.
					mIconTTF.VectorIconSizeDPI = (int)((contentWidth - 4) * ScreenToDPIPixelConversion);
					mIconTTF.Draw(_contentArea.x + (contentWidth * 0.5f), _contentArea.y + (contentWidth * 0.5f), true, StyleManager.DefaultFontIconColour, 1.0f);
				}

				if (IsFavourite())
				{
					// The star is inset from the right by three quarters of its DPI size, for
					// example 14 × 0.75 = 10.5 DPI pixels, and centred vertically.
					var favIconXPos = _contentArea.right - (kFavouriteIconSizeDPI * 0.75f * DPIPixelToScreenConversion);
					var favIconYPos = _contentArea.top + (_contentArea.h * 0.5f);
					mOwner.FavouriteIcon.Draw(favIconXPos, favIconYPos, true, mOwner.FavIconColour, 1.0f);
				}
			}

			/// <summary>
			/// Asks for a redraw once this row's thumbnail file has finished loading, so the
			/// thumbnail replaces the fallback icon.
			/// </summary>
			public void ImageLoadCompletionHandler(AsyncImageLoadCompletions recentCompletions)
			{
				if (recentCompletions.ContainsFileCompletion(ImagePath))
				{
					RequireRender = true;
				}
			}
		}

		/// <summary>
		/// Used both for the star's size and for its right inset, so changing it moves and resizes
		/// the star together.
		/// </summary>
		private static int kFavouriteIconSizeDPI = 14;
	}
}
