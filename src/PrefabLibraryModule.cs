using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Xml;
using CorePlugins.Attributes;
using Core.CoreOS.FileAPI;
using Core.TextData.TextSerialiser;
using Graphics;
using Newtonsoft.Json;
using SolbeTec.Core.CoreOS.IDEInterface;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Dlg;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Gadgets.Prefabs;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Plugins.PackageManager;
using SolbeTec.Resources;
using YYPSerialiser = SolbeTec.Resources.YYPSerialiser;
using SolbeTec.Resources.Prefabs;
using SolbeTec.User;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.PrefabPlugin;

using Window = GUI.Gadgets.Window;


[Module("Prefab Library", "Prefab Library")]
public class PrefabLibraryModule : IProvideIDE, IDisposable, IShortcutContext
{
	private ModulePackage m_ide;
	private bool m_refreshingData;      // while refreshing prefab data, further requests are queued
	private bool m_queueRefresh;
	private static PrefabLibraryModule ms_instance;
	private Window m_window;
	private IWindowInterface m_windowMan;
	private PrefabTree mPrefabTree;
	private PrefabItemList mPrefabList;
	private PrefabItemGrid mPrefabGrid;
	private DataListBox<PrefabTreeNode> mPrefabListView;
	private Grid mContentGrid;
	private Label mAssetCountLabel;
	private Label mSelectedCountLabel;
	private ZoomSlider mZoomSlider;
	private Button mOpenPackageManager;
	private GUIBase mTreePanel;
	private GUIBase mTreeCell;
	private GUIBase mTreeCombo;
	private Label mTreeComboLabel;
	private PopupWindow mTreePopup;
	private SearchBar mSearchBar;
	private Button mSortButton;
	private Button mMenuButton;
	private ContextMenu mContextMenu;
	private GUIBase mGridPanel;
	private Button mGridViewButton;
	private GUIBase mGridContentCell;
	private GUIBase mEmptyLibraryGadget;
	private Label mEmptyLibraryDescription;
	private GUIBase mBreadcrumbCell;
	private BreadcrumbStack mBreadcrumbStack;
	private bool mbGridView;
	private eLayoutType mLayoutType;
	private static Window mDialog;
	private bool m_disposed;
    public ModulePackage Package => m_ide;
    
    
	private ImmutableArray<PrefabTreeNode> mListViewRoots = ImmutableArray<PrefabTreeNode>.Empty;
    private ImmutableArray<PrefabTreeNode> m_rootNodes = ImmutableArray<PrefabTreeNode>.Empty;
	private SortFilterParams mSortFilter = new();
	private static ImmutableArray<ResourceBase> AllPrefabs = ImmutableArray<ResourceBase>.Empty;
	private static List<ResourceBase> RecentPrefabs = [];
	private Colour SortFilterIconColour = new(0xff81de04);
	private int m_selectedCount = -1, m_itemCount = -1;
	/// <summary>
	/// Indexed by eLayoutType and filled by CreateMenu; SetLayoutType reads every slot.
	/// </summary>
	private MenuEntry[] mViewTypeMenuEntries = new MenuEntry[(int)eLayoutType._count];
	private WeakEventStruct<Action> OnDataRefreshed = new ();
	
	private static List<GMProject> AllCollections = [];
	public static List<string> AllAuthors { get; private set; } = [];
	public static readonly string GAMEMAKER_AUTHOR = "GameMaker";

	/// <summary>
	/// Set when a rebuild was skipped because the window's tab was inactive.
	/// </summary>
	public static bool DeferUpdateLinkedPrefabData = false;
	public static bool LinkedPrefabDataDirty = false;
	
	private static bool ms_bShowLeafNodes = false;

	public enum eLayoutType
	{
		Horizontal,
		Vertical,
		Simple,
		Tree,
		/// <summary>
		/// Sentinel sizing the menu arrays; new layouts go before it, with a matching entry in
		/// CreateMenu's id list.
		/// </summary>
		_count
	}

	public enum eListViewType
	{
		Grid,
		List
	}
	
    /*********************/
    
    public static void PluginInitialised()
	{
		// register PrefabPluginSettings type so DebugOptions get auto-generated
		PreferencesManager.Register(typeof(PrefabPluginSettings));

		IconTTF.Indirection.Add("icon_override-arrow", 0xe900);
		IconTTF.Indirection.Add("icon_prefabs_icon", 0xe901);
	}
	
	/// <summary>
	/// Removes exactly the registrations made in PluginInitialised.
	/// </summary>
	public static void Unload()
	{
		PreferencesManager.Unregister(typeof(PrefabPluginSettings));

        IconTTF.Indirection.Remove("icon_override-arrow"); 
		IconTTF.Indirection.Remove("icon_prefabs_icon");
	}

	/// <summary>
	/// Closes itself when there are no parameters or the feature is off. If a window already
	/// exists, it focuses that one, passes the selection on, and closes itself.
	/// </summary>
	public void Initialise(ModulePackage _ide)
	{
		m_ide = _ide;
		m_windowMan = _ide.WindowManager;
		
		object[] ctorParameters = _ide.Params;

		// trying to initialise something that doesn't exist? in this case we don't want to keep it around at all and the module should shut down
		if (ctorParameters == null)
		{
			PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
			return;
		}
		
		IDockContainer mainDock = Package.WindowManager.GetDock(eDockContainerType.Mdi, -1);
		
		// maybe this feature should be disabled and so we don't want to display on start
		if (!IDE.IsFeatureEnabled("prefab-library"))
		{
			int tabIdx = mainDock.FindDockTab("Prefabs");
			if(tabIdx != -1)
			{
				mainDock.CloseTab(tabIdx);
			}
			PluginManager.ResourceEditorManager.DeactivateModule( GetType(), this );
			return;
		}

		// get parameters provided by the command that spawned this module instance (if this was spawned from the toolbar then none will be provided)
		// projectIdx:float - used when opening a specific project window index
		// window_data:XML - used when opening this window as part of the IDE loading
		string prefabCollectionId = ctorParameters.FirstOrDefault() as string;
		ResourceBase assetToSelect = ctorParameters.Length > 1 ? ctorParameters[1] as ResourceBase : null;

		// there is already an instance of this module open
		if (ms_instance != null)
		{
			_ide.WindowManager.SetFocus(ms_instance.m_window, true);
			ms_instance.SelectCollection(prefabCollectionId, assetToSelect);
			// we should shut down this module because we don't want multiple instances of the same module open at once
			PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
			return;
		}

		
		// static variable that allows the plugins functions to access the current instance
		ms_instance = this;

		// Settings are static, so they are read once and shared by later windows.
		if (mUserSettings == null)
		{
			LoadUserSettings();
		}

		CreateWindow();

		SelectCollection(prefabCollectionId, assetToSelect);

		// see if any layout info was provided
		// this will be the layout that should be loaded for this window instance (used by IDE upon reload)
		XmlNode windowLayoutNode = ctorParameters.FirstOrDefault() as XmlNode;	
		if( windowLayoutNode != null )
		{
			// restore the window positioning as it was before
			LoadProjectLayout(windowLayoutNode);
		}
		else
		{
			// this is a new window instance, we need to find the most suitable dock to display in
			
			int existingTab = mainDock.FindDockTab("Prefabs");
			// Reuses an existing "Prefabs" tab so reopening does not add a second one.
			if (existingTab == -1)
			{
				existingTab = mainDock.CreateTab(m_window.LocaliseTitle, "Prefabs");
			}
			mainDock.DockGadget(m_window, existingTab, true);
		}
		
		WindowManager.OnEndDrag.DoEveryTime(OnEndDrag);
	}

	/// <summary>
	/// Accepted drops only. Selected grid and list items whose asset was among the dragged tags are
	/// counted as added and recorded as recent.
	/// </summary>
	private void OnEndDrag(List<GUIBase> _list, bool _accepted)
	{
		if (_accepted)
		{
			// Get all dragged resources.
			var resources = _list.Select(item=>item.Tag as ResourceBase);
			var draggedItems = new List<PrefabTreeNode>();
			if (mPrefabGrid != null) draggedItems.AddRange(mPrefabGrid.SelectedItems.Where(_item => resources.Contains(_item.Asset)));
			if (mPrefabList != null) draggedItems.AddRange(mPrefabList.SelectedItems.Where(_item => resources.Contains(_item.Asset)));
			
			foreach (PrefabTreeNode draggedItem in draggedItems)
			{
				if (draggedItem.Asset == null) continue;
				var metadata = new List<string>
				{
					"Prefab", draggedItem.DisplayName,
					"Prefab Asset Type", draggedItem.Asset.resourceType,
					"Prefab Collection", draggedItem.Asset.project.mPrefabMetadata.PackageIdAndVersion
				};
				IDE.Analytics_Send("prefab_added", metadata.ToArray());
			}

			if (draggedItems.Any())
			{
				// track the dragged prefabs as recently used
				RecentPrefabs.AddRange(resources.Where(t => t != null));
				// Distinct keeps the first occurrence of each resource.
				RecentPrefabs = RecentPrefabs.Distinct().ToList();
				
				// rebuild state to track usage of recently added prefabs
				UpdateLinkedPrefabData();
			}
		}
	}

	/// <summary>
	/// An empty id does nothing. Otherwise the filter is reset so the target can be visible, and
	/// the folder of assetToSelect (or the collection node) is shown.
	/// </summary>
	private void SelectCollection(string collectionId, ResourceBase assetToSelect)
	{
		if (!string.IsNullOrEmpty(collectionId))
		{
			mSortFilter.ResetFilter();
			
			// node tree hasn't loaded yet, wait until it's done and try again
			if (mPrefabTree.SourceList == null)
			{
				// If the tree is not built yet, this retries once after the next data refresh.
				OnDataRefreshed.DoOnce(() => SelectCollection(collectionId, assetToSelect));
			}
			else
			{
				// Run on the next pre-process, after NavigateToFolder has replaced the list's
				// source. It checks that the list still exists.
				void SpecificSelect(TimeSpan _dt)
				{
					if (mPrefabListView != null && !mPrefabListView.Destroyed)
					{
						var found = mPrefabListView?.SourceList.FirstOrDefault(_node => _node?.Asset == assetToSelect);
						if (found != null)
						{
							mPrefabListView.ClearSelection();
							mPrefabListView.SelectItem(found);
						}
					}
				}

				PrefabTreeNode node = null;
				if (assetToSelect != null)
				{
					node = mPrefabTree.FindNode(_node => _node.Asset == assetToSelect)?.ParentNode;
				}
				
				if (node == null)
				{
					node = mPrefabTree.FindNode(_node => _node.PackageId == collectionId);
				}

				if (node != null)
				{
				    NavigateToFolder(node);
					if (assetToSelect != null)
					{
						WindowManager.OnPreProcess.DoOnce(SpecificSelect);
					}
				}
			}
		}
	}

