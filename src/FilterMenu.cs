/*
 * Builds a popup menu that edits a SortFilterParams in place as each checkbox changes. Sorting is
 * an A-Z/Z-A pair that behaves like radio buttons. The used-collections, used-prefabs and
 * overridden filters exclude one another. The author and type sections each have an All box that
 * tracks whether any individual box is checked. Each of those sections, and the tags section, sits
 * under a CollapseHeader that can be folded away. ShowMenu builds the menu, places it and
 * activates it, and the window height is refitted to the content after each layout pass of the
 * stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.PrefabPlugin
{
	class FilterMenu
	{
		/// <summary>
		/// Every checkbox handler in the constructor writes straight into this object when its box
		/// changes, not when the menu closes.
		/// </summary>
		SortFilterParams	m_filter;
		IWindowInterface	m_iwin;
		SolbeTec.GUI.Gadgets.PopupWindow	m_window;
		SolbeTec.GUI.Gadgets.StackPanel m_stack;
		/// <summary>
		/// Kept so StackLayoutUpdate can read the visible height of the scroll area when it refits
		/// the window.
		/// </summary>
		ScrollPanel			m_clientPanel;
		
		/// <summary>
		/// A clickable header row loaded from the "CollapseHeader" layout, with a StackPanel of
		/// rows placed directly after it in the parent stack. Collapsing removes that StackPanel
		/// from the parent, and expanding puts it back right after the header.
		/// </summary>
		class CollapseHeader
		{
			public SolbeTec.GUI.GUIBase HeaderPanel;
			public SolbeTec.GUI.Gadgets.Label Label;
			public SolbeTec.GUI.Gadgets.Button Button;
			public SolbeTec.GUI.Gadgets.StackPanel Stack;
			SolbeTec.GUI.Gadgets.StackPanel m_parentStack;
			
			/// <summary>
			/// Starts true because the constructor already adds Stack to the container, so setting
			/// Expanded to true after construction changes nothing.
			/// </summary>
			private bool m_bExpanded = true;
			public bool Expanded
			{
				get
				{
					return m_bExpanded;
				}
				set
				{
					// Assigning the current value is ignored, so ExpandCollapse never re-inserts a
					// Stack that is already in place.
					if (value != m_bExpanded)
					{
						m_bExpanded = !m_bExpanded;
						ExpandCollapse();
					}
				}
			}
			
			const string kCollapsedButtonIcon = "Dock\\dock_item_arrowR.png";
			const string kExpandedButtonIcon = "Dock\\dock_item_arrowD.png";

			public CollapseHeader(string _title, SolbeTec.GUI.Gadgets.StackPanel _container, IWindowInterface _iwin)
			{
				SolbeTec.GUI.GUIBase header_layout = _iwin.CreateLayout("CollapseHeader")[0] as SolbeTec.GUI.GUIBase;
				Label = header_layout.FindGadget<SolbeTec.GUI.Gadgets.Label>("label_title", true);
				// The label and the button ignore the mouse, which leaves HeaderPanel's mouse-down
				// handler to react to clicks on the row.
				Label.HandleMouseEvents = false;
				Button = header_layout.FindGadget<SolbeTec.GUI.Gadgets.Button>("collapse_button", true);
				Button.HandleMouseEvents = false;
				Stack = new SolbeTec.GUI.Gadgets.StackPanel();
				Stack.ResizeMode = SolbeTec.GUI.Gadgets.eStackPanelResizeMode.eStackPanelResizeMode_MatchAndClipSharedAxis;
				Stack.StackOrder = SolbeTec.GUI.Gadgets.eStackOrder.eStackOrder_Normal;					
				Stack.Left = SolbeTec.GUI.GUIMeasurement.NativePixels(0);
				Stack.Top = SolbeTec.GUI.GUIMeasurement.NativePixels(0);
				Stack.HandleMouseEvents = false;
				
				HeaderPanel = header_layout;
				HeaderPanel.HandleMouseEvents = true;
				Label.LocalisationCaption = _title;
				// The header goes in first and Stack immediately after it, which is the adjacency
				// ExpandCollapse relies on.
				_container.AddChildGadget(header_layout);
				_container.AddChildGadget(Stack);
				m_parentStack = _container;
				HeaderPanel.OnMouseDown.DoEveryTime(delegate(float _mousex, float _mousey, SolbeTec.Core.Utils.eMouseButtons _buttons)
				{
					// HasFlag means a press that includes the left button toggles even when other
					// buttons are also held. Presses without the left button are ignored.
					if (_buttons.HasFlag(SolbeTec.Core.Utils.eMouseButtons.MouseLeft))
					{
						Expanded = !Expanded;
					}
				});
			}

			void ExpandCollapse()
			{
				Button.Icon = (Expanded) ? kExpandedButtonIcon : kCollapsedButtonIcon;
				if (Expanded)
				{
					// The index is looked up again on each expand, so Stack returns just below its
					// header even after other sections were added. For example, a header at index
					// 3 gets its stack back at index 4.
					int insert_index = m_parentStack.StackedGadgets.IndexOf(HeaderPanel) + 1;
					m_parentStack.AddChildGadget(Stack, insert_index);
				}
				else
				{
					Stack.RemoveFromParent();
				}
			}
		}

		CollapseHeader 		m_authorHeader;
		CollapseHeader 		m_typeHeader;
		CollapseHeader 		m_tagHeader;
		
		const float kFilterMenuWidth = 210;
		
		/// <summary>
		/// Places the menu so its right edge sits at _location.x and its top at _location.y. The
		/// width read here is the DPI-scaled one set by the constructor. For example, a location of
		/// (800, 120) on a 1080-pixel-high window manager at scale 1 gives a max height of 950 and
		/// a left edge of 800 - 210 = 590.
		/// </summary>
		public static SolbeTec.GUI.Gadgets.Window ShowMenu(SortFilterParams _sortFilter, IWindowInterface _iwin, point _location)
		{
			FilterMenu menu = new FilterMenu(_sortFilter, _iwin);
			
			// Restrict max height so it fits nicely within the remaining space 
			float max_height = WindowManager.Height - _location.y - 10;
			menu.m_window.MaxHeight = new GUIMeasurement(max_height, eGUIMeasurementMode.eGUIMeasurementMode_Pixel); 
			
			// Right align it so it doesn't run off the screen.
			menu.m_window.Left = new GUIMeasurement(_location.x - menu.m_window.Width.ToPixels(menu.m_window), eGUIMeasurementMode.eGUIMeasurementMode_Pixel);
			menu.m_window.Top = new GUIMeasurement(_location.y, eGUIMeasurementMode.eGUIMeasurementMode_Pixel);
			
			// Activated with focus grabbed, so input goes to the menu while it is shown.
			menu.m_window.ActivatePopup(true /* _setGrabFocus */);
			
			return menu.m_window;
		}
		
		/// <summary>
		/// The order of steps matters. Each section's handlers capture checkbox locals created
		/// earlier. The Clear Filters handler is attached last because it touches boxes from every
		/// section. Sizing runs only after m_stack is filled and attached.
		/// </summary>
		public FilterMenu(SortFilterParams _sortFilter, IWindowInterface _iwin)
		{
			m_filter = _sortFilter;
			m_iwin = _iwin;
			m_window = new SolbeTec.GUI.Gadgets.PopupWindow();
			m_window.StyleName = "ab_drop_shadow";
			// The window is destroyed rather than kept when it closes, so every ShowMenu call
			// builds a fresh menu.
			m_window.DestroyOnClose = true;
			
			SolbeTec.GUI.GUIBase window_frame = _iwin.CreateLayout("ABPopupFrame")[0] as SolbeTec.GUI.GUIBase;
			window_frame.FindGadget<TitleBar>("title_bar").LocaliseTitle = "AssetBrowser_Filters";
			ScrollPanel main_panel = window_frame.FindGadget<ScrollPanel>("client_panel");
			main_panel.ScrollPanelFlags = eScrollPanelFlags.eScrollPanelFlags_AutoScrollHideVerticalBar | eScrollPanelFlags.eScrollPanelFlags_HorizontalBar;
			// The frame's close button is turned off.
			window_frame.FindGadget<SolbeTec.GUI.Gadgets.Button>("close_button").RequestDisabled = true;
			m_window.AddChildGadget(window_frame);
			m_window.ClientPanel = main_panel;
			m_clientPanel = main_panel;
			
			m_stack = new SolbeTec.GUI.Gadgets.StackPanel();
			m_stack.ResizeMode = SolbeTec.GUI.Gadgets.eStackPanelResizeMode.eStackPanelResizeMode_MatchAndClipSharedAxis;
			m_stack.StackOrder = SolbeTec.GUI.Gadgets.eStackOrder.eStackOrder_Normal;					
			m_stack.Top = SolbeTec.GUI.GUIMeasurement.NativePixels(0);
			m_stack.Left = SolbeTec.GUI.GUIMeasurement.NativePixels(0);
			m_stack.HandleMouseEvents = false;
			
			// Clear Filters button
			SolbeTec.GUI.Gadgets.Button button = new SolbeTec.GUI.Gadgets.Button();
			button.LocalisedLabel = "AssetBrowser_ClearFilters";
			button.StyleName = "ab_filtermenu_button";
			m_stack.AddChildGadget(button);

			// Sorting

			AddSeparator();
			SolbeTec.GUI.Gadgets.CheckBox sortAZ = AddCheckBox("AssetBrowser_SortAZ", m_stack);
			// Each sort box starts checked only if it matches SortType, so a SortType other than
			// AtoZ or ZtoA leaves both unchecked.
			sortAZ.Checked = (m_filter.SortType == SortFilterParams.eSortType.AtoZ);
			SolbeTec.GUI.Gadgets.CheckBox sortZA = AddCheckBox("AssetBrowser_SortZA", m_stack);
			sortZA.Checked = (m_filter.SortType == SortFilterParams.eSortType.ZtoA);
			
			// Checking a sort box sets SortType and unchecks its partner. Unchecking a box
			// directly re-checks it, so the checked option can only be switched by checking the
			// other one.
			sortAZ.OnUpdated.DoEveryTime(delegate(bool _checked) 
			{ 
				if (_checked)
				{
					m_filter.SortType = SortFilterParams.eSortType.AtoZ;
					sortZA.SetChecked(false);
				}
				else
				{
					sortAZ.SetChecked(true);
				}
			} );

			sortZA.OnUpdated.DoEveryTime(delegate(bool _checked) 
			{ 
				if (_checked)
				{
					m_filter.SortType = SortFilterParams.eSortType.ZtoA;
					sortAZ.SetChecked(false);
				}
				else
				{
					sortZA.SetChecked(true);
				}
			} );

			// Misc. Filters
			AddSeparator();
			SolbeTec.GUI.Gadgets.CheckBox usedCollectionsCheck = AddCheckBox("PrefabLibrary_Filter_UsedPrefabCollections", m_stack);
			SolbeTec.GUI.Gadgets.CheckBox usedPrefabsCheck = AddCheckBox("PrefabLibrary_Filter_UsedPrefabsOnly", m_stack);
			SolbeTec.GUI.Gadgets.CheckBox overriddenPrefabsCheck = AddCheckBox("PrefabLibrary_Filter_OverriddenPrefabs", m_stack);
			SolbeTec.GUI.Gadgets.CheckBox filtersEffectsCheck = AddCheckBox("Inspector_Category_FiltersEffects", m_stack);
			
			usedCollectionsCheck.Checked = m_filter.UsedPrefabCollections;
			// The three filters in this group exclude one another. Checking any of them clears the
			// other two in both m_filter and the UI. Unchecking one clears only that one.
			usedCollectionsCheck.OnUpdated.DoEveryTime(	delegate(bool _checked){
				m_filter.UsedPrefabCollections = _checked;
				if (_checked)
				{
					m_filter.UsedPrefabsOnly = false;
					usedPrefabsCheck.SetChecked(false);
					m_filter.GhostCustomisedPrefabs = false;
					overriddenPrefabsCheck.SetChecked(false);
				}
			});
			
			usedPrefabsCheck.Checked = m_filter.UsedPrefabsOnly;
			usedPrefabsCheck.OnUpdated.DoEveryTime(	delegate(bool _checked){
				m_filter.UsedPrefabsOnly = _checked;
				if (_checked)
				{
					m_filter.UsedPrefabCollections = false;
					usedCollectionsCheck.SetChecked(false);
					m_filter.GhostCustomisedPrefabs = false;
					overriddenPrefabsCheck.SetChecked(false);
				}
			});

			overriddenPrefabsCheck.Checked = m_filter.GhostCustomisedPrefabs;
			overriddenPrefabsCheck.OnUpdated.DoEveryTime(	delegate(bool _checked){
				m_filter.GhostCustomisedPrefabs = _checked;
				if (_checked)
				{
					m_filter.UsedPrefabCollections = false;
					usedCollectionsCheck.SetChecked(false);
					m_filter.UsedPrefabsOnly = false;
					usedPrefabsCheck.SetChecked(false);
				}
			});
			
			// This filter and the recent and favourite filters below are independent and only
			// mirror their box into m_filter.
			filtersEffectsCheck.Checked = m_filter.FilterEffectPrefabs;
			filtersEffectsCheck.OnUpdated.DoEveryTime(	delegate(bool _checked){
				m_filter.FilterEffectPrefabs = _checked;
			});

			AddSeparator();
			SolbeTec.GUI.Gadgets.CheckBox recentPrefabsCheck = AddCheckBox("PrefabLibrary_Filter_RecentPrefabs", m_stack);
			recentPrefabsCheck.Checked = m_filter.RecentPrefabs;
			recentPrefabsCheck.OnUpdated.DoEveryTime(	delegate(bool _checked){
				m_filter.RecentPrefabs = _checked;
			});

			SolbeTec.GUI.Gadgets.CheckBox favouriteCheck = AddCheckBox("GMLVisualModule_Toolbox_Favorites", m_stack);
			favouriteCheck.Checked = m_filter.Favourites;
			favouriteCheck.OnUpdated.DoEveryTime(	delegate(bool _checked){
				m_filter.Favourites = _checked;
			});
			
			// Authors
			List<string> authors = PrefabLibraryModule.AllAuthors.ToList();
			m_authorHeader = new CollapseHeader("PrefabLibrary_Authors", m_stack, m_iwin);
			m_authorHeader.Expanded = true;
			SolbeTec.GUI.Gadgets.StackPanel authorStack = m_authorHeader.Stack;
			// The authors are sorted so the rows appear in alphabetical order.
			authors.Sort();
			List<SolbeTec.GUI.Gadgets.CheckBox> authorChecks = new List<SolbeTec.GUI.Gadgets.CheckBox>(authors.Count);
			SolbeTec.GUI.Gadgets.CheckBox allAuthors = AddCheckBox("PrefabLibrary_AllAuthors", authorStack);
			// An empty Authors list is shown as All.
			allAuthors.Checked = !m_filter.Authors.Any();
			foreach (string author in authors)
			{
				SolbeTec.GUI.Gadgets.CheckBox cb = new SolbeTec.GUI.Gadgets.CheckBox(author);
				cb.StyleName = "ab_filtermenu_checkbox";
				cb.Checked = m_filter.Authors.Contains(author);
				cb.Tag = author;
				AddRowGadget(cb, authorStack);
				authorChecks.Add(cb);
				
				// Rebuilds the whole Authors list from every author box instead of adding or
				// removing just the one that changed, then checks All exactly when no box is
				// checked. For example, checking A and then B gives [A, B] with All cleared, and
				// unchecking both gives [] with All checked.
				cb.OnValueChanged.DoEveryTime(delegate(string _value)
				{
					List<string> checkedAuthors = new List<string>();
					foreach(SolbeTec.GUI.Gadgets.CheckBox acb in authorChecks)
					{
						if (acb.Checked)
						{
							checkedAuthors.Add((string)acb.Tag);
						}
					}
					m_filter.Authors = checkedAuthors;
					allAuthors.SetChecked(!authorChecks.Any(x => x.Checked));
				});
			}
			
			// 'All' checkbox last so it's updated when we click a category.
			allAuthors.OnValueChanged.DoEveryTime(delegate(string _value){
				// Checking All clears every author box and empties Authors. Trying to uncheck All
				// re-checks it, so it only goes off when an individual author is checked.
				if (allAuthors.Checked)
				{
					foreach(SolbeTec.GUI.Gadgets.CheckBox acb in authorChecks)
					{
						acb.SetChecked(false);
					}
					m_filter.Authors = new List<string>();
				}
				else
				{
					allAuthors.SetChecked(true);
				}
			});
			
			// Resource Types
			SolbeTec.GUI.Gadgets.CheckBox allTypesCheck = null;
			List<SolbeTec.GUI.Gadgets.CheckBox> typeChecks = null;
			m_typeHeader = new CollapseHeader("AssetBrowser_AssetType", m_stack, m_iwin);
			m_typeHeader.Expanded = true;
			SolbeTec.GUI.Gadgets.StackPanel typeStack = m_typeHeader.Stack;
			// Each type row is keyed by resDesc.type.Name, the same string stored in
			// m_filter.Types.
			List<IDEAssetData> resource_types = ResourcesHelper.GetPrimaryResourceTypes(true /* _includeDerived */);
			allTypesCheck = AddCheckBox("AssetBrowser_AllTypes", typeStack);
			allTypesCheck.Checked = !m_filter.Types.Any();
			typeChecks = new List<SolbeTec.GUI.Gadgets.CheckBox>(resource_types.Count);
			foreach (IDEAssetData resDesc in resource_types)
			{
				SolbeTec.GUI.Gadgets.CheckBox cb = new SolbeTec.GUI.Gadgets.CheckBox();
					cb.LocalisedLabel = resDesc.localisedName;
					cb.StyleName = "ab_filtermenu_checkbox";
					cb.Tag = resDesc.type.Name;
					cb.Checked = m_filter.Types.Contains(resDesc.type.Name);
				AddRowGadget(cb, typeStack);
				typeChecks.Add(cb);
				
				cb.OnValueChanged.DoEveryTime(	delegate(string _value){
						// Same pattern as the authors, except All is updated before the filter and
						// the checked names go through SetTypes as a HashSet.
						bool disableAll = typeChecks.Any(delegate(SolbeTec.GUI.Gadgets.CheckBox _cb){ return _cb.Checked; } );
						allTypesCheck.SetChecked(!disableAll);
						HashSet<string> newSet = new HashSet<string>();
						foreach(SolbeTec.GUI.Gadgets.CheckBox _cb in typeChecks)
						{
							if (_cb.Checked)
							{
								newSet.Add((string)_cb.Tag);
							}
						}
						m_filter.SetTypes(newSet);
					});
			}
			
			// 'All' checkbox last so it's updated when we click a category.
			allTypesCheck.OnValueChanged.DoEveryTime(delegate(string _value){
				if (allTypesCheck.Checked)
				{
					foreach(SolbeTec.GUI.Gadgets.CheckBox _cb in typeChecks)
					{
						_cb.SetChecked(false);
					}
					// With All checked, SetTypes receives null rather than an empty set.
					m_filter.SetTypes(null);
				}
				else
				{
					allTypesCheck.SetChecked(true);
				}
			});
			// Tags
			List<string> tags = TagsManager.AllTags.ToList();
			m_tagHeader = new CollapseHeader("AssetBrowser_Tags", m_stack, m_iwin);
			m_tagHeader.Expanded = true;
			SolbeTec.GUI.Gadgets.StackPanel tagStack = m_tagHeader.Stack;
			tags.Sort();
			List<SolbeTec.GUI.Gadgets.CheckBox> tagChecks = new List<SolbeTec.GUI.Gadgets.CheckBox>(tags.Count);
			// Tags have no All box. Every change rebuilds TagList from all the checked tag boxes,
			// so clearing them all leaves an empty list.
			foreach (string tag in tags)
			{
				SolbeTec.GUI.Gadgets.CheckBox cb = new SolbeTec.GUI.Gadgets.CheckBox(tag);
				cb.StyleName = "ab_filtermenu_checkbox";
				cb.Checked = m_filter.TagList.Contains(tag);
				cb.Tag = tag;
				AddRowGadget(cb, tagStack);
				tagChecks.Add(cb);
				
				cb.OnValueChanged.DoEveryTime(	delegate(string _value){
						List<string> TagNames = new List<string>();
						foreach(SolbeTec.GUI.Gadgets.CheckBox _cb in tagChecks)
						{
							if (_cb.Checked)
							{
								TagNames.Add((string)_cb.Tag);
							}
						}
						m_filter.TagList = TagNames;
					});
			}
			
			// Clears the type, author and single-option boxes by assigning Checked, then calls
			// ResetFilter last, so it runs after any writes made by the handlers. The sort pair,
			// the tag boxes and the All Authors box are not touched here.
			button.OnButtonClick.DoEveryTime(delegate()
			{
				allTypesCheck.Checked = true;
				foreach (SolbeTec.GUI.Gadgets.CheckBox _cb in typeChecks)
				{
					_cb.Checked = false;
				}
				foreach (SolbeTec.GUI.Gadgets.CheckBox _cb in authorChecks)
				{
					_cb.Checked = false;
				}
				recentPrefabsCheck.Checked = false;
				usedPrefabsCheck.Checked = false;
				usedCollectionsCheck.Checked = false;
				favouriteCheck.Checked = false;
				overriddenPrefabsCheck.Checked = false;
				filtersEffectsCheck.Checked = false;
				
				m_filter.ResetFilter();
			});
			
			main_panel.AddChildGadget(m_stack);
			
			// Lets code that holds only the window get back to this FilterMenu.
			m_window.Tag = this;
			m_window.UpdateLayout(false /*_updateclip*/, false /*_propagate*/);
			// The height is the window chrome (window height minus the visible client area) plus
			// the full stack content, plus 2 pixels for the borders. For example, a 300-pixel
			// window with a 260-pixel clip and 400 pixels of content gives 442.
			float target_height = m_window.Height.ToPixels(m_window) - main_panel.RelativeClipRect.h + m_stack.RelativeContentRect.h + 2 /* borders */;
			m_window.Height = new GUIMeasurement(target_height, eGUIMeasurementMode.eGUIMeasurementMode_Pixel);
			// The width is scaled by the DPI factor, so 210 becomes 315 pixels at a factor of 1.5.
			m_window.Width = new GUIMeasurement(kFilterMenuWidth*m_window.DPIPixelToScreenConversion, eGUIMeasurementMode.eGUIMeasurementMode_Pixel);
			// Keeps the height fitted after later layouts, such as when a header collapses or
			// expands.
			m_stack.OnPostLayoutUpdate.DoEveryTime(StackLayoutUpdate);
		}	
		
		/// <summary>
		/// Uses the same formula as the constructor, but only after a real update. It assigns and
		/// re-lays out only when the height changed, so an unchanged height does not start another
		/// layout.
		/// </summary>
		private void StackLayoutUpdate(bool _updated, SolbeTec.Core.Utils.rect _contentArea, SolbeTec.Core.Utils.rect _clipArea)
		{
			if (_updated)
			{
				GUIMeasurement desiredHeight = new GUIMeasurement(m_window.Height.ToPixels(m_window) - m_clientPanel.RelativeClipRect.h + m_stack.RelativeContentRect.h + 2, eGUIMeasurementMode.eGUIMeasurementMode_Pixel);
				
				if (desiredHeight.ToPixels(m_window) != m_window.Height.ToPixels(m_window))
				{
					m_window.Height = desiredHeight;
					m_window.UpdateLayout(false /*_updateclip*/, false /*_propagate*/);
				}
			}
		}
		
		/// <summary>
		/// Appends _g as the last child of _parent. Every row built by the helpers below goes
		/// through here.
		/// </summary>
		GUIBase AddRowGadget(GUIBase _g, GUIBase _parent)
		{
			_parent.AddChildGadget(_g);
			return _g;
		}
		
		void AddLabel(string _locCaption, GUIBase _parent)
		{
			SolbeTec.GUI.Gadgets.Label lbl = new SolbeTec.GUI.Gadgets.Label();
			lbl.LocalisationCaption = _locCaption;
			lbl.StyleName = "ab_filtermenu_label";
			AddRowGadget(lbl, _parent);
		}

		/// <summary>
		/// Separators always go into the top-level m_stack, never into a section's stack.
		/// </summary>
		void AddSeparator()
		{
			SolbeTec.GUI.Gadgets.HorizontalSeparator sep = new SolbeTec.GUI.Gadgets.HorizontalSeparator();
			sep.StyleName = "ab_filtermenu_separator";
			AddRowGadget(sep, m_stack);
		}

		/// <summary>
		/// Creates a checkbox labelled from a localisation key with the shared menu style and
		/// appends it to _parent. The caller sets its state and handlers.
		/// </summary>
		SolbeTec.GUI.Gadgets.CheckBox AddCheckBox(string _locCaption, GUIBase _parent)
		{
			SolbeTec.GUI.Gadgets.CheckBox cb = new SolbeTec.GUI.Gadgets.CheckBox();
			cb.LocalisedLabel = _locCaption;
			cb.StyleName = "ab_filtermenu_checkbox";
			AddRowGadget(cb, _parent);
			return cb;
		}
	}
}
