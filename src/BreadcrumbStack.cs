/*
 * Shows a strip of buttons for the folder path from the root down to a selected prefab tree node.
 * Clicking a button raises OnButtonClick with that button's node, or null for the root.
 * SetBreadCrumbs rebuilds the strip: it collects a button for each folder while walking up parent
 * links, adds a root button, then attaches them root-first with separators between. The
 * constructor attaches the stack to its parent gadget.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using System.Linq;
using System.Collections.Generic;
using static SolbeTec.GUI.WindowManager;

namespace SolbeTec.Plugins.PrefabPlugin
{
	internal class BreadcrumbStack : StackPanel
	{
		public WeakEventStruct<ButtonClickEvent> OnButtonClick = new();
		public delegate void ButtonClickEvent(PrefabTreeNode _node);

		GUIBase mBreadcrumbCell = null;

		List<Button> mBreadcrumbButtons = new();

		public BreadcrumbStack(GUIBase _parent)
		{
			ResizeMode = eStackPanelResizeMode.extend;

			_parent.AddChildGadget(this);
			_parent.OnLayoutUpdate.DoEveryTime((bool _updated, rect _contentArea, rect _clipArea) => UpdateBreadcrumbLayout(_updated, _contentArea, _clipArea));
		}

		public override void Destroy()
		{
			base.Destroy();
		}

		public void SetBreadCrumbs(System.Collections.Immutable.ImmutableArray<PrefabTreeNode> _foldersList)
		{
			mBreadcrumbButtons.Clear();
			RemoveStackedGadgets(true);

			// An empty array or more than one node leaves the strip empty, with no root button
			// either.
			PrefabTreeNode breadCrumbChain = _foldersList.Count() == 1 ? _foldersList[0] : null;
			if (breadCrumbChain == null) return;

			PrefabTreeNode breadcrumbNode = breadCrumbChain;
			while (breadcrumbNode != null)
			{
				if (breadcrumbNode.IsFolder)
				{
					// Only the first folder reached, the deepest one, is highlighted; if the
					// selected node is not a folder, its nearest folder ancestor is.
					Button breadcrumbButton = MakeBreadcrumbButton(breadcrumbNode, mBreadcrumbButtons.Count == 0);
					mBreadcrumbButtons.Add(breadcrumbButton);
				}

				breadcrumbNode = breadcrumbNode.ParentNode;
			}

			// Root button
			mBreadcrumbButtons.Add(MakeBreadcrumbButton(null));

			// Buttons are added backwards, because that's how they are shown (root on the left)
			for (int breadcrumb = mBreadcrumbButtons.Count - 1; breadcrumb >= 0; --breadcrumb)
			{
				AddChildGadget(mBreadcrumbButtons[breadcrumb]);

				// For a path root/A/B the list is [B, A, root], so gadgets go in as root,
				// separator, A, separator, B.
				if (breadcrumb > 0)
				{
					var separator = new VerticalSeparator() { MarginLeft = GUIMeasurement.DpiPixels(4), MarginRight = GUIMeasurement.DpiPixels(4), };
					AddChildGadget(separator);
				}
			}
		}

		Button MakeBreadcrumbButton(PrefabTreeNode node, bool _hilight = false)
		{
			// A null node marks the root button.
			string lLabelText = node?.DisplayName ?? "<";

			Button lBtn = new Button() { StyleName = "no_frame_button", Label = lLabelText };
			lBtn.LabelGadget.ContentColour.alphaf = _hilight ? 1.0f : 0.5f;
			lBtn.LabelFont.FontForCurrentDPI().MeasureString(lLabelText, out float w, out float h);

			// This code calculates the size of the [Button] Gadget, because that would vary with text.
			float dpiRatio = DPIPixelToScreenConversion;
			// Width is the measured label text plus the label's left and right margins.
			float newX = w + GUILayout.CalculateValue(dpiRatio, lBtn.LabelGadget.MarginLeft) + GUILayout.CalculateValue(dpiRatio, lBtn.LabelGadget.MarginRight);
			lBtn.Width = new GUIMeasurement(newX, eGUIMeasurementMode.DPI_PIXEL);

			lBtn.Tag = node;
			// The lambda captures node, so the root button raises the event with null.
			lBtn.OnButtonClick.DoEveryTime(() => OnButtonClick.Throw(node));

			return lBtn;
		}

		private void UpdateBreadcrumbLayout(bool _updated, rect _contentArea, rect _clipArea)
		{
		}
	}
}