	public static void UpdateLinkedPrefabData(bool _force = false)
	{
		// When docked behind another tab, the rebuild is skipped and only flagged, unless _force
		// is set. Here the containing group index is compared with the dock's active tab.
		if (ms_instance is { m_window.Docked: true } && !_force)
		{
			var dock = ms_instance.m_ide.WindowManager.FindContainingDock(ms_instance.m_window, out int groupIndex, out int tabIndex, out int insertBeforeIndex);
			if (groupIndex != dock.GetActiveTab())
			{
				DeferUpdateLinkedPrefabData = true;
				return;
			}
		}
		
		AllPrefabs = global::SolbeTec.Resources.RemoteResourceTracker.GetRemoteResources(ms_instance);
		AllCollections = new List<GMProject>();
		// clean up recent objects from when things were deleted
		var cleanRecents = new List<ResourceBase>();
		foreach (var prefab in AllPrefabs)
		{
			if (AllCollections?.Contains(prefab.project) == false)
			{
				AllCollections.Add(prefab.project);
			}
			
			// Recents are matched by name only. Every current prefab whose name matches a recent
			// entry is kept as the current instance, and names that no longer exist are dropped.
			if (RecentPrefabs.Where(x => x != null).Any(x => x.name == prefab.name))
			{
				cleanRecents.Add(prefab);
			}
		}

		// Replacing the list means recents hold only resource objects from this rebuild.
		RecentPrefabs = cleanRecents;
			
		// done with this manual rebuild - can start letting invalidation happen again
		DeferUpdateLinkedPrefabData = false;
	}

	private eLayoutType LayoutType
	{
		get { return mLayoutType; }
		set { SetLayoutType(value); }
	}
	
	/// <summary>
	/// Coalesces bursts of remote-resource changes into one rebuild after the next layout. The
	/// static dirty flag stops a second callback from being queued.
	/// </summary>
	private void InvalidateLinkedPrefabData()
	{
		// avoid spamming these and run once everything has been completed as much as possible in terms of remote res-res tracking
		if (!LinkedPrefabDataDirty)
		{
			LinkedPrefabDataDirty = true;
			WindowManager.OnPostLayout.DoOnce(() =>
			{
				// Cleared before the rebuild, so a change raised during it queues a fresh
				// callback, and before the closed-window guard, so a later window can queue one.
				LinkedPrefabDataDirty = false;

				// guard against the window being closed in between the trigger and the execution of this on-post-layout
				if (mContentGrid.Destroyed) return;
				
				UpdateLinkedPrefabData();
				// A (false, false) throw takes the forced branch in OnSortFilterChanged, so the
				// list is rebuilt with the new used state.
				mSortFilter?.OnSortFilterChanged.Throw(false, false);
			});
		}
	}

	private void OnRemoteResourcesChanged() => InvalidateLinkedPrefabData();
	
	/********************/
	
	void CreateWindow()
	{
		// load main window layout xml
		var gadgets = m_ide.WindowManager.CreateLayout("PrefabLibWindow2");
		m_window = gadgets[0] as Window;	// root layout object = window gadget
		
        m_ide.WindowManager.SetOwner(m_window);
		
        m_ide.WindowManager.AddWindow(m_window, false, false);
		m_ide.WindowManager.SetFocus(m_window, true);
        RemoteResourceTracker.RegisterCallback(OnRemoteResourcesChanged);
		m_window.OnDestroyed.DoEveryTime(OnWindowDestroyed);
		

		// find core gadgets in main window hierarchy
		mContentGrid = m_window.FindGadget<Grid>("content_grid");
		mAssetCountLabel = m_window.FindGadget<Label>("asset_count_label");
		mSelectedCountLabel = m_window.FindGadget<Label>("select_count_label");
		
		mZoomSlider = m_window.FindGadget<ZoomSlider>("zoom_slider");
		mZoomSlider.RequestDisabled = true;
		
		mZoomSlider.OnZoomFactorChange.DoEveryTime((int _zoomFactor) =>
		{
		});

		// load tree panel layout xml, add it to main content grid (as a panel)
		gadgets = m_ide.WindowManager.CreateLayout("PrefabLib_TreePanel");
		GUIBase treeRootPanel = (GUIBase)gadgets[0];
		mTreePanel = treeRootPanel;
		
		mSearchBar = treeRootPanel.FindGadget<SearchBar>("search_bar");
		mSortButton = treeRootPanel.FindGadget<Button>("button_sort");
		mMenuButton = treeRootPanel.FindGadget<Button>("button_menu");
		mTreeCell = treeRootPanel.FindGadget("tree_cell");
		mTreeCombo = treeRootPanel.FindGadget("tree_combo");
		mTreeComboLabel = treeRootPanel.FindGadget<Label>("tree_combo_label");

		// Built before SetLayoutType runs, because that fills the check state of these menu
		// entries.
		mContextMenu = CreateMenu();

		mMenuButton.OnMouseDown.DoEveryTime((_mx, _my, _buttons) =>
		{
			mContextMenu.ActivateMenuAtMousePos(m_window);
		});

		// load grid panel layout xml, add it to main content grid (as a panel)
		var gridRoot = m_ide.WindowManager.CreateLayout("PrefabLib_GridPanel");
		mGridPanel = (GUIBase) gridRoot[0];

		mBreadcrumbCell = mGridPanel.FindGadget("breadcrumb_cell");
		mBreadcrumbStack = new BreadcrumbStack(mBreadcrumbCell);
		mBreadcrumbStack.OnButtonClick.DoEveryTime(_node =>
		{
			NavigateToFolder(_node, true);
		});

		mGridViewButton = mGridPanel.FindGadget<Button>("view_button");
		mGridContentCell = mGridPanel.FindGadget("content_cell");


		mGridViewButton.OnButtonClick.DoEveryTime(() => SetGridView(!mbGridView));

		// create prefab tree (filter tree that shows nested prefab metadata 
		mPrefabTree = new PrefabTree(mSortFilter);
		mTreeCell.AddChildGadget(mPrefabTree);
		
		// DestroyOnClose is false because the same popup, holding the tree, is reopened on each
		// combo click.
		mTreePopup = new PopupWindow()
		{
			ClampToView = false,
			DestroyOnClose = false,
			CloseOnFocusLost = true,
			DisableCloseAnimation = true,
			StyleName = "ab_popup_frame",
			
			Clip =
			[
				GUIMeasurement.DpiPixels(2),
				GUIMeasurement.DpiPixels(2),
				GUIMeasurement.DpiPixels(2),
				GUIMeasurement.DpiPixels(7)
			]
		};
		
		mTreeCombo.OnMouseDown.DoEveryTime((_mx, _my, _buttons) => ShowTreePopupWindow());

		mSearchBar.OnSearchTextUpdated.DoEveryTime(_searchText =>
		{
			mSortFilter.SearchTerm = _searchText;
		});

		mSortButton.OnButtonStateChange.DoEveryTime(_down =>
		{
			Console.WriteLine("down:{0}", _down);
			if (_down)
			{
				point menuAnchor = new point(mSortButton.parent.AbsoluteContentRect.right, mSortButton.AbsoluteContentRect.bottom + 2);
				var filterMenu = FilterMenu.ShowMenu(mSortFilter, m_ide.WindowManager, menuAnchor);
				// The sort button is a toggle; it is released when the filter menu closes.
				filterMenu.OnDestroyed.DoEveryTime(_g => { mSortButton.Pressed  = false; });
			}
		});

		void OpenPackageManagerAtPrefabs()
		{
			Command.execute("open_package_manager", "Prefabs");
		}

		
		mSortFilter.OnSortFilterChanged.DoEveryTime(OnSortFilterChanged);
		
		mEmptyLibraryGadget = mTreePanel.FindGadget<StackPanel>("prefab_library_empty");
		mEmptyLibraryDescription = mEmptyLibraryGadget.FindGadget<Label>("prefab_library_empty_description");

		// information about this window, lets restore some settings from a previous session
		mLayoutType = PreferencesManager.Get<eLayoutType>(PrefabPluginSettings.LayoutTypePref);
		mbGridView = PreferencesManager.Get<eListViewType>(PrefabPluginSettings.ListViewTypePref) == eListViewType.Grid;
		
		SetLayoutType(mLayoutType);
		SetGridView(mbGridView);
		
		RefreshData();

		// Let the "Open Package Manager" button open the package manager with the prefab tab selected
		mOpenPackageManager = m_window.FindGadget<Button>("open_package_manager");
		mOpenPackageManager.OnButtonClick.DoEveryTime(OpenPackageManagerAtPrefabs);
			
		// handlers for various gadget callbacks
		mPrefabTree.OnSelectionChanged.DoEveryTime(TreeSelectionChange);
		mPrefabTree.NodeMouseDownHandling = DataTree.eNodeMouseDownHandling.LetDragSelect;
		mPrefabTree.OnNodeMouseDown.DoEveryTime(TreeItemMouseDown);
		mPrefabTree.GetContextMenu = GetItemContextMenu;
		mPrefabTree.OnRender.DoEveryTime((_deltatime, _contentArea) => UpdateAssetCountLabels());

		UserPrefs.ProjectLayout.RegisterForSave(m_window, this, SaveProjectLayout, "open_prefab_library");
		
		PackageMan.OnUninstallPackage.DoEveryTime(OnUninstallPackage);

		// Each render of the content grid reports interest to the remote resource tracker.
		mContentGrid.OnRender.DoEveryTime((_, _) => RemoteResourceTracker.NotifyInterest());
	}

	private void UpdateAssetCountLabels()
	{
		int itemCount, selectedCount;
		if (mLayoutType == eLayoutType.Tree)
		{
			itemCount = mPrefabTree.ItemCount;
			selectedCount = mPrefabTree.SelectedItems.Count;
		}
		else
		{
			itemCount = mPrefabListView.ItemCount;
			selectedCount = mPrefabListView.SelectedItems.Count;
		}
					
		// Runs on every render; labels are rewritten only when a count changes. Both counts start
		// at -1, so the first call always writes them.
		if (m_itemCount != itemCount || m_selectedCount != selectedCount)
		{
			m_itemCount = itemCount;
			m_selectedCount = selectedCount;
					
			// The singular text is used only for exactly one item; zero uses the plural.
			string itemCountLabelId = (itemCount == 1) ? "AssetBrowser_ItemCountSingle" : "AssetBrowser_ItemCountPlural";
			mAssetCountLabel.LocalisationCaption = itemCountLabelId;
			mAssetCountLabel.LocalisationArguments = new [] { itemCount.ToString() };
					
			if (selectedCount > 0)
			{
				mSelectedCountLabel.RequestDisabled = false;
				mSelectedCountLabel.LocalisationArguments = new [] { selectedCount.ToString() };
			}
			else
			{
				mSelectedCountLabel.RequestDisabled = true;
			}
		}
	}

