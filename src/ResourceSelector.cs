/*
 * Drives a two-pane resource picker. The left tree lists the selectable resources and included
 * files of a source project. The right tree shows only what is in a shared selection set, which
 * the add and remove buttons, double-clicks and drags change. Each change rebuilds the right tree
 * with the same builder as the left, so both keep their expanded folders. After construction,
 * SetSourceProject fills the left tree and Show displays the window and stores the callback. On OK
 * the user either picks a new project path, sees a warning for an empty selection, or goes through
 * a check of the selection against the open project, with a keep-or-replace dialog for clashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using static SolbeTec.Core.AllWindows.NodePropertiesWindow;
using Core.CoreOS.FileAPI;
using static SolbeTec.Core.AllWindows.AssetBrowser;


using System.IO;
using static SolbeTec.GUI.Gadgets.TreeView;
using SolbeTec.FileAPI;

namespace SolbeTec.Plugins.PrefabPlugin
{
	internal class ResourceSelector
	{
		/// <summary>
		/// Receives true when the selection is confirmed and false on cancel or window destruction;
		/// ReturnResult clears the stored callback after calling it, so it runs at most once per
		/// Show.
		/// </summary>
		public delegate void ResultCallback(bool bOK);

		private IWindowInterface m_windowMan;

		/// <summary>
		/// Set only by SetSourceProject; BuildTree reads it for both trees, so it must be set
		/// before any rebuild.
		/// </summary>
		private GMProject SourceProject { get; set; }

		private ResourceSelectorTreeView m_sourceTree;
		private ResourceSelectorTreeView m_destTree;

		private Button m_addButton;
		private Button m_addAllButton;
		private Button m_removeButton;
		private Button m_removeAllButton;
		private CheckBox m_newProjectCheckbox;

		/// <summary>
		/// Used as the suggested name when OK asks for a new project folder; the export constructor
		/// leaves it null.
		/// </summary>
		string m_packageName;

		private Window m_win;

		public Window Window { get { return m_win; } }			// Our public window

		private ResultCallback m_resultCallback;

		/// <summary>
		/// Optional gadgets from the layout that Initialise disables once and nothing touches
		/// afterwards.
		/// </summary>
		GUIBase m_leftOverlay;
		GUIBase m_rightOverlay;

		/// <summary>
		/// Holds whichever popup is open, a warning or the conflict dialog, so that only one exists
		/// at a time and closing the selector can close it too.
		/// </summary>
		private Window m_msgDialog;

		/// <summary>
		/// True for the layout-based constructor; conflict checks against the open project run only
		/// when this is set.
		/// </summary>
		private bool m_bImport;

		/// <summary>
		/// Copy of the selection taken when the new-project box is ticked and put back when it is
		/// cleared; null otherwise.
		/// </summary>
		private HashSet<ResourceBase> m_storedResourceSet;

		public List<ResourceBase> SelectedResources
		{
			// Returns a fresh list, so callers can't change the selection through it.
			get { return m_resourcesSet.ToList(); }
		}

		/// <summary>
		/// Holds the .yyp path chosen in the new-project dialog; stays null unless that dialog
		/// returns a path.
		/// </summary>
		public string NewProjectPath { get; private set; }

		/// <summary>
		/// Maps each node's Tag to its node during one BuildTree call so expansion can be restored;
		/// null between builds.
		/// </summary>
		private Dictionary<Object, TreeViewNode> m_nodeMap;
		/// <summary>
		/// Imported resources whose names clash with an existing resource of a different type; they
		/// get a numeric suffix in ResolveConflicts instead of a keep-or-replace choice.
		/// </summary>
		private List<ResourceBase> m_renameResources;
		/// <summary>
		/// The live selection shared by both trees; the destination tree is rebuilt from it, and
		/// ReturnResult sets it to null when the window finishes.
		/// </summary>
		public HashSet<ResourceBase> m_resourcesSet = new HashSet<ResourceBase>();

		/// <summary>
		/// Creates the import window from a named layout; if the layout yields no Window as its
		/// first gadget, nothing is wired and m_win stays null.
		/// </summary>
		public ResourceSelector(string _layout, IWindowInterface _windowMan, string _packageName)
		{
			m_windowMan = _windowMan;
			m_packageName = _packageName;
			
			m_bImport = true;

			List<IGadget> rootGadgets = _windowMan.CreateLayout(_layout);

			if (rootGadgets != null && rootGadgets.Count > 0)
			{
				Window win = rootGadgets[0] as Window;

				if (win != null)
				{
					Initialise(win);
				}
			}
		}

		/// <summary>
		/// Wraps an existing export window; the package selector argument is not stored and
		/// m_packageName stays null.
		/// </summary>
		public ResourceSelector(GUIBase _window, IWindowInterface _windowMan, string _noResourcesSelectedMsg, PackageSelector _packageSelector)
		{
			m_windowMan = _windowMan;
			m_bImport = false;

			// This is the export package window
			Initialise(_window, _noResourcesSelectedMsg);
		}

		/// <summary>
		/// Finds gadgets by name and hooks up events. Both trees and the add and remove buttons are
		/// used without null checks; add-all, remove-all, OK, cancel, the checkbox and the overlays
		/// may be absent.
		/// </summary>
		private void Initialise(GUIBase _window, string _noResourcesSelectedMsg = null)
		{
			m_win = _window as Window;

			m_sourceTree = _window.FindGadget<ResourceSelectorTreeView>("source_treeview");
			m_destTree = _window.FindGadget<ResourceSelectorTreeView>("dest_treeview");
			m_addButton = _window.FindGadget<Button>("button_add");
			m_removeButton = _window.FindGadget<Button>("button_remove");
			m_addAllButton = _window.FindGadget<Button>("button_add_all");
			m_removeAllButton = _window.FindGadget<Button>("button_remove_all");

			Button okButton = _window.FindGadget<Button>("ok_button");
			Button cancelButton = _window.FindGadget<Button>("cancel_button");

			m_addButton.OnButtonClick.DoEveryTime(AddResourceClick);
			m_removeButton.OnButtonClick.DoEveryTime(RemoveResourceClick);

			if (m_addAllButton != null)
			{
				m_addAllButton.OnButtonClick.DoEveryTime(AddAllClick);
			}

			if (m_removeAllButton != null)
			{
				m_removeAllButton.OnButtonClick.DoEveryTime(RemoveAllClick);
			}

			m_sourceTree.AcceptDraggedNodes = true;

			// Nodes dragged from the destination into the source run RemoveResourceClick, and the
			// reverse below runs AddResourceClick, so dragging and the buttons share one path.
			m_sourceTree.InitDragDrop(m_destTree, RemoveResourceClick);

			// Selecting in one tree clears the other tree's selection, so only the tree last
			// clicked keeps a selection and UpdateButtonStates enables the matching button.
			m_sourceTree.OnSelectedNodesChanged.DoEveryTime((List<TreeViewNode> _selectedNodes) =>
				{
					m_destTree.SelectedNode = null;
					m_destTree.SelectedNodes.Clear();
					m_destTree.RequireRender = true;
					UpdateButtonStates();
				}
			);

			m_destTree.AcceptDraggedNodes = true;

			m_destTree.InitDragDrop(m_sourceTree, AddResourceClick);

			m_destTree.OnSelectedNodesChanged.DoEveryTime((List<TreeViewNode> _selectedNodes) =>
				{
					m_sourceTree.SelectedNode = null;
					m_sourceTree.SelectedNodes.Clear();
					m_sourceTree.RequireRender = true;
					UpdateButtonStates();
				}
			);

			if (okButton != null)
			{
				okButton.OnButtonClick.DoEveryTime(() =>
				{
					bool hasResources = m_resourcesSet.Count > 0;

					// The checkbox field is read at click time; it is looked up further down in
					// Initialise, after this handler is registered, so it is set by then.
					if (m_newProjectCheckbox != null && m_newProjectCheckbox.Checked)
					{
						// If the save dialog is cancelled the callback gets null, the selector
						// stays open and no result is reported.
						SelectNewProject(m_packageName, (string _newProjectPath) =>
						{
							if (_newProjectPath != null)
							{
								NewProjectPath = _newProjectPath;
								ReturnResult(true);
							}
						}
						);
					}
					else if (_noResourcesSelectedMsg != null && !hasResources)
					{
						// Only the export constructor passes this message, so the import path
						// never stops here on an empty selection.
						ShowMessage(_noResourcesSelectedMsg);
					}
					else if (CheckResourceNameConflicts())
					{
						// Reached when there were no clashes, or only type clashes that were
						// already renamed; when clashes open the dialog, that dialog reports the
						// result itself.
						ReturnResult(true);
					}

				});
			}

			if (cancelButton != null)
			{
				cancelButton.OnButtonClick.DoEveryTime(() =>
				{
					ReturnResult(false);
				});
			}

			// Closing the window by any route reports false, but ReturnResult calls the callback
			// only while one is still stored, so a window that already reported true does not
			// report again.
			_window.OnDestroyed.DoEveryTime((GUIBase _g) =>
			{
				if (m_msgDialog != null)
				{
					m_msgDialog.Close(eWindowCloseReason.SCRIPTED);
				}

				ReturnResult(false);
			});

			m_newProjectCheckbox = _window.FindGadget<CheckBox>("new_project_checkbox");

			m_leftOverlay = _window.FindGadget("left_overlay");
			m_rightOverlay = _window.FindGadget("right_overlay");

			if (m_leftOverlay != null)
			{
				m_leftOverlay.RequestDisabled = true;
			}

			if (m_rightOverlay != null)
			{
				m_rightOverlay.RequestDisabled = true;
			}

			if (m_newProjectCheckbox != null)
			{
				m_newProjectCheckbox.OnUpdated.DoEveryTime(NewProjectCheckUpdated);
			}
	
			// Sets the starting enabled state while both trees are still empty.
			UpdateButtonStates();
		}

		/// <summary>
		/// Fills the source tree with no filter; a double-click there adds the selection.
		/// </summary>
		public void SetSourceProject(GMProject _project)
		{
			SourceProject = _project;

			BuildTree(m_sourceTree, null, AddResourceClick);

			// If no current project then just default to new project
			if (m_newProjectCheckbox != null && ProjectManager.Current == null)
			{
				m_newProjectCheckbox.Checked = true;
				// Deactivating the box keeps the user from leaving new-project mode.
				m_newProjectCheckbox.Deactivated = true;
			}
		}

		private void UpdateButtonStates()
		{
			bool newProjectChecked = (m_newProjectCheckbox != null && m_newProjectCheckbox.Checked);

			// Each button is disabled while new-project mode is on, or when its tree has no
			// selection (add, remove) or no nodes at all (add all, remove all).
			m_addButton.Deactivated = newProjectChecked || m_sourceTree.SelectedNodes == null || !m_sourceTree.SelectedNodes.Any();
			m_addAllButton?.Deactivated = newProjectChecked || m_sourceTree.Nodes == null || !m_sourceTree.Nodes.Any();
			m_removeButton.Deactivated = newProjectChecked || m_destTree.SelectedNodes == null || !m_destTree.SelectedNodes.Any();
			m_removeAllButton?.Deactivated = newProjectChecked || m_destTree.Nodes == null || !m_destTree.Nodes.Any();
		}

		/// <summary>
		/// Ticking the box stashes the current selection, selects everything and turns off
		/// dragging; unticking restores the stash, so a manual choice survives a trip through
		/// new-project mode.
		/// </summary>
		private void NewProjectCheckUpdated(bool _bChecked)
		{
			UpdateButtonStates();

			m_sourceTree.AcceptDraggedNodes = !_bChecked;
			m_destTree.AcceptDraggedNodes = !_bChecked;

			if (_bChecked)
			{
				// Stash the current resource set
				m_storedResourceSet = new HashSet<ResourceBase>(m_resourcesSet);

				// AddAllClick has no checkbox guard, unlike AddResourceClick, so it still fills
				// the set while the box is ticked.
				AddAllClick();
			}
			else
			{
				if (m_storedResourceSet != null)
				{
					// Reassigns the field to the stashed set itself rather than copying its
					// contents.
					m_resourcesSet = m_storedResourceSet;

					m_storedResourceSet = null;

					RebuildDestTree();
				}
			}
		}

		/// <summary>
		/// Replaces any existing popup, so repeated OK clicks never stack warnings.
		/// </summary>
		private void ShowMessage(string _msg)
		{
			if (m_msgDialog != null)
			{
				m_msgDialog.Close(eWindowCloseReason.SCRIPTED);
			}

			m_msgDialog = MessageDialog.ShowWarning("Dialog_Error", _msg);
		}

		/// <summary>
		/// Reports the result, closes the window and any popup, then sets the selection to null.
		/// The callback runs before that, so SelectedResources read inside it still sees the
		/// selection.
		/// </summary>
		private void ReturnResult(bool _bResult)
		{
			if (m_resultCallback != null)
			{
				m_resultCallback(_bResult);
				m_resultCallback = null;
			}

			if (m_win != null)
			{
				m_win.Close(eWindowCloseReason.SCRIPTED);
				m_win = null;
			}

			OnClose();

			m_resourcesSet = null;
		}

		public void OnClose()
		{
			if (m_msgDialog != null)
			{
				m_msgDialog.Close(eWindowCloseReason.SCRIPTED);
				m_msgDialog = null;
			}
		}

		/// <summary>
		/// Adds and focuses the window and stores the callback; a second call replaces the
		/// callback.
		/// </summary>
		public Window Show(ResultCallback _result)
		{
			m_windowMan.AddWindow(m_win, false, false);

			m_windowMan.SetFocus(m_win, true);

			m_resultCallback = _result;

			return m_win;
		}

		/// <summary>
		/// Puts every selected source node and its whole subtree into the set, then adds each
		/// resource ancestor below the project so the destination tree can show the folders leading
		/// to it. For example, selecting a sprite in folder A/B adds the sprite, B and A.
		/// </summary>
		private void AddResourceClick()
		{
			// We can't add or remove resources if new project is checked
			if (m_newProjectCheckbox != null && m_newProjectCheckbox.Checked)
			{
				return;
			}

			List<TreeViewNode> nodes = m_sourceTree.SelectedNodes;

			// Skips the rebuild when nothing is selected.
			if (!nodes.Any())
			{
				return;
			}

			foreach (TreeViewNode selectedNode in nodes)
			{
				// Add the node and everything beneath it
				VisitNodes(selectedNode, (TreeViewNode _node) =>
				{
					ResourceBase res = _node.Tag as ResourceBase;

					if (res != null)
					{
						m_resourcesSet.Add(res);
					}
				});
				
				// Also add ancestors
				ResourceBase parentRes = (selectedNode.Tag as ResourceBase)?.parent;
				// Walks up until the project or a null parent, so the project itself is never put
				// in the set.
				while (parentRes != null && !(parentRes is GMProject))
				{
					m_resourcesSet.Add(parentRes);
					parentRes = parentRes.parent;
				}
			}

			RebuildDestTree();
		}

		/// <summary>
		/// Removes each selected destination node and its subtree from the set; ancestors stay in
		/// the set, but BuildTree hides folders left with nothing to show.
		/// </summary>
		private void RemoveResourceClick()
		{
			// We can't add or remove resources if new project is checked 
			if (m_newProjectCheckbox != null && m_newProjectCheckbox.Checked)
			{
				return;
			}

			List<TreeViewNode> nodes = m_destTree.SelectedNodes;

			// The count comparison skips the rebuild when no selected node carried a resource that
			// was in the set.
			int oldCount = m_resourcesSet.Count;

			foreach (TreeViewNode selectedNode in nodes)
			{
				// Remove the node and everything beneath it
				VisitNodes(selectedNode, (TreeViewNode _node) =>
				{
					ResourceBase res = _node.Tag as ResourceBase;

					if (res != null)
					{
						m_resourcesSet.Remove(res);
					}
				});
			}

			if (m_resourcesSet.Count != oldCount)
			{
				RebuildDestTree();
			}
		}

		/// <summary>
		/// Has no checkbox guard, but its button is disabled in new-project mode.
		/// </summary>
		private void RemoveAllClick()
		{
			m_resourcesSet.Clear();

			RebuildDestTree();
		}
				
		/// <summary>
		/// Walks the whole source tree, so it adds exactly what BuildTree put there, folders
		/// included.
		/// </summary>
		private void AddAllClick()
		{
			// Just visit all nodes in the source tree
			VisitNodes(m_sourceTree.RootNode, delegate(TreeViewNode _node)
				{
					ResourceBase res = _node.Tag as ResourceBase;

					if (res != null)
					{
						m_resourcesSet.Add(res);
					}
				});
			
			RebuildDestTree();
		}

		/// <summary>
		/// Rebuilds the destination from the set, tells the source tree which resources are already
		/// added, and clears the destination selection because its old nodes are gone.
		/// </summary>
		public void RebuildDestTree()
		{
			BuildTree(m_destTree, m_resourcesSet, RemoveResourceClick);

			m_sourceTree.SetAddedResources(m_resourcesSet);
			
			m_destTree.ClearSelectedNodes();

			UpdateButtonStates();
		}

		/// <summary>
		/// Serves both trees: with a null filter it lists everything selectable in the source
		/// project, otherwise only what is in the filter. It records the tags of expanded nodes,
		/// removes the top-level nodes, regenerates them, then expands new nodes with matching
		/// tags. Expansion therefore survives a rebuild whenever a tag is the same resource or
		/// folder path string.
		/// </summary>
		private void BuildTree(ResourceSelectorTreeView _tree, HashSet<ResourceBase> _filterMap, System.Action _onDoubleClick)
		{
			List<object> expandedNodes = new List<object>();
			// Store current state
			VisitNodes(_tree.RootNode, (TreeViewNode _node) =>
				{
					if (_node.Expanded && _node.Tag != null)
					{
						expandedNodes.Add(_node.Tag);
					}
				}
			);

			// Clear all nodes from the tree
			foreach (TreeViewNode node in new List<TreeViewNode>(_tree.RootNode.Nodes))
			{
				// Iterates over a copy of the child list because RemoveNode changes it.
				_tree.RemoveNode(node);
			}

			m_nodeMap = new Dictionary<Object, TreeViewNode>();
			
			// Source tree is the contents of the source project

			IEnumerable<ResourceBase> orderedResourceList = SourceProject.GetResources(ContainerSorting.AtoZFoldersFirst);

			// UI layers of the first room UI resource, if any, are appended after the sorted
			// resources, ordered by name.
			List<ResourceBase> uiLayerList = SourceProject.GetResourcesByType<GMRoomUI>();
			GMRoomUI uiIdAsRUI = uiLayerList?.FirstOrDefault() as GMRoomUI;

			if (uiIdAsRUI != null)
			{
				var uiLayers = uiIdAsRUI.GetUILayers()
					.OrderBy(_uiLayer => _uiLayer.name);

				orderedResourceList = orderedResourceList.Concat(uiLayers);
			}

			foreach (ResourceBase resId in orderedResourceList)
			{
				// Folders always pass here and AddNodes drops them later if nothing inside is
				// kept; other resources must be prefab selectable.
				if (!(resId is GMFolder))
				{
					IAmPrefabbable asPrefabbable = resId as IAmPrefabbable;

					if (asPrefabbable == null || !asPrefabbable.isPrefabSelectable)
					{
						continue;
					}
				}

				AddNodes(_tree, resId, _filterMap, _tree.RootNode, _onDoubleClick);
			}

			// Add any included files in there...
			var incFiles = SourceProject.IncludedFiles;

			if (incFiles.Any())
			{
				AddIncludedFileNodes(_tree, incFiles.ToList(), _filterMap, _onDoubleClick);
			}

			// Restore state
			// We can efficiently do this using a dictionary and storing Tag and Node
			foreach (Object tag in expandedNodes)
			{
				TreeViewNode node = null;

				// Not all nodes are going to be stored - if a resource isn't added then it's out of the map 
				if (m_nodeMap.TryGetValue(tag, out node))
				{
					node.Expand();
				}
			}

			// Cleared so the map is not held between builds.
			m_nodeMap = null;

			UpdateButtonStates();
		}

		/// <summary>
		/// Groups the included files into an IFNode tree of folders taken from each file's
		/// reference path, then turns it into tree view nodes. For example, a reference path
		/// root/a/b gives folder keys "a" and "a/b", each created once and shared by later files in
		/// the same folder.
		/// </summary>
		private void AddIncludedFileNodes(ResourceSelectorTreeView _tree, List<GMIncludedFile> _incFiles, HashSet<ResourceBase> _filterMap, System.Action _onDoubleClick)
		{
			string folderIcon = IDEAssetData.GetData<GMFolder>().fontIcon;

			// Placeholder root; only its children become tree nodes.
			IFNode startNode = new IFNode("Included Files", null, string.Empty);

			var folderNodes = new Dictionary<string, IFNode>();

			foreach (GMIncludedFile incFile in _incFiles)
			{
				if (_filterMap == null || _filterMap.Contains(incFile))
				{
					IFNode addToNode = startNode;

					string[] refpath = FileIO.ResourceReferencePath(incFile.filePath).Split('/');

					string folderPath = string.Empty;
					// Starts at 1 to drop the first path segment, so folders sit directly under
					// the Included Files node.
					for (int folder = 1; folder < refpath.Length; folder++)
					{
						folderPath += refpath[folder];

						IFNode folderNode;
						if (!folderNodes.TryGetValue(folderPath, out folderNode))
						{
							folderNode = new IFNode(refpath[folder], null, folderPath);

							folderNodes[folderPath] = folderNode;
							addToNode.AddChildNode(folderNode);
						}

						addToNode = folderNode;
						// The separator is appended after the lookup, so nested keys read like
						// "a/b".
						folderPath += "/";
					}

					if (addToNode != null)
					{
						if (_filterMap == null || _filterMap.Contains(incFile))
						{
							var newNode = new IFNode( incFile.name, incFile, null);

							addToNode.AddChildNode(newNode);
						}
					}
				}
			}

			// Build starting from startNode, if we have anything
			if (startNode.children.Any())
			{
				// The root node is created only when at least one file passed the filter.
				TreeViewNode rootNode = MakeNode(Language.GetString("AssetBrowser_IncludedFiles"), folderIcon, _onDoubleClick);

				// A fixed string tag lets this root's expansion survive rebuilds; the folders
				// beneath use their path strings the same way.
				rootNode.Tag = "{Included Files Root}";

				// Inserting at index 0 puts the included files above the resources.
				_tree.AddNode(rootNode, _tree.RootNode, 0);
				m_nodeMap[rootNode.Tag] = rootNode;

				BuildIncFileTree(startNode, _tree, rootNode, _onDoubleClick);
			}
		}

		/// <summary>
		/// Folders have a null resource, and false orders before true, so folders come before
		/// files; each group is then ordered by name.
		/// </summary>
		private IEnumerable<IFNode> IncFileNodeSort(List<IFNode> _in)
		{
			return _in.OrderBy(_node => _node.resourceId != null).ThenBy(_node => _node.name);
		}

		/// <summary>
		/// Depth-first recursion that turns each IFNode child into a tree view node, tagging
		/// folders with their path and files with their resource, and registering each one in
		/// m_nodeMap.
		/// </summary>
		private void BuildIncFileTree(IFNode _node, ResourceSelectorTreeView _tree, TreeViewNode _parentNode, System.Action _onDoubleClick)
		{
			foreach (IFNode node in IncFileNodeSort(_node.children))
			{
				var icon = node.resourceId == null ? IDEAssetData.GetData<GMFolder>().fontIcon : ResourcesHelper.GetResourceIcon(node.resourceId);

				TreeViewNode tvnode = MakeNode(node.name, icon, _onDoubleClick);

				tvnode.Tag = node.resourceId == null ? node.folderPath : (object)node.resourceId;

				m_nodeMap[tvnode.Tag] = tvnode;

				_tree.AddNode(tvnode, _parentNode);

				BuildIncFileTree(node, _tree, tvnode, _onDoubleClick);
			}
		}

		/// <summary>
		/// Builds a node whose content is an icon beside a label, with the inner gadgets set not to
		/// handle mouse events; a non-null action is wired to left double-click.
		/// </summary>
		private TreeViewNode MakeNode(string _label, string _iconPath, System.Action _onDoubleClick)
		{
			var folderPanel = new StackPanel(string.Empty, "asset_node_style")
			{
				ResizeMode = eStackPanelResizeMode.NONE,
				HandleMouseEvents = false
			};
			var label = new Label(_label)
			{
				StyleName = "resource_label",
				HandleMouseEvents = false,
				LayoutID = m_sourceTree.LabelLayoutId
			};
			var folderIcon = new Image
			{
				StyleName = "resource_selector_icon",
				FontImagePath = _iconPath,
				MarginTop = new GUIMeasurement(2f),
				HandleMouseEvents = false
			};

			folderPanel.AddChildGadget(folderIcon);
			folderPanel.AddChildGadget(label);

			var node = new TreeViewNode(folderPanel);

			if (_onDoubleClick != null)
			{
				node.OnMouseLeftDoubleClick.DoEveryTime(delegate (float _x, float _y, eMouseButtons _buttons)
				                                        {
					                                        _onDoubleClick();
				                                        });
			}

			return node;
		}

		// Return true if we have made nodes
		private bool AddNodes(ResourceSelectorTreeView _tree, ResourceBase _resId, HashSet<ResourceBase> _filterMap, TreeViewNode _parentNode, System.Action _onDoubleClick)
		{
			// A non-folder counts as made only if it passes the filter; a folder counts only if
			// some child made a node, so empty or fully filtered folders produce nothing. For
			// example, with a filter holding folder F and one sprite in it, F's children shrink to
			// that sprite, the call returns true and F is added with the sprite beneath it.
			bool madeNodes = false;

			GMFolder folder = _resId as GMFolder;

			IEnumerable<ResourceBase> childResIds = null;

			if (folder != null)
			{
				childResIds = folder.GetResources(ContainerSorting.AtoZFoldersFirst);

				// Wave through any nodes that are in the filter map
				if (_filterMap != null)
				{
					// A child folder must be in the filter to be descended into, which is why
					// adding a resource also adds its ancestors.
					childResIds = childResIds.Where(_res => _filterMap.Contains(_res));
				}
			}
			else
			{
				if (_filterMap != null && !_filterMap.Contains(_resId))
				{
					return false;
				}

				madeNodes = true;
			}

			// A leaf has null children and always gets here; a folder with no remaining children
			// builds no node.
			if (childResIds == null || childResIds.Any())
			{
				string name = _resId.name;

				var icon = ResourcesHelper.GetResourceIcon(_resId);

				TreeViewNode node = MakeNode(name, icon, _onDoubleClick);

				if (childResIds != null)
				{
					foreach (ResourceBase childResId in childResIds)
					{
						madeNodes |= AddNodes(_tree, childResId, _filterMap, node, _onDoubleClick);
					}
				}

				if (madeNodes)
				{
					// Add after children are added in, so empty folders are removed
					_tree.AddNode(node, _parentNode);

					// The tag is set only on kept nodes, so only they enter the expansion map.
					node.Tag = _resId;

					// Add for restoring expansion state
					m_nodeMap[node.Tag] = node;
				}
				else
				{
					// The node of an empty folder was never attached, so it is destroyed here.
					node.Destroy();
				}
			}

			return madeNodes;
		}

		/// <summary>
		/// Collects every resource node in the source tree, not the selection, and asks the source
		/// project to build an export project from them.
		/// </summary>
		public GMProject GetExportProject()
		{
			HashSet<ResourceBase> resourcesSet = new HashSet<ResourceBase>();

			VisitNodes(m_sourceTree.RootNode, delegate(TreeViewNode _node)
			{
				ResourceBase resId = _node.Tag as ResourceBase;

				if (resId != null)
				{
					resourcesSet.Add(resId);
				}
			});

			return SourceProject.MakeExportProject(resourcesSet);
		}

		/// <summary>
		/// Returns whether anything is selected, showing the message only when one is given and the
		/// set is empty.
		/// </summary>
		public bool ValidateResources(string _noResourcesMsg)
		{
			bool resourcesSelected = m_resourcesSet.Any();
			
			if (!string.IsNullOrEmpty(_noResourcesMsg) && !resourcesSelected)
			{
				ShowMessage(_noResourcesMsg);
			}

			return resourcesSelected;
		}
		/// <summary>
		/// Drops characters that the path helper reports as invalid in file names, then lists the
		/// top level of the directory. While any entry matches the name ignoring case, it bumps a
		/// suffix and rescans. For example, with "Pkg" and "Pkg_2" present, "Pkg" becomes "Pkg_2",
		/// the rescan matches that, and the result is "Pkg_3".
		/// </summary>
		private static string GetProjectSaveName(string _projectDir, string _candidateName)
		{
			// append characters if the project name already exists and remove invalid filename characters
			string baseName = _candidateName;

			var invalidChars = EvdaRenPath.GetInvalidFileNameChars();
	
			StringBuilder sb = new StringBuilder();
			foreach (char c in baseName)
			{
				if (!invalidChars.Contains(c))
				{
					sb.Append(c);
				}
			}

			baseName = sb.ToString();

			string projectName = baseName;

			// The wait call blocks until the listing is done, so projectName is final when
			// returned; the second callback does nothing, which leaves the cleaned name as it is.
			FileSystem.GetDirectoryEntries(_projectDir, "*", SearchOption.TopDirectoryOnly, (object _result, object _userData) =>
			{
				string[] findResults = _result as string[];

				int append = 1;
				for (int i = 0; i < findResults.Length; i++)
				{
					if (EvdaRenPath.GetFileName(findResults[i]).Equals(projectName, StringComparison.OrdinalIgnoreCase))
					{
						append++;
						projectName = string.Format("{0}_{1}", baseName, append);
						// Setting i to -1 restarts the scan at 0 after the increment, since an
						// earlier entry may match the new name.
						i = -1;
					}
				}
			},
			(_result, _message, _userData) =>
			{
			},
			null).wait();

			return projectName;
		}

		/// <summary>
		/// Suggests an unused name in the projects directory, opens a save dialog and turns the
		/// chosen path into folder/name/name.yyp. For example, choosing Projects/Pkg or
		/// Projects/Pkg.yyp both give Projects/Pkg/Pkg.yyp. The current project is closed before
		/// the callback gets the path; cancelling passes null.
		/// </summary>
		public static void SelectNewProject(string _packageName, Action<string> _callback)
		{
			// For new projects, the package contents will go into a subdir under the one we select. So we first determine the new project name
			// and directory by finding an unused one. Return the path to the new project

			var projectDir = MacroExpansion.Expand("${my_projects_directory}");
			var projectName = GetProjectSaveName(projectDir, _packageName);

			ISaveFileDialog sfd = FileSystem.SaveFileDialog();
			sfd.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilter_ProjectName"), "*.*"));

			sfd.InitialDirectory = projectDir;
			sfd.FileName = projectName;

			sfd.ShowDialog((object _result, object _userData) =>
			{	// Completed
				string fullPath = _result as string;		// this the full detail path including filename, extension and project folder name

				// The ToLower call makes the extension test case-insensitive.
				string	projectFileName = fullPath.ToLower().EndsWith(".yyp")
					?	EvdaRenPath.GetFileNameWithoutExtension(fullPath)
					:	EvdaRenPath.GetFileName(fullPath);

				string folder = EvdaRenPath.Combine(EvdaRenPath.GetDirectoryName(fullPath),projectFileName);

				string fileName = EvdaRenPath.Combine(folder, projectFileName + ".yyp");

				// Close the current project before handing back the new path
				SolbeTec.IDE.CloseProject(() => { _callback(fileName); }, true);
			},
			(_result, _message, _userData) =>
			{	// Cancelled
				_callback(null);
			});
		}

		/// <summary>
		/// Returns true when OK may finish at once. Non-folder resources with the same name and
		/// exact type, and included files with equal reference path and name, become
		/// keep-or-replace conflicts. Same-name resources of another type are queued for renaming.
		/// Any conflict opens the dialog and returns false; if only renames are queued, they are
		/// applied here.
		/// </summary>
		private bool CheckResourceNameConflicts()
		{
			// Only interested in actual imports
			if (!m_bImport)
			{
				return true;
			}

			GMProject proj = ProjectManager.Current;

			// No current project? new project then? bizarre
			if (proj == null)
			{
				return true;
			}

			List<ConflictInfo> conflictResources = new List<ConflictInfo>();

			m_renameResources = new List<ResourceBase>();

			var importIncFiles = new List<GMIncludedFile>();

			// Find conflicting names for the GamemakerResources. Also check for same names and different types, as we can't import those
			foreach (ResourceBase resId in m_resourcesSet)
			{
				ResourceBase importRes = resId;

				if (importRes != null && !(importRes is GMFolder))
				{
					if (importRes is GMIncludedFile)
					{
						importIncFiles.Add(importRes as GMIncludedFile);
					}
					else
					{
						ResourceBase projectRes = proj.FindResourceByName(importRes.name);

						if (projectRes != null)
						{
							// Exact runtime types are compared, so a subclass counts as a
							// different type.
							if (projectRes.GetType() == importRes.GetType())
							{
								conflictResources.Add(new ConflictInfo(projectRes, resId));
							}
							else
							{
								m_renameResources.Add(resId);
							}
						}
					}
				}
			}

			// Have to search separately for conflicts in included files
			if (importIncFiles.Any())
			{
				var existingIncFiles = new Dictionary<string, GMIncludedFile>();

				foreach (var incFile in proj.IncludedFiles)
				{
					// Keys join the reference path and file name; a later existing file with the
					// same key overwrites an earlier one.
					var path = FileIO.ResourceReferencePath(incFile.filePath) + "/" + incFile.name;

					existingIncFiles[path] = incFile;
				}

				foreach (var incFile in importIncFiles)
				{
					var path = FileIO.ResourceReferencePath(incFile.filePath) + "/" + incFile.name;

					GMIncludedFile existingFile = null;
					if (existingIncFiles.TryGetValue(path, out existingFile))
					{
						conflictResources.Add(new ConflictInfo(existingFile, incFile));
					}
				}

			}

			if (conflictResources.Any())
			{
				ShowConflictDialog(conflictResources);
				return false;
			}
			else if(m_renameResources.Any())
			{
				ResolveConflicts(null);
			}

			return true;
		}

		/// <summary>
		/// Adds one row per conflict, all set to replace at first, with buttons that set every row
		/// to keep or to replace. Import resolves the rows and reports true; cancel only closes the
		/// dialog and leaves the selector open.
		/// </summary>
		private void ShowConflictDialog(List<ConflictInfo> _conflictResources)
		{
			List<IGadget> rootGadgets = m_windowMan.CreateLayout("ImportConflictDialog");

			Window win = rootGadgets[0] as Window;

			if (m_msgDialog != null)
			{
				m_msgDialog.Close(eWindowCloseReason.SCRIPTED);
			}

			// Registered as the current popup, so closing the selector closes it too.
			m_msgDialog = win;

			Button keepAllButton = win.FindGadget<Button>("button_keep_all");
			Button replaceAllButton = win.FindGadget<Button>("button_replace_all");
			Button cancelButton = win.FindGadget<Button>("button_cancel");
			Button importButton = win.FindGadget<Button>("button_import");

			StackPanel stack = win.FindGadget<StackPanel>("res_stack");

			foreach (var conflictRes in _conflictResources)
			{
				var item = new ConflictItem(conflictRes.existingResId, conflictRes.importResId);
				stack.AddChildGadget(item);
			}

			System.Action<bool> keepReplaceAll = (bool _bKeep) =>
			{
				foreach (GUIBase g in stack.StackedGadgets)
				{
					ConflictItem item = g as ConflictItem;

					if (item != null)
					{
						item.SetKeepReplace(_bKeep);
					}
				}
			};

			keepAllButton.OnButtonClick.DoEveryTime(() =>
				{
					keepReplaceAll(true);
				});

			replaceAllButton.OnButtonClick.DoEveryTime(() =>
				{
					keepReplaceAll(false);
				});

			// Kick things off with replaceAll selected
			keepReplaceAll(false);

			cancelButton.OnButtonClick.DoEveryTime(() =>
				{
					win.Close(eWindowCloseReason.SCRIPTED);
				});

			importButton.OnButtonClick.DoEveryTime(() =>
				{
					// Only ConflictItem rows are gathered; any other gadget in the stack is
					// ignored.
					List<ConflictItem> conflictItems = new List<ConflictItem>(from _g in stack.StackedGadgets where (_g as ConflictItem) != null select _g as ConflictItem);

					ResolveConflicts(conflictItems);

					ReturnResult(true);
				});

			m_windowMan.AddWindow(win, false, false);
			m_windowMan.SetFocus(win, true);

			// Clears the popup field only if this dialog is still the current one, so a newer
			// popup stays tracked.
			win.OnDestroyed.DoEveryTime((GUIBase _g) =>
				{
					if (_g == m_msgDialog)
					{
						m_msgDialog = null;
					}
				});
		}

		/// <summary>
		/// Kept rows drop the imported resource from the selection. Replaced rows point references
		/// from other files at the imported resource, then remove the existing one from the
		/// project. Type clashes are renamed last. With null, only the renames run.
		/// </summary>
		private void ResolveConflicts(List<ConflictItem> _conflictItems)
		{
			if (_conflictItems != null)
			{
				// Remove those that we want to keep
				List<ConflictItem> replaceConflicts = new List<ConflictItem>();
				foreach (ConflictItem item in _conflictItems)
				{
					if (item.KeepExisting)
					{
						m_resourcesSet.Remove(item.importResId);
					}
					else
					{
						replaceConflicts.Add(item);
					}
				}

				// Replace those we should replace
				foreach (ConflictItem item in replaceConflicts)
				{
					// Redirect references held outside the existing resource's own file
					foreach (ResourceBase res in item.existingResId.references.ToList())
					{
						// The loop runs over a copy of the reference list, so changes to that list
						// during the loop do not affect it.
						if (res != null && res.GetHostedFilePath() != item.existingResId.GetHostedFilePath())
						{
							res.ChangeReferences(item.existingResId, item.importResId);
						}
					}

					item.existingResId.RemoveResourceFromProject();
				}
			}

			if (m_renameResources != null)
			{
				foreach (ResourceBase res in m_renameResources)
				{
					RenameResource(res);
				}

				// Cleared so that a later resolve does not rename the same resources again.
				m_renameResources = null;
			}
		}

		/// <summary>
		/// Renames the resource itself in place, appending the lowest number from 1 that gives a
		/// name unused in the current project. For example, if Spr clashes and Spr1 is taken, it
		/// becomes Spr2.
		/// </summary>
		private void RenameResource(ResourceBase _resId)
		{
			ResourceBase resId = _resId;

			if (resId == null)
			{
				return;
			}

			int appendNum = 1;
			bool conflictResolved = false;

			string newName;

			do
			{
				newName = resId.name + appendNum.ToString();

				if (ProjectManager.Current.FindResourceByName(newName) == null)
				{
					conflictResolved = true;
				}

				appendNum ++;

			} while (!conflictResolved);

			resId.name = newName;
		}

		private void VisitPackageContents(TreeViewNode _node)
		{
			ResourceBase node = _node.Tag as ResourceBase;

			if (node != null)
			{
				m_resourcesSet.Add(node);
			}
		}

		/// <summary>
		/// Plain tree used while grouping included files: folders have a null resource and a path,
		/// and files have a resource and a null path.
		/// </summary>
		class IFNode
		{
			public string name;
			public ResourceBase resourceId;
			public string folderPath;
			public List<IFNode> children = new List<IFNode>();

			public IFNode(string _name, ResourceBase _resId, string _folderPath)
			{
				name = _name;
				resourceId = _resId;
				folderPath = _folderPath;
			}

			public void AddChildNode(IFNode _child)
			{
				children.Add(_child);
			}
		}

		/// <summary>
		/// Pairs an existing project resource with the imported one that clashes with it.
		/// </summary>
		private class ConflictInfo
		{
			public ResourceBase existingResId;
			public ResourceBase importResId;

			public ConflictInfo(ResourceBase _existingId, ResourceBase _importId)
			{
				existingResId = _existingId;
				importResId = _importId;
			}
		}

		/// <summary>
		/// One dialog row with a replace box, a keep box and a label showing the imported item's
		/// path; updating either box sets the other to the opposite value.
		/// </summary>
		private class ConflictItem : Grid
		{
			public ResourceBase existingResId;
			public ResourceBase importResId;
			public string pathName;
			public CheckBox keepCheck;
			public CheckBox replaceCheck;
			Label resLabel;

			public void SetKeepReplace(bool _bKeep)
			{
				keepCheck.SetChecked(_bKeep);
				replaceCheck.SetChecked(!_bKeep);
			}

			public bool KeepExisting
			{
				get
				{
					// Replace is the default the dialog sets, so a row is kept only when its keep
					// box is checked.
					return keepCheck.Checked;
				}
			}

			public ConflictItem(ResourceBase _existingResId, ResourceBase _importResId)
			{
				this.StyleName = "pconflict_item_grid";

				existingResId = _existingResId;
				importResId = _importResId;

				pathName = importResId.name;

				ResourceBase res = importResId;
				GMIncludedFile incFile = res as GMIncludedFile;

				if (incFile != null)
				{
					// Included files show their reference path and name, the same key the clash
					// check uses.
					pathName = FileIO.ResourceReferencePath(incFile.filePath) + "/" + incFile.name;      
				}
				else
				{
					GMFolder folder = res.parent as GMFolder;

					if (folder != null)
					{
						// strip leading folders/ if we have a child of the folder root
						var folderPath = EvdaRenPath.GetFileNameWithoutExtension(folder.GetPath());
						if (folderPath.StartsWith("folders/"))
						{
							folderPath = folderPath.Substring("folders/".Length);
						}
						pathName = folderPath + "/" + pathName ;
					}
				}

				// Column 0 holds replace, column 1 keep and column 2 the label.
				replaceCheck = new CheckBox();
				AddChildGadget(replaceCheck, 0, 0, 1, 1);

				keepCheck = new CheckBox();
				AddChildGadget(keepCheck, 0, 1, 1, 1);

				resLabel = new Label();
				resLabel.Left = GUIMeasurement.NativePixels(0f);
				AddChildGadget(resLabel, 0, 2, 1, 1);

				resLabel.Caption = pathName;

				keepCheck.OnUpdated.DoEveryTime((bool _checked) =>
					{
						replaceCheck.SetChecked(!_checked);
					});

				replaceCheck.OnUpdated.DoEveryTime((bool _checked) =>
					{
						keepCheck.SetChecked(!_checked);
					});
			}
		}
	}
}