	void OnSortFilterChanged(bool _sortChanged, bool _filterChanged)
	{
		mSortButton.IconColour = mSortFilter.IsFiltered ? SortFilterIconColour : StyleManager.DefaultFontIconColour;

		// With this set, a throw with neither flag acts as a forced refresh. A sort-only change
		// skips the rebuild.
		const bool ALWAYS_FORCE_CHANGE = true;
		if (_filterChanged || (!_sortChanged && !_filterChanged && ALWAYS_FORCE_CHANGE))
		{
			// Reached only when the filter changed too, because a sort-only change skips this
			// block.
			if (_sortChanged && string.IsNullOrEmpty(mSortFilter.SearchTerm))
			{
				// reset displayed search results on sort term change
				NavigateToFolder(mPrefabTree.AllSearchResultsNode);
			}
			
			// update tree's filter state to match SortFilterParams
			bool wasInFilterMode = mPrefabTree.IsFiltered;
			mPrefabTree.UpdateFilter(mSortFilter.IsFiltered);
			
			if (mSortFilter.IsFiltered)
			{
				// if we're entering search results mode, navigate to the search results folder
				if (!wasInFilterMode || IsAllSearchResultsNode(mListViewRoots))
				{
					
					// if we have no custom folder collection, or we're already in the search results node, navigate to the all search results node
					NavigateToFolder(mPrefabTree.AllSearchResultsNode);
				}
				else if (_sortChanged | _filterChanged)
				{	// ensure results update if the query track changed whilst we're already in search mode
					// when search terms change, we must rebuild the listview source list
					if (!IsAllSearchResultsNode(mListViewRoots) &&
					    !mListViewRoots.Any(x => mPrefabTree.IsItemInViewList(x)))
					{
						NavigateToFolder(mPrefabTree.AllSearchResultsNode);
					}
					else
					{
						// we are already displaying search results, but the search terms changed - rebuild the source list to display new results
						SetListViewRoots(mListViewRoots);
					} 
				}
			}
			else
			{
				// select any associated tree item again to refresh all its children
				if (mPrefabTree.SelectedNode != null)
				{
					// Reselecting the tree node makes it re-show its children without the filter.
					mPrefabTree.SelectNode(mPrefabTree.SelectedNode);
				}
				
				// if we just exited filter mode, expand and select all of the current folder path
				if (wasInFilterMode && !mSortFilter.IsFiltered)
				{
					// navigate to the current folder path and update the list view source
					SetListViewRoots(m_rootNodes);
				}
				else
				{
					SetListViewRoots(mListViewRoots);
				}
				
				
			}
		}
	}

	private ContextMenu mItemContextMenu;
	private ContextMenu GetItemContextMenu(List<PrefabTreeNode> items)
	{
		// The menu reflects the first item, but the favourite and other actions apply to the whole
		// selection. No menu is shown for an empty selection or the search results node.
		var item = items?.FirstOrDefault();
		// Can't do anything to the search results node.
		if (item == null || item == mPrefabTree.AllSearchResultsNode) return null;
		
		// Only one item menu exists at a time; the previous one is destroyed first.
		mItemContextMenu?.Destroy();
		mItemContextMenu = new ContextMenu();

		// Toggling sets every selected item to the opposite of the first item's state.
		var isFavourite = IsItemFavourited(item);
		mItemContextMenu.AddLocalisedEntry(
		    isFavourite ? "GMLVisualToolbox_Menu_RemoveFav" : "GMLVisualToolbox_Menu_Favorite",
		    () => AddOrRemoveFavourite(items, isFavourite)
		);

		// Use the first connected prefab resource.
		if (item.IsFolder && item.Asset != null)
		{
			// A collection counts as used when it is force-referenced or when the project's
			// content already links to it. The remove label shows for either case.
			var referenced = ProjectInfo.Current.ForcedPrefabProjectReferences.FirstOrDefault(x => (x as GMProject)?.PackageIdAndVersion.Serialisation == item.PackageMeta.PackageIdAndVersion);
			var linked = AllCollections.Where(x => x.PackageIdAndVersion.Serialisation == item.PackageMeta.PackageIdAndVersion).FirstOrDefault();
			var used = referenced ?? linked;
			MenuEntry toggleReference = null;
			toggleReference = mItemContextMenu.AddLocalisedEntry(
			    used != null ? "PrefabLibrary_RemoveLibraryReference" : "PrefabLibrary_AddLibraryReference",
			    () => AddOrRemoveLibraryReference(item, toggleReference, referenced, linked, used)
			);
			
			mItemContextMenu.AddLocalisedEntry("PrefabLib_ReinstallPrefab", () => ReinstallPrefab(item));

			if (IsPrefabCollectionUpgradeable(item.Asset, out string targetPackageId))
			{
				mItemContextMenu.AddLocalisedEntry("PrefabLib_UpgradePrefabCollection", () => UpgradePrefabCollection(targetPackageId));
			}

			var uninstallCollectionMenuEntry = mItemContextMenu.AddLocalisedEntry("PrefabLib_UninstallPrefab", () => UninstallPrefab(item));
				
			// Disable uninstall for the open project.
			foreach (var prefab in ExtensionsForGMProject.PrefabsTransitivelyNeeded(ProjectInfo.Current))
			{
				if (string.Compare(prefab.pathToYYP, item.PackageMeta.PathToYYP, StringComparison.InvariantCultureIgnoreCase) == 0)
				{
					uninstallCollectionMenuEntry.Deactivated = true;
					break;
				}
			}
		}
			
		if (!item.IsFolder && item.Asset != null)
		{
			// Exact type match, so types derived from GMExtension do not get this entry.
			if (item.Asset.GetType() == typeof(GMExtension))
			{
				var used = ProjectInfo.Current.ForcedPrefabProjectReferences.FirstOrDefault(x => x.name == item.Asset.name && x.path == item.Asset.path);
				mItemContextMenu.AddLocalisedEntry(
				    used != null ? "PrefabLibrary_RemoveResourceReference" : "PrefabLibrary_AddResourceReference",
				    () => AddOrRemoveResourceReference(item, used)
				);
			}		
		}
		
		var customisableItems = GetSelectionClosure("Prefabs", items, GMProject.ResourceIsSuitableForCustomisation);
		if (customisableItems.Any())
		{
			mItemContextMenu.AddLocalisedEntry("PrefabLibrary_GhostCustomiseItems", () => {
				Command.execute("ghost_customise_prefab_resources", customisableItems, ProjectInfo.Current);
			});
		}
		
		var duplicateableItems = GetSelectionClosure(null, items, GMProject.ResourceIsSuitableForDuplication);
		if (duplicateableItems.Any())
		{
			mItemContextMenu.AddLocalisedEntry("PrefabLibrary_DuplicateIntoProject", () => {
				Command.execute("duplicate_prefab_resources", duplicateableItems, m_windowMan);
			});
		}

		mItemContextMenu.AddSeparator();
		mItemContextMenu.AddLocalisedEntry("PrefabLib_ChangePrefabCollectionVersions", () => ChangePrefabCollectionVersions());

		if (!item.IsFolder)
		{
			mItemContextMenu.AddSeparator();
			mItemContextMenu.AddLocalisedEntry("TextDocumentTab_CMenu_ShowInInspector", () => InspectorManager.OpenInspector(item.Asset));
			mItemContextMenu.AddLocalisedEntry(ProjectInfo.Current.IsPrefabProject() ? "PrefabMetadataEditor_SetPrefabInformation" :"PrefabMetadataEditor_GetPrefabInformation", () => ShowPrefabInfoEditor(item));
				
			// IDE-1932 Opening events and definitions in Code Editor 2
			if (IDE.IsCodeEditor2Enabled)
			{
				var resource = item.Asset;
				if (resource is GMObject obj)
				{
					var previewObject = mItemContextMenu.AddLocalisedEntry("Inspector_PreviewCode", () => {
						var evt = obj.eventList?.FirstOrDefault();
						if (evt != null)
						{
							var result = new SolbeTec.Utils.SearchReplace.Result {subresource = evt};
							Command.execute("open_object_editor", new List<GMObject> {obj}, result);
						}
					});
					// Disabled when the object has no events, because the preview opens on the
					// first one.
					previewObject.Active = obj.eventList.Any();
				}
				else
				{
					if (resource is GMNotes note)
					{
						mItemContextMenu.AddLocalisedEntry("Button_Preview", () => Command.execute("open_note_editor", new List<GMNotes> {note}));
					}
					else
					{
						if (resource is GMShader shader)
						{
							mItemContextMenu.AddLocalisedEntry("Button_Preview", () => Command.execute("open_shader_editor", new List<GMShader> {shader}));
						}
						else
						{
							if (resource is GMScript script)
							{
								mItemContextMenu.AddLocalisedEntry("Button_Preview", () => Command.execute("open_script_editor", new List<GMScript> {script}));
							}
						}
					}
				}
			}
		}
		mItemContextMenu.AddLocalisedEntry("PrefabLib_ShowInPackageManager", () => ShowInPackageManager(item));

		if (item.PathToYYP != null && IDE.IsFeatureEnabled("prefab-builder"))
		{
			mItemContextMenu.AddSeparator();
			mItemContextMenu.AddLocalisedEntry("PrefabLib_EditCollection", () => EditPrefabCollection(item));
			mItemContextMenu.AddLocalisedEntry("IDEMenu_Help_OpenInExplorer", () => FileAPI.FileSystem.OpenLocation(FileIO.FolderName(item.PathToYYP)));
		}

		return mItemContextMenu;
	}

	private bool IsPrefabCollectionUpgradeable(ResourceBase resource, out string targetPackageId)
	{
		targetPackageId = string.Empty;
		var project = ProjectInfo.Current;

		// If the current project is an EPF project then check if the clicked on collection is upgradeable
		if (project != null && resource is GMProject { mPrefabMetadata: not null } clickedOnPackage)
		{
			var packageIdClicked = clickedOnPackage.mPrefabMetadata.PackageId;
			var versionClicked = clickedOnPackage.mPrefabMetadata.Version;
			var report = ExtensionsForGMProject.GamePrefabReport.From(project);

			if (report.PrefabsDirectlyNeeded.Contains(clickedOnPackage))
			{
				// Only collections the project needs directly are offered an upgrade. The offer
				// appears when the last listed alternative's version differs from the clicked one.
				var alternative = report.Alternatives.FirstOrDefault(x => x.PackageID == packageIdClicked);
				if (alternative != null)
				{
					var last = alternative.CollectionAlternatives[^1];
					if (last.Version != versionClicked)
					{
						// The id without a version, so the dialog's filter matches every version
						// of this package.
						targetPackageId = packageIdClicked;
						return true;
					}
				}
			}
		}

		return false;
	}
	
	private void UpgradePrefabCollection(string targetPackageId)
	{
		var project = ProjectInfo.Current;
		if (project != null)
		{
			Func<string, bool> packageIdFilterFunction = packageId => packageId == targetPackageId;
			Command.execute("show_change_collection_versions_dialog", new object[] { project, packageIdFilterFunction});
		}
	}
	
	private void ChangePrefabCollectionVersions()
	{
		var project = ProjectInfo.Current;
		if (project != null)
		{
			Func<string, bool> packageIdFilterFunction = packageId => true;
			Command.execute("show_change_collection_versions_dialog", new object[] { project, packageIdFilterFunction});
		}
	}

	private void UninstallPrefab(PrefabTreeNode item)
	{
		Command.execute("OfferToDeleteProject", item.PackageMeta.PathToYYP, new Action<bool>(_onSuccess =>
		{
			if (_onSuccess)
			{
				RefreshData();
				Command.execute("on_prefab_uninstall", item.PackageMeta.PackageIdAndVersion, item.PackageMeta.PathToYYP);
			}
		}));
	}

	private void ReinstallPrefab(PrefabTreeNode item)
	{
		Command.execute("OfferToReinstallPrefabCollection", item.PackageMeta.PathToYYP, new Action<bool>(_onSuccess =>
		{
			if (_onSuccess)
			{
				// Favourites under the collection's name are removed before the data is rebuilt.
				RemoveFavouritesByLibraryDisplayName(item.PackageMeta.DisplayName);
				RefreshData();
			}
		}));
	}

	private void ShowInPackageManager(PrefabTreeNode item)
	{
		var result = (PackageFinder.Result)Command.execute("FindPrefabPackageInfoFromPrefabId", item.PackageId);
		if (result != null)
		{
			Command.execute("open_package_manager", result.Source.Name, result.Package.DisplayName);
		}
		else
		{
			Command.execute("open_package_manager", "Prefabs", item.DisplayName);
		}
	}

	void RemoveFavouritesByLibraryDisplayName(string displayName)
	{
		if (string.IsNullOrWhiteSpace(displayName))
		{
			return;
		}

		// The trailing slash limits removal to keys inside this collection. For "Shapes",
		// "Shapes/Circle" goes but "Shapes 2/Circle" stays.
		var displayNameSlash = displayName + "/";
		var favs = mUserSettings.Favourites;
		int countBefore = favs.Count;
		favs.RemoveWhere((s) => s.StartsWith(displayNameSlash));
		int countAfter = favs.Count;
		Trace.WriteLine($"Prefab Library:  Removed {countBefore - countAfter} favourites on collection '{displayName}'.");
	}

	private void AddOrRemoveFavourite(List<PrefabTreeNode> items, bool isFavourite)
	{
		// toggle favs status
		foreach (var item in items) SetItemFavourite(item, !isFavourite);
		// make sure the changes are reflected in the UI
		mPrefabListView.RequireRender = true;
		mPrefabTree.RequireRender = true;

		// With the favourites filter active, the filter is re-run so changed items enter or leave
		// the view.
		if (mSortFilter.IsFiltered && mSortFilter.Favourites)
		{
			mSortFilter.OnSortFilterChanged.Throw(false, true);
		}
	}

	private void AddOrRemoveResourceReference(PrefabTreeNode item, ResourceBase used)
	{
		// always refer to the clicked item we grabbed not the one that actually references
		if (used == null)
		{
			ProjectInfo.Current.AddForcedPrefabReference(item.Asset);
		}
		else
		{
			ProjectInfo.Current.RemoveForcedPrefabReference(used);
		}

		mSortFilter.OnSortFilterChanged.Throw(false, true);
		
		// update used state differences
		UpdateLinkedPrefabData();
	}

	void AddOrRemoveLibraryReference(PrefabTreeNode item, MenuEntry toggleReference, ResourceBase referenced, GMProject linked, ResourceBase used)
	{
		// A collection the project's content links to cannot be dropped from here; the user is
		// warned instead.
		if (linked != null)
		{
			MessageDialog.ShowWarning("PackageMan_Title", "PrefabLibrary_PrefabInUse", new string[] { item.DisplayName }, true);
			return;
		}
		
		if (referenced == null)
		{
			var settings = new YYPSerialiser.SerialiserSettings(true, true, null);
			// The load runs through the serialiser. The forced reference is added only in its
			// success callback; a failure adds nothing and is shown to the user.
			YYPSerialiser.Service.AddPrefabProject(ProjectInfo.Current, item.PackageMeta.PackageIdAndVersion, ProjectInfo.PrefabCentralPaths, settings, false, 
				(YYPSerialiser.SerialisationLoadSuccess<GMProject> success) => 
				{ 
					ProjectInfo.Current.AddForcedPrefabReference(success.LoadedObject); 
				},
				(YYPSerialiser.SerialisationLoadFailure failure) => 
				{
					MessageDialog.ShowWarning("PackageMan_Title", failure.Exception?.Message);
				});
		}
		else
		{
			ProjectInfo.Current.RemoveForcedPrefabReference(referenced);
		}

		UpdateLinkedPrefabData();
		mSortFilter.OnSortFilterChanged.Throw(false, true);
		toggleReference.LocalisedLabel = used != null ? "PrefabLibrary_AddLibraryReference" : "PrefabLibrary_RemoveLibraryReference";
	}

	void EditPrefabCollection(PrefabTreeNode item)
	{
		// mDialog is shared with the info editor, so only one of these dialogs is open at a time.
		mDialog?.Destroy();
		mDialog = ConfirmDialog.ShowDialog("OKCancelDialog", (_result) =>
		{
			if (_result == ConfirmDialog.eResult.OK)
			{
				var path = item.PathToYYP;
				IDE.SpawnNewIDE(path);
			}
		}, "PrefabLib_EditCollectionMsg", "PrefabLib_EditCollection");
	}

	/// <summary>
	/// Collects every leaf under the given nodes, descending through folders, mapped to
	/// "&lt;prefix&gt;/&lt;parent ItemKey&gt;". For example, prefix "Prefabs" and parent key
	/// "Shapes/Round/" give "Prefabs/Shapes/Round/". A null prefix uses the resource's package id
	/// and version.
	/// </summary>
	private static Dictionary<ResourceBase, string> GetSelectionClosure(string prefixFolder, IEnumerable<PrefabTreeNode> items, Func<ResourceBase, bool> isSuitableResourceType)
	{
		Dictionary<ResourceBase, string> resourceToPathDictionary = new();

		var foundUnsuitableResource = false;

		void recursePrefabTreeNode(PrefabTreeNode treeNodeItem)
		{
			if (treeNodeItem.IsFolder)
			{
				foreach (PrefabTreeNode child in treeNodeItem.Children)
				{
					recursePrefabTreeNode(child);
				}
				return;
			}

			ResourceBase resource = treeNodeItem.Asset;
	
			if (resource != null && isSuitableResourceType(resource))
			{
				string folderPath = (prefixFolder ?? resource.project.PackageIdAndVersion.Serialisation) + "/" + treeNodeItem.ParentNode.ItemKey;
				// A resource reached again, through a selected folder and itself, keeps its one path.
				resourceToPathDictionary.TryAdd(resource, folderPath);
			}
			else
			{
				// One unsuitable or asset-less leaf empties the whole result, so the menu entry
				// appears only when every leaf qualifies.
				foundUnsuitableResource = true;
			}
		}

		foreach (PrefabTreeNode item in items)
		{
			recursePrefabTreeNode(item);
		}

		return foundUnsuitableResource ? new() : resourceToPathDictionary;
	}

	public static void ShowPrefabInfoEditor(PrefabTreeNode _item)
	{
		var resource = _item.Asset;

		// Editable only in a prefab project, and only for its own resources.
		bool readOnlyMode = !ProjectInfo.Current.IsPrefabProject() || resource.project != ProjectInfo.Current;
		var infoEditorContent = new PrefabExportMetadataEditorGadget();
		infoEditorContent.ReadOnlyMode = readOnlyMode;
		infoEditorContent.FileBrowserDefaultLocation = ProjectInfo.Current.pathToYYP;
		
		if (FileIO.CheckFileExists(_item.ThumbnailImage))
		{
			infoEditorContent.ThumbnailImageFilePath = _item.ThumbnailImage;
		}
		else
		{
			infoEditorContent.ThumbnailImageFilePath = null;
		}
		
		infoEditorContent.Export = _item.Export;
		
		mDialog?.Destroy();
		mDialog = MakeWindow("PrefabMetadataEditor_DialogTitle", infoEditorContent, resource);
	}

	private bool IsPopupTree => mPrefabTree.parent is PopupWindow;
	
	private void ShowTreePopupWindow()
	{
		mTreePopup.AddChildGadget(mPrefabTree, true);

		rect popupAnchor = mTreeCombo.AbsoluteContentRect;
		

		point popupPos = new point(popupAnchor.x, popupAnchor.bottom - 2);
		// The popup is the combo's width and 140 DPI pixels tall, overlapping the combo by 2
		// pixels.
		point popupSize = new point(mTreeCombo.RelativeContentRect.w, 140.0f * mTreeCombo.DPIPixelToScreenConversion);
		mTreePopup.ActivateAt(popupPos, popupSize, true, false, -1, false);
	}
	
	private bool mIgnoreSelect = false;
	/// <summary>
	/// NavigateToFolder selects a tree node, which raises this handler again. mIgnoreSelect stops
	/// that nested call.
	/// </summary>
	private void TreeSelectionChange(List<PrefabTreeNode> _nodes)
	{
		if (mIgnoreSelect) return;
		mIgnoreSelect = true;
		var selection = _nodes.FirstOrDefault();

		// a leaf selection shows the folder it sits in
		if (selection != null)
		{
			if (!selection.IsFolder)
			{
				selection = selection.ParentNode;
			}
			NavigateToFolder(selection, false);
		}

		// if selection was clicked on the combo tree, display the current folder name, hide the tree
		if (selection != null && IsPopupTree)
		{
			mTreeComboLabel.Caption = selection?.DisplayName;
			mTreePopup.DeactivatePopup();
		}
		mIgnoreSelect = false;
	}

	private void ListSelectionChange(List<PrefabTreeNode> _nodes)
	{
	}

	void TreeItemMouseDown(PrefabTreeNode _item, eMouseButtons _buttons)
	{
		// when user right clicks, we want to display the other selected items in the listview again
		if (_buttons.HasFlag(eMouseButtons.Right))
		{
			// A right-click shows every selected folder in the list. _selectInTree is false so the
			// tree's multi-selection is kept.
			var folderChain = mPrefabTree.SelectedItems.Where(x => x.IsFolder).ToImmutableArray();
			NavigateToFolders(folderChain, false);
		}
	}


	private bool IsAllSearchResultsNode(ImmutableArray<PrefabTreeNode> folderList)
	{
		return folderList.Any() && folderList[0] == mPrefabTree.AllSearchResultsNode;
	}

	// update the set of items being displayed in the listview
	private void SetListViewRoots(ImmutableArray<PrefabTreeNode> _foldersList)
	{
		ImmutableArray<PrefabTreeNode> sourceList;

		// When we're displaying search results, we always display all of them
		if (IsAllSearchResultsNode(_foldersList))
		{
			sourceList = m_rootNodes;
		}
		else
		{
			// flatten the list of folders to display, showing each node's child resources
			sourceList = _foldersList.SelectMany(folder => folder?.Children?.Where(c => c != null) ?? Array.Empty<PrefabTreeNode>()).ToImmutableArray();
		}
		
		// filter tags wont show all collections so don't display folders
		// recent prefabs will be folders
		if (IsAllSearchResultsNode(_foldersList) ||
		    mPrefabTree.SortFilter.UsedPrefabsOnly ||
		    mPrefabTree.SortFilter.UsedPrefabCollections ||
		    mPrefabTree.SortFilter.GhostCustomisedPrefabs ||
		    mPrefabTree.SortFilter.RecentPrefabs ||
		    mPrefabTree.SortFilter.TagList.Any() ||
		    mPrefabTree.SortFilter.Authors.Any())
		{
			var itemsToUse = mPrefabTree.BuildFilterNodeList(sourceList);
		    mPrefabListView.SourceList = itemsToUse;
		    if (mPrefabTree.SortFilter.UsedPrefabCollections || mPrefabTree.SortFilter.Authors.Any())
		    {
				// These two filters clear the recorded roots, so later checks see neither a folder
				// nor the search results.
				_foldersList = ImmutableArray<PrefabTreeNode>.Empty;
			}
		}
		else
		{
			// ensure empty folders still display any item they might contain
			if (!sourceList.Any())
			{
				sourceList = m_rootNodes.ToImmutableArray();
			}
			mPrefabListView.SourceList = sourceList;
		}
		
		mListViewRoots = _foldersList;
	}

	internal static void NavigateToFolderOnDoubleClick(PrefabTreeNode node)
	{
		ms_instance.NavigateToFolder(node, true);	
	}
	
	private void NavigateToFolder(PrefabTreeNode node, bool _selectInTree = true)
	{
		// Wraps the one-element array without copying; the array is not used again.
		NavigateToFolders(ImmutableCollectionsMarshal.AsImmutableArray(new[] {node}), _selectInTree);
	}
	
	private void NavigateToFolders(ImmutableArray<PrefabTreeNode> foldersList, bool _selectInTree = true)
	{
		// clear previous selection, then navigate
		mPrefabListView.ClearSelection();

		SetListViewRoots(foldersList);
		// if we're selecting a specific folder, display only that
		mBreadcrumbStack.SetBreadCrumbs(foldersList);

		// highlight the associated node in the tree if we've provided a single item
		if (_selectInTree)
		{
			// The tree highlights a folder only when exactly one is shown. Zero or several clear
			// the tree selection, and the combo shows "...".
			var nodeToSelect = foldersList.Count() == 1 ? foldersList[0] : null;
			if (nodeToSelect != null)
			{
				mPrefabTree.SelectNode(nodeToSelect);
			}
			else
			{
				mPrefabTree.ClearSelectedNodes();	
			}
			
			mTreeComboLabel.Caption = nodeToSelect?.DisplayName ?? "...";
		}
	}

	/// <summary>
	/// Builds the folder tree from flat item paths. Each path prefix gets one node, keyed in
	/// nodeMap without a trailing slash, and ItemKey adds the slash. For example, TreePath
	/// "Shapes/Round" makes map keys "Shapes" and "Shapes/Round", with ItemKeys "Shapes/" and
	/// "Shapes/Round/". Items that share a TreePath reuse the same folder nodes.
	/// </summary>
	void BuildNodes(IList<PrefabListItemData> list)
	{
		var nodeMap = new Dictionary<string, PrefabTreeNode>();
		var rootNodes = new List<PrefabTreeNode>();
		
		foreach (var item in list)
		{
			var path = item.TreePath;
			var prefabName = ProjectInfo.Current.name + "/" + item.Meta.DisplayName;
			
			// when prefab projects are open, the path is 'Prefabs/Name' but item is below is 'projname/name'
			// confusing mess - for now, check to see if the on-path is the prefab name, if it is, we need to use the name of the open project instead


			PrefabTreeNode node = null;
			
			// have a node already representing the leaf (export)
			if (!nodeMap.TryGetValue(path, out node))
			{
				// tree node doesn't already exist, build it
				var subPath = item.TreePath.Split('/');
				var partialPath = string.Empty;

				foreach (string pathPart in subPath)
				{
					partialPath += pathPart;
					if (!nodeMap.TryGetValue(partialPath, out var treeNode))
					{
						// node for this part of the path hasn't been built yet
						// nested prefabs - the 'folder name' should actually be resolved asset name
						string assetFilename = null;
						// A segment equal to the collection's display name, or to "<open project
						// name>/<display name>", becomes the collection node. That node carries
						// the root export and the .png beside the yyp, so the second form matches
						// at the second segment, under a plain folder named after the project.
						if (partialPath == item.Meta.DisplayName || partialPath == prefabName)
						{
							// image has same name as yyp, swap extension
							assetFilename = FileIO.ChangeExtension(item.Meta.PathToYYP, ".png");
							treeNode = new PrefabTreeNode(item.Export, assetFilename, item.Meta, true);
						} else {
							// this is just a node based on folder path info
							treeNode = new PrefabTreeNode(pathPart, item.Meta, assetFilename);
						}
						
						treeNode.ItemKey = partialPath + "/";
						
						nodeMap[partialPath] = treeNode;
					
						// add child to parents children
						if (node != null)
						{
							node.AddChildNode(treeNode);
						}
						else
						{
							rootNodes.Add(treeNode);
						}
					}

					node = treeNode;
					partialPath += "/";
				}
			}

			// build node representing actual file on disk
			if (node.Export != item.Export)
			{
				var leaf = new PrefabTreeNode(item.Export, item.ThumbnailImageFilePath, item.Meta, false);
				// Leaf keys have no trailing slash, so "Shapes/Round/Circle" never equals a folder
				// key such as "Shapes/Round/". Favourites are stored under these keys.
				leaf.ItemKey = $"{path}/{leaf.DisplayName}";
				
				node.AddChildNode(leaf);
			}
		}

		// create the list view
		m_rootNodes = rootNodes.ToImmutableArray();
		
		// trigger a manual rebuild on next post layout - will definitely be available after this
		UpdateLinkedPrefabData(_force:true);
	}

	/// <summary>
	/// Replaces the item view gadget. The old source list is carried across, and handlers are
	/// attached again because the new gadget has none.
	/// </summary>
	private void SetGridView(bool _gridView)
	{
		mbGridView = _gridView;

		var oldListView = mPrefabListView?.SourceList;
		
		if (mbGridView)
		{
			mPrefabList?.Destroy();
			mPrefabList = null;
			
			mPrefabGrid = new PrefabItemGrid(mSortFilter);
			mGridContentCell.AddChildGadget(mPrefabGrid);

			mGridViewButton.StyleName = "prefab_listview_icon";
			mPrefabListView = mPrefabGrid;
		}
		else
		{
			mPrefabGrid?.Destroy();
			mPrefabGrid = null;
			
			mPrefabList = new PrefabItemList(mSortFilter);
			mGridContentCell.AddChildGadget(mPrefabList);

			mGridViewButton.StyleName = "prefab_gridview_icon";
			mPrefabListView = mPrefabList;
		}

		mPrefabListView.SourceList = oldListView;
		
		mPrefabListView.OnItemMouseUp.DoEveryTime(
			(_item, buttons) =>
		    {
			    // A mouse-up that ends a drag start leaves the inspector alone.
			    if (m_ide.WindowManager.DraggingActive) return;		// don't rebuild layout if we just kicked off a drag&drop 
			    
			    if (mPrefabListView.SelectedItems.Any())
		        {
			        InspectorManager.InspectMultiple(mPrefabListView.SelectedItems
				        .Select(_x => _x.Asset)
				        .ToList());
		        }
		    }
		);
		
		mPrefabListView.OnSelectedByKey.DoEveryTime(
			_item =>
			{
				if (mPrefabListView.SelectedItems.Any())
				{
					InspectorManager.InspectMultiple(mPrefabListView.SelectedItems
						.Select(_x => _x.Asset)
						.ToList());
				}
			}
		);
		
		mPrefabListView.OnSelectionChanged += ListSelectionChange;
		mPrefabListView.GetContextMenu = GetItemContextMenu;
		mPrefabListView.OnRender.DoEveryTime((_deltatime, _contentArea) => UpdateAssetCountLabels());
	}

	/// <summary>
	/// Rebuilds the panels for the chosen layout. mViewTypeMenuEntries must already be filled by
	/// CreateMenu, or the loop fails on a null entry.
	/// </summary>
	private void SetLayoutType(eLayoutType type)
	{
		mLayoutType = type;

		for (int a = 0; a < (int)eLayoutType._count; ++a)
		{
			MenuEntry menuEntry = mViewTypeMenuEntries[a];
			menuEntry.CheckBox.SetChecked((eLayoutType)menuEntry.Tag == mLayoutType);
		}

		// Both panels and all splitters are removed first, so switching layouts never stacks
		// gadgets.
		mTreePanel.RemoveFromParent();
		mGridPanel.RemoveFromParent();
		mContentGrid.RemoveSplitters();

		if (mLayoutType == eLayoutType.Horizontal)
		{
			mContentGrid.StyleName = "prefablib_hori_grid";
			mContentGrid[0, 0].AddChildGadget(mTreePanel);
			mContentGrid[1, 0].AddChildGadget(mGridPanel);
			mContentGrid.AddSplitter(eGUIDirection.X, 0, 1, 1, 1);
		}
		else if (mLayoutType == eLayoutType.Vertical)
		{
			mContentGrid.StyleName = "prefablib_vert_grid";
			mContentGrid[0, 0].AddChildGadget(mTreePanel);
			mContentGrid[0, 1].AddChildGadget(mGridPanel);
			mContentGrid.AddSplitter(eGUIDirection.Y, 1, 0, 1, 1);
		}
		else if (mLayoutType == eLayoutType.Simple)
		{
			mContentGrid.StyleName = "prefablib_simple_grid";
			mContentGrid[0, 0].AddChildGadget(mTreePanel);
			mContentGrid[0, 1].AddChildGadget(mGridPanel);
		}
		else // Tree
		{
			mContentGrid.StyleName = "prefablib_tree_grid";
			mContentGrid[0, 0].AddChildGadget(mTreePanel);
		}

		// Simple swaps the tree for a combo that opens it in a popup.
		if (mLayoutType == eLayoutType.Simple)
		{
			mPrefabTree.RemoveFromParent();
			mTreeCell.AddChildGadget(mTreeCombo);
			mTreeComboLabel.Caption = "...";
		}
		else
		{
			mTreeCell.AddChildGadget(mPrefabTree);
			mTreeCombo.RemoveFromParent();
		}

		// Leaves appear in the tree only in the Tree layout, since other layouts show them in the
		// list. The debug toggle adds Horizontal and Simple.
		mPrefabTree.HideLeafNodes = mLayoutType != eLayoutType.Tree;

		if (ms_bShowLeafNodes)
		{
			if (mLayoutType == eLayoutType.Horizontal || mLayoutType == eLayoutType.Simple)
			{
				mPrefabTree.HideLeafNodes = false;
			}
		}
		
		mPrefabTree.ShowDefaultContextMenuItems = mLayoutType != eLayoutType.Simple;
		
		
	}

	private ContextMenu CreateMenu()
	{
		ContextMenu contextMenu = new ContextMenu();
		// Order must match eLayoutType, since entry a is tagged with (eLayoutType)a.
		string[] localisationIds = {"PrefabLibrary_HorizontalView", "PrefabLibrary_VerticalView", "PrefabLibrary_SimpleView", "PrefabLibrary_TreeView"};
		for (int a = 0; a < (int)eLayoutType._count; ++a)
		{
			// A copy per iteration, so each lambda captures its own layout rather than the shared
			// loop counter.
			eLayoutType viewType = (eLayoutType)a;
			var menuEntry = contextMenu.AddLocalisedCheckBoxEntry(localisationIds[a], false, (_checked) => LayoutType = viewType);
			menuEntry.Tag = viewType;
			mViewTypeMenuEntries[a] = menuEntry;
		}
		
		if(IDE.CurrentUser.InternalDeveloper)
		{
			contextMenu.AddSeparator();
			var testEntry = contextMenu.AddCheckBoxEntry("[TEST] Show tree leaf nodes when listview is present", false, (_checked) =>
			{
				ms_bShowLeafNodes = _checked;
				SetLayoutType(mLayoutType);
			});
			
			contextMenu.OnActiveStateChange.DoEveryTime(_active =>
			{
				if (_active)
				{
					// Initialise toggle with current preference.
					testEntry.CheckBox.SetChecked(ms_bShowLeafNodes);
				}
			});
		}
		return contextMenu;
	}

	#region Favourites Management
	
    /// <summary>
    /// Favourites are keyed by ItemKey; nodes without one are ignored, and adding an existing key
    /// changes nothing.
    /// </summary>
    internal static void SetItemFavourite(PrefabTreeNode _item, bool _setFavourite)
    {
        if (_item == null) return;
        var prefabKey = _item.ItemKey;
        if (!string.IsNullOrEmpty(prefabKey))
        {
            if (_setFavourite)
                mUserSettings.Favourites.Add(prefabKey);
            else
                mUserSettings.Favourites.Remove(prefabKey);
        }
    }

    internal static bool IsItemFavourited(PrefabTreeNode _item)
    {
        return mUserSettings.Favourites.Contains(_item?.ItemKey);
    }

    internal static bool IsItemUsed(PrefabTreeNode _item)
    {
        return AllPrefabs.Contains(_item?.Asset);
    }

    internal static bool IsItemRecentlyUsed(PrefabTreeNode _item)
    {
        return RecentPrefabs.Contains(_item?.Asset);
    }
    
    internal static bool IsCollectionUsed(PrefabTreeNode _item)
    {
	    return ProjectInfo.Current.ForcedPrefabProjectReferences.Where(x => (x as GMProject)?.PackageIdAndVersion.Serialisation == _item.PackageMeta.PackageIdAndVersion).Any()
	        || AllCollections.Where(x => x.PackageIdAndVersion.Serialisation == _item.PackageMeta.PackageIdAndVersion).Any();
    }
    
    internal static bool IsVersionedCollectionUsed(string _packageIdWithVersion)
    {
	    return ProjectInfo.Current.ForcedPrefabProjectReferences.Where(x => (x as GMProject)?.PackageIdAndVersion.Serialisation == _packageIdWithVersion).Any()
	           || AllCollections.Where(x => x.PackageIdAndVersion.Serialisation == _packageIdWithVersion).Any();
    }

    /// <summary>
    /// Uses a collection the project already links to if there is one. Otherwise it loads the first
    /// installed match for the id and version, environment packages first. It returns false when
    /// nothing matches or loading leaves no project.
    /// </summary>
    internal static bool MarkVersionedCollectionAsUsed(string _packageIdWithVersion)
    {
	    var collection = AllCollections.Where(x => x.PackageIdAndVersion.Serialisation == _packageIdWithVersion).ToList();
	    if (collection.Any())
	    {
		    // Already used in the current project => Mark as used
		    ProjectInfo.Current.AddForcedPrefabReference(collection.First());
		    return true;
	    }
	    
	    // Check if the package is installed
	    var pathToPrefabsMap = new Dictionary<string, List<PrefabMetadata>>()
	    {
	    		{ ProjectInfo.PrefabCentralPaths.EnvironmentPackagesFolderPath, GetPrefabMetadatasFrom(ProjectInfo.PrefabCentralPaths.EnvironmentPackagesFolderPath) },
	    		{ ProjectInfo.Current.LocalPrefabsPath, GetPrefabMetadatasFrom(ProjectInfo.Current.LocalPrefabsPath) }
	    };
	    
	    foreach (var pathPrefab in pathToPrefabsMap)
	    {
	    	foreach (var prefab in pathPrefab.Value)
	    	{
	    		if (prefab.PackageIdAndVersion == _packageIdWithVersion)
	    		{	// Prefab is already installed => Load it
		            LoadPrefabLibrary(prefab);
		            if (prefab.Project == null)
		            {
			             // Problem loading the prefab
			             return false;
		            }
		            // Mark it as used
		            ProjectInfo.Current.AddForcedPrefabReference(prefab.Project);
		            return true;
	    		}

	    	}
    	}
	    
	    return false;		// failed to load prefab
    }

    #endregion

    #region User Settings Management
    
    private class UserSettingsJSON
    {
	    [DataMember]
	    public string[] Favourites;

	    /// <summary>
	    /// Written with every save as the format version.
	    /// </summary>
	    [DataMember]
	    public Version Version = new Version(1,0);

	    public UserSettingsJSON()
	    {
	    }
	    
	    public UserSettingsJSON(UserSettings _settings)
	    {
		    Favourites = _settings?.Favourites != null ? _settings.Favourites.ToArray() : new string[] { };
	    }
    }

    private class UserSettings
    {
	    public HashSet<string> Favourites { get; private set; }

	    public UserSettings(UserSettingsJSON _data)
	    {
		    Favourites = _data?.Favourites != null ? new HashSet<string>(_data.Favourites) : new HashSet<string>();
	    }
    }
    
    // user settings instance used
    private static UserSettings mUserSettings;

    private string UserSettingsFilePath => EvdaRenPath.Combine("${user_directory}", "prefab_user_settings.json");

    /// <summary>
    /// Read synchronously. A missing file, empty text or bad JSON all give an empty favourites set
    /// rather than an error.
    /// </summary>
    private void LoadUserSettings()
    {
	    var filePath = UserSettingsFilePath;
	    
	    string text = null;
	    FileSystem.ReadText(filePath, (_data, _args) => text = (string)_data, (_error, _message, _state) => { }).wait();

	    UserSettingsJSON data = null;
	    if (!string.IsNullOrEmpty(text))
	    {
		    try
		    {
			    data = JsonConvert.DeserializeObject<UserSettingsJSON>(text, JSONSerialiseInfo.DefaultSettings);
		    }
		    catch (Exception)
		    {
		    }
	    }

	    mUserSettings = new UserSettings(data);
    }

    /// <summary>
    /// Not awaited unless _wait is set; failures are logged, not thrown.
    /// </summary>
    private void SaveUserSettings(bool _wait = false)
    {
	    try
	    {
		    var data = new UserSettingsJSON(mUserSettings);
		    
		    string text = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);

		    var request = FileSystem.WriteText(UserSettingsFilePath, text, eFileMode.Create);

		    if (_wait && request != null)
		    {
			    request.wait();
		    }
	    }
	    catch (Exception _e)
	    {
		    Log.WriteLine(eLog.error, "AssetBrowser:Error saving data:{0}", _e.Message);
	    }
    }

    #endregion
    
    /*********************************************
	 * LOAD PREFAB XML & BUILD FILTERABLE DATASETS FOR IDE
	 *********************************************/
    
    private static void OnLoadPrefabLibrarySuccess(PrefabMetadata _meta, GMProject _project)
    {
        // Project is set before FindExports, which reads exports from it.
        _meta.Project = _project;
        _meta.FindExports(_project);
        
        // force an update of the RoomEffects category
        RoomEffectsManager.LoadFilterEffects(_project.pathToProjectFolder);
    }

    private static void LoadPrefabLibrary(PrefabMetadata _meta)
    {
        var settings = new YYPSerialiser.SerialiserSettings(true, true, null);
        YYPSerialiser.Service.AddPrefabProject(ProjectInfo.Current, _meta.PackageIdAndVersion, ProjectInfo.PrefabCentralPaths, settings, false,
            delegate(YYPSerialiser.SerialisationLoadSuccess<GMProject> success)
            {
                OnLoadPrefabLibrarySuccess(_meta, success.LoadedObject);
            },
            delegate(YYPSerialiser.SerialisationLoadFailure failure)
            {
                List<string> missingPrefabList = new List<string>();
                if (failure.Exception is YYPSerialiser.ExceptionTypes.YYPSerialiserLoadingAggregateException aggregateException)
                {
                    foreach (PrefabLocatorException e in aggregateException.Exceptions.Where(x => x is PrefabLocatorException).Select(x => x as PrefabLocatorException))
                    {
                        missingPrefabList.Add(e.PrefabId);
                    }
                    
                    // Each missing prefab id is reported once, even if several loads failed on it.
                    missingPrefabList = missingPrefabList.Distinct().ToList();
                }
                
                if(missingPrefabList.Any())
                {
                    WindowManager.DoLaterOnMainThread(() =>
                    {
                        Command.execute("HandleMissingPrefabs", missingPrefabList, _meta.PathToYYP, new Action<Dictionary<string, bool>>(prefabs => {
                                bool answerYes = true;
                                List<string> prefabsToEnable = new List<string>();
                                foreach (string missingPrefab in missingPrefabList)
                                {
                                    bool hasPrefab = false;
                                    if (!prefabs.TryGetValue(missingPrefab, out hasPrefab) || !hasPrefab)
                                    {
                                        answerYes = false;
                                        prefabsToEnable.Add(missingPrefab);
                                    }
                                }
                                
                                // missingPrefabResult is now a dictionary true/false values for each missing prefab
                                // this dictionary is then used for an overall true/false for the entire dialog
                                
                                return;
                        }));
                    });
                }
            }
        );
    }

    [PluginFunction(PrefabManagerModule.RefreshDataCommand, null, null, "command", null)]
	public void RefreshData()
	{
		if (m_window == null)
			return;

		// A request that arrives during a refresh is recorded, not started. When the running
		// refresh finishes it starts exactly one more, so any number of requests in that time
		// collapse into a single extra refresh.
		if (m_refreshingData)
		{
			m_queueRefresh = true;
			return;
			// m_refreshingData refers to the main thread finalising aggregated resource data
			// when that main thread work completes, we check to see if we should refresh data again
			// this is because we may be messing around with our global project latent links (project property of prefabs we know about)
			// so we need to refresh exactly after that main thread result or we wont see the updated data if things are too quick
		}

		m_refreshingData = true;
		var dataSource = new List<PrefabListItemData>();
		ConcurrentBag<string> allCategories = new ConcurrentBag<string>
		{
			"import",
			"export"
		};

		if (ProjectInfo.Current.IsPrefabProject() && IDE.IsFeatureEnabled("prefab-builder"))
		{
			const string local_path = "${project_dir}";

			m_window.Title = "Prefab Library - Exports";

			// build result set of exported assets for currently open project
			PrefabMetadata meta = ProjectInfo.Current.mPrefabMetadata;
			if (!allCategories.Contains(meta.Author))
			{
				allCategories.Add(meta.Author);
			}
			if (!allCategories.Contains(meta.DisplayName))
			{
				allCategories.Add(meta.DisplayName);
			}
			PrefabExportMetadata rootItem = new PrefabExportMetadata()
			{
				DisplayName = meta.DisplayName, 
				Description = meta.Description, 
				FolderPath  = "/",
				Asset = ProjectInfo.Current,
			};
			
			// add the root folder for the YYP itself, treat it as a sorted container
			lock (dataSource)
			{
				dataSource.Add(new PrefabListItemData(local_path, new[] { "import", meta.Author, meta.DisplayName }, rootItem, meta, meta.DisplayName));
			}

			// extract exports to list view
			foreach (var item in meta.Exports)
			{
				if (item?.FolderPath == null || string.IsNullOrWhiteSpace(item?.DisplayName) || string.IsNullOrWhiteSpace(item?.ImageFileName) || string.IsNullOrWhiteSpace(item?.AssetName) || string.IsNullOrWhiteSpace(item?.ResourceType))
				{
					Log.WriteLine(eLog.error, $"Error loading Prefabs from {meta.PathToYYP} : {item?.AssetName}");
					continue;
				}
				
				if (item?.Asset is IAmPrefabbable { isPrefabSelectable: true } && !item.IsDependency)
				{	// don't list fonts & sounds right now?
					string path = item.FolderPath;
					// The folder is the export's own resource folder, for example
					// "sprites/<asset name>".
					string resourcePath = item.Asset.GetDirectory();
					string imagePath = MacroExpansion.Expand(FileIO.PathCombine(local_path, resourcePath, item.ImageFileName));
					if (string.IsNullOrWhiteSpace(path))
					{
						path = meta.DisplayName;
					}
					else
					{
						path = meta.DisplayName + "/" + path;	// prefix with folder name
					}
				
					lock (dataSource)
					{
						dataSource.Add(new PrefabListItemData(imagePath, new[] { "import", meta.Author, meta.DisplayName }, item, meta, path));
					}
				}
			}

			ImmutableArray<PrefabListItemData> immutableDataSource = dataSource.ToImmutableArray();
			
			// build the tree
			BuildNodes(immutableDataSource);

			// set both sources to use this dataset
			mPrefabTree.SourceList = m_rootNodes;
			mPrefabListView.SourceList = m_rootNodes;
			
			// breadcrumb stack needs to reset too
			mBreadcrumbStack.SetBreadCrumbs(ImmutableArray<PrefabTreeNode>.Empty);
   
			m_refreshingData = false;
			OnDataRefreshed.Throw();
		}
		else
		{
			m_window.Title = "Prefab Library - Available Prefabs";
			
			// The built-in author is always listed first. Scanned authors are added only once
			// each.
			AllAuthors = new List<string>() { GAMEMAKER_AUTHOR };
			
			// run async on a background thread
			Task.Run(() =>
			{
				// scan all prefab directories for available libraries
				Dictionary<string, List<PrefabMetadata>> pathToPrefabsMap = new Dictionary<string, List<PrefabMetadata>>()
				{
					{ ProjectInfo.Current.LocalPrefabsPath, GetPrefabMetadatasFrom(ProjectInfo.Current.LocalPrefabsPath) },
					{ ProjectInfo.PrefabCentralPaths.EnvironmentPackagesFolderPath, GetPrefabMetadatasFrom(ProjectInfo.PrefabCentralPaths.EnvironmentPackagesFolderPath) },
				};

				// Lets find out if there ARE any and only sit around updating things continuously if we have to!
				if(pathToPrefabsMap.Where(x => x.Value.Any()).Any())
				{
					WindowManager.OnPostLayout.DoOnce(() =>
					{
						if (mEmptyLibraryDescription != null)
						{
							mEmptyLibraryDescription.LocalisationCaption = "Prefab_Library_loading_description";
						}
					});
				}
				
				// IDE-1916 we may currently have a load of prefabs from the current user project loaded which will clash with UI versions of the same project
				// We need to close off these existing project links and load in a fresh version for this UI to use, in case we're replacing a library with the same ID but at a new location
				// NOTE: THIS IS NOT THE ORIGINAL PROJECT! (necessarily)
				var usedPrefabs = ProjectInfo.UserProject?.PrefabProjects() ?? ImmutableArray<GMProject>.Empty;
				var localResource = new object();
				foreach (var pathPrefab in pathToPrefabsMap)
				{
					foreach (var prefab in pathPrefab.Value)
					{
						try
						{
							// find and remove specific prefab project
							GMProject alreadyLoaded = usedPrefabs.FirstOrDefault(_x => _x.pathToYYP == prefab.PathToYYP);
							if (alreadyLoaded != null)
							{
								OnLoadPrefabLibrarySuccess(prefab, alreadyLoaded);
							} else {
								// LoadPrefabLibrary might not be loaded in the main thread
								// We can wait for it
								// However, the locking is done from this thread instead
								// We could lock the main thread
								// BUT, we found this could cause a deadlock
								// (UI thread locked, trying to wait for child processes to load)
								// (Sub processes may be reading from the main resource tree to resolve options etc.)
								// So, lets just local this thread for now
								lock (localResource) {
									if (ProjectInfo.Current is null)
									{
										// Not sure when - but this can actually happen to null while we have the lock!
										// I found this happened during the loading of some real game code.
										// Possibly when the project failed to load correctly?
										return;
									}
									LoadPrefabLibrary(prefab);
								}
							}
							
						}
						catch (Exception e)
						{
							Log.Write(eLog.error, "Error loading {0} : {1}", prefab.PathToYYP, e.StackTrace);
							continue;
						}

						if (prefab.Project == null) continue;
						
						// We should have a project now
						if (ProjectInfo.Current is null)
						{
							// Not sure when - but this can actually happen to null!
							return;
						}
						var path = pathPrefab.Key;
						var displayName = prefab.DisplayName;
						
						// If a collection is overriding a project name we need to update it's name to identify it
						if (pathPrefab.Key == ProjectInfo.Current.LocalPrefabsPath && pathToPrefabsMap[ProjectInfo.PrefabCentralPaths.EnvironmentPackagesFolderPath].FirstOrDefault(_x => _x.PackageId == prefab.PackageId) != null)
						{
							displayName = ProjectInfo.Current?.name + "/" + displayName;
						}
						else if (pathToPrefabsMap[ProjectInfo.Current.LocalPrefabsPath].FirstOrDefault(_x => _x.PackageId == prefab.PackageId && _x.Version != prefab.Version) != null ||
						         pathToPrefabsMap[ProjectInfo.PrefabCentralPaths.EnvironmentPackagesFolderPath].FirstOrDefault(_x => _x.PackageId == prefab.PackageId && _x.Version != prefab.Version) != null)
						{
							// Another prefab with the same ID and different version is present in the Libraries
							// Appending the version at the end of the package's name to help user to, at least, identify the collection
							displayName = displayName + " - " + prefab.Version;
							prefab.DisplayName = displayName;
						}
						
						string imagePath = FileIO.PathCombine(path, prefab.PackageIdAndVersion);
						
						if(!allCategories.Contains(prefab.Author))
							allCategories.Add(prefab.Author);
						if(!allCategories.Contains(displayName))
							allCategories.Add(displayName);
						
						PrefabExportMetadata rootItem = new PrefabExportMetadata()
						{
							DisplayName = prefab.DisplayName, 
							Description = prefab.Description, 
							FolderPath  = "/",
							Asset = prefab.Project,
						};

						// The actual prefab project
						var tags = new List<string>
						{
							"import", prefab.Author, displayName
						};

						// We have some tags dedicated to the RoomEffects
						// IDE-1081: WithFilterEffects
						if(prefab.PackageId.StartsWith("io.gamemaker.gm_filter"))
							tags.Add("filterseffects");
						// IDE-1081: With (room) Effects
						if(prefab.PackageId.StartsWith("io.gamemaker.gm_effect"))
							tags.Add("filterseffects");
						
						lock (dataSource)
						{
							// add the root folder for the YYP itself, treat it as a sorted container
							dataSource.Add(new PrefabListItemData(imagePath, tags.ToArray(),
								rootItem, prefab, displayName));
						}
						
						// We want to keep track of the Prefab's author
						// Creator may be already registered
						lock (AllAuthors) if (AllAuthors?.Contains(prefab.Author) != true)
						{
							AllAuthors?.Add(prefab.Author);
						}
						
						// extract exports to list view
						foreach (var item in prefab.Exports)
						{
							if (item?.FolderPath == null || string.IsNullOrWhiteSpace(item?.DisplayName) || string.IsNullOrWhiteSpace(item?.ImageFileName) || string.IsNullOrWhiteSpace(item?.AssetName) || string.IsNullOrWhiteSpace(item?.ResourceType))
							{
								// error - Crash at load
								Log.WriteLine(eLog.error, $"Error loading Prefabs from {prefab.PathToYYP} : {item?.AssetName}");
								continue;
							}
							
							if (item?.Asset is IAmPrefabbable { isPrefabSelectable: true } && !item.IsDependency)
							{	// don't list fonts & sounds right now?
								string folderPath = item.FolderPath;
								string resourcePath = item.Asset.GetDirectory();
								// apply latest ghosts
								List<ExtensionsForResourceBaseFileSystem.ResourceCustomisationChainNode> nodeChain = ExtensionsForResourceBaseFileSystem.GetResourceCustomisationFolderChainFromFolder(imagePath, resourcePath, prefab.PathToYYP);
								// The last entry of the customisation chain decides where the
								// thumbnail is read from. If its filename differs from the
								// export's image name, the customised "<name>.png" is used.
								var (rcPath, rcResourcePath, rcFilename) = nodeChain[^1];
								string image;
								if (rcFilename == null || $"{rcFilename}.png" == item.ImageFileName)
								{
									image = item.ImageFileName;
								}
								else
								{
									image = $"{rcFilename}.png";
								}
								string resourceImagePath = MacroExpansion.Expand(FileIO.PathCombine(rcPath, rcResourcePath, image));
								if (string.IsNullOrWhiteSpace(folderPath))
								{
									folderPath = displayName;
								}
								else
								{
									folderPath = displayName + "/" + folderPath;	// prefix with folder name
								}
								lock (dataSource)
								{
									dataSource.Add(new PrefabListItemData(resourceImagePath, new[] { "import", prefab.Author, displayName }, item, prefab, folderPath));
								}
							}
						}
					}
				}
				
				// send to main thread to perform - post layout is performed on the main thread?
				WindowManager.OnPostLayout.DoOnce(() =>
				{
					// this becomes invalid/destroyed when window is closed before refresh is done
					if (mBreadcrumbStack?.Destroyed != false) return;

					ImmutableArray<PrefabListItemData> immutableDataSource;
					lock (dataSource)
					{
						immutableDataSource = dataSource.ToImmutableArray();
					}
					
					if (!immutableDataSource.Any())
					{
						if (mEmptyLibraryDescription != null)
						{
							mEmptyLibraryDescription.LocalisationCaption = "Prefab_Library_empty_description";
						}
					}
					if (mEmptyLibraryGadget != null)
					{
						mEmptyLibraryGadget.AllowRender = !immutableDataSource.Any();
					}
					
					BuildNodes(immutableDataSource);

					// set both sources to use this dataset
					mPrefabTree.SourceList = m_rootNodes;
					mPrefabListView.SourceList = m_rootNodes;
					
					// breadcrumb stack needs to reset too
					mBreadcrumbStack.SetBreadCrumbs(ImmutableArray<PrefabTreeNode>.Empty);

					// Verify the filter effects and refreshing room effects categories based on the user's current state
					// This takes into account any removal of the module or a need to start processing again on the off chance we added a new package
					RoomEffectsManager.VerifyFilterEffects();
		   
					// The event is thrown while m_refreshingData is still true, so a handler that
					// calls RefreshData gets queued, not run inside this one.
					OnDataRefreshed.Throw();
		   
					// Cleared only after the tree and list have their new sources, so a refresh
					// queued meanwhile sees finished data.
					m_refreshingData = false;
					if (m_queueRefresh)
					{
						m_queueRefresh = false;
						// refresh once we're done with this manual one
						WindowManager.DoLaterOnMainThread(RefreshData);
					}
				});
			});
		}
	}

	private static Window MakeWindow(string localiseTitle, BasePrefabDialogGadget dialogInner, object dialogIdentity)
	{
		dialogInner.Width = GUIMeasurement.Percentage(100);
		dialogInner.Height = GUIMeasurement.Percentage(100);

		PrefabEditorWindow window = WindowFrameAround(localiseTitle, dialogInner);

		dialogInner.ButtonOK.OnButtonClick.DoEveryTime(() =>
		{
			// OK applies and dirties the project only when something changed; both buttons close
			// the window.
			if (dialogInner.ChangesMade())
			{
				dialogInner.Apply();
				ProjectInfo.Current.SetDirty();
			}
			window.Close(eWindowCloseReason.User);
		});

		dialogInner.ButtonCancel.OnButtonClick.DoEveryTime(() =>
		{
			window.Close(eWindowCloseReason.User);
		});

		IDE.WindowManager.AddWindow(window, false, false);
		IDE.WindowManager.SetFocus(window, true);
		return window;
	}

	private static PrefabEditorWindow WindowFrameAround(string localiseTitle, GUIBase dialogContentGadget)
	{
		var frame = new PrefabEditorWindow(eWindowFlags.Resizable | eWindowFlags.Moveable | eWindowFlags.CloseButton | eWindowFlags.TitleBar | eWindowFlags.Frame | eWindowFlags.Dialog)
		{
			LocaliseTitle = localiseTitle
		};
		frame.AddChildGadget(dialogContentGadget, true);
		// Opens at 30% of the view, and PrefabEditorWindow keeps it at least 440 by 280 DPI
		// pixels.
		frame.Width = GUIMeasurement.Percentage(30);
		frame.Height = GUIMeasurement.Percentage(30);

		// content needs laying out again once it sits inside the frame
		WindowManager.OnPostLayout.DoOnce(() => dialogContentGadget.DirtyLayout());
		return frame;
	}

	/// <summary>
	/// Reads "prefab.json" in the folder. The yyp path is assumed to be
	/// "&lt;id&gt;-&lt;version&gt;.yyp" beside it, for example "shapes-1.0.0.yyp". Read errors are
	/// reported as debug info and give null.
	/// </summary>
	private static PrefabMetadata LoadPrefabMetadata(string _folder)
	{
		string metadataFilePath = FileIO.PathCombine(_folder, "prefab.json");
		try
		{
			var settings = new YYPSerialiser.SerialiserSettings(true, true, null);
			PrefabMetadata meta = YYPSerialiser.Service.LoadPrefabMetadataFile(metadataFilePath, true, settings, null);
			if (meta != null)
			{
				meta.PathToYYP = FileIO.PathCombine(_folder, meta.PackageId + "-" + meta.Version + ".yyp");
				return meta;
			}
		}
		catch (Exception e)
		{
			MessageIO.ShowDebugInfo("Exception while trying to obtain Prefab Metadata from file '" + metadataFilePath + "': " + e.Message);
		}

		return null;
	}

	/// <summary>
	/// Folders without readable metadata are skipped; a missing folder list gives an empty result.
	/// </summary>
	public static List<PrefabMetadata> GetPrefabMetadatasFrom(string _path)
	{
		var metadatas = new List<PrefabMetadata>();
		List<string> folders = FileIO.GetFolderNamesFromFolder(_path);
		if (folders != null)
		{
			foreach (string folder in folders)
			{
				PrefabMetadata meta = LoadPrefabMetadata(folder);
				if (meta != null)
				{
					metadatas.Add(meta);
				}
			}
		}

		return metadatas;
	}

    [CorePlugins.Attributes.PluginFunction("close_yy_prefab_library", "close_project_layout", "Close the prefab library", "function", null)]
    public void OnProjectClosing()
    {
	    // Destroying the window runs OnWindowDestroyed, which deactivates the module; without a
	    // window it is deactivated directly.
	    if (m_window != null)
	    {
		    m_window.Destroy();
	    }
	    else
	    {
		    PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
	    }
    }


    /**************
	* LAYOUT MANAGEMENT
	*************/

    private void LoadProjectLayout(XmlNode _xmlNode)
    {
        UserPrefs.WindowInfo windowInfo = new UserPrefs.WindowInfo("Window");
        // Expects the "PrefabLibrary" element that SaveProjectLayout writes, holding a "Window"
        // child.
        XmlNode windowNode = _xmlNode.SelectSingleNode("Window");
        if (windowInfo.LoadLayout(windowNode) != null)
        {
            m_window.Left = windowInfo.left;
            m_window.Top = windowInfo.top;
            m_window.Width = windowInfo.width;
            m_window.Height = windowInfo.height;
        }
        
        // restore dock state
        m_ide.RestoreDockState(m_window);
    }

    private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
    {
        XmlElement xmlProperties = _xmlDoc.CreateElement("PrefabLibrary");
        _layoutNode.AppendChild(xmlProperties);

        // serialise window layout info
        UserPrefs.WindowInfo windowInfo = new UserPrefs.WindowInfo(m_window, "Window", false, -1);
        windowInfo.SaveLayout(_xmlDoc, xmlProperties);
    }

    private void Dispose(bool _alsoManaged)
    {
	    if (!m_disposed)
	    {
	    }
    }

    public void Dispose()
    {
	    Dispose(true);
	    GC.SuppressFinalize(this);
    }

    ~PrefabLibraryModule()
    {
	    Dispose(false);
    }

    /// <summary>
    /// Unhooks every handler registered in Initialise and CreateWindow. Layout and view preferences
    /// are saved only when they changed.
    /// </summary>
    private void OnWindowDestroyed(GUIBase _g)
    {
	    PackageMan.OnUninstallPackage.Remove(OnUninstallPackage);
	    RemoteResourceTracker.UnregisterCallback(OnRemoteResourcesChanged);
	    WindowManager.OnEndDrag.Remove(OnEndDrag);
        eLayoutType layoutTypeSaved = PreferencesManager.Get<eLayoutType>(PrefabPluginSettings.LayoutTypePref);
        eListViewType listViewTypeSaved = PreferencesManager.Get<eListViewType>(PrefabPluginSettings.ListViewTypePref);
        if (layoutTypeSaved != LayoutType || listViewTypeSaved == eListViewType.Grid != mbGridView)
        {
            PreferencesManager.Set<eLayoutType>(PrefabPluginSettings.LayoutTypePref, LayoutType);
            PreferencesManager.Set<eListViewType>(PrefabPluginSettings.ListViewTypePref, mbGridView ? eListViewType.Grid : eListViewType.List);
            PreferencesManager.Save("${user_directory}", true);
        }
        
        
		SaveUserSettings();

        PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        m_window = null;

        mContextMenu?.Destroy();
        mItemContextMenu?.Destroy();
        mTreePopup?.Destroy();
        mDialog?.Destroy();
        mTreeCombo?.Destroy();
        mGridPanel?.Destroy();
        
        // Cleared so the next Initialise builds a new window instead of focusing this one.
        ms_instance = null;
        
        // Drops any pending SelectCollection retry that waits on a data refresh.
        OnDataRefreshed.ClearListeners();
    }

	
    private void OnUninstallPackage(PackageSource source, PackageInfo package)
    {
	    RemoveFavouritesByLibraryDisplayName(package.DisplayName);
    }
	#region Drag Handling

	public static void Drag(List<PrefabTreeNode> items)
	{
		var project = ProjectInfo.Current;
		IEnumerable<ResourceBase> resources = items.Select(item => item.Asset);
		List<PackageIdAndVersion> preferredPackages = ExtensionsForGMProject.PreferredPackages(project, resources);
		WindowManager.SetDragDataObject(preferredPackages);
		// The drag carries the preferred packages; when the list is not empty, a warning naming
		// them appears once the drag has ended.
		if (preferredPackages.Any())
		{
			WindowManager.InFutureWhenDo(() => !IDE.WindowManager.DraggingActive, () =>
			{
				string libraries = string.Join(", ", preferredPackages.Select((lib) => lib.Serialisation));
				MessageIO.ShowIDEMessage(MessageIO.IDEMessageType.Warning, "Prefab_Library_DragInconsistentLibs_Title", "Prefab_Library_DragInconsistentLibs_Message_WithList", libraries);
			});
		}
	}

	#endregion

	private class PrefabEditorWindow : Window
	{
		public PrefabEditorWindow(eWindowFlags _flags) : base(_flags)
		{
			SetMinimumSize(GUIMeasurement.DpiPixels(440), GUIMeasurement.DpiPixels(280));
		}
	}
}
