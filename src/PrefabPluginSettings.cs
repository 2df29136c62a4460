/*
 * Holds the prefab library's two persisted view preferences, layout and list view, each bound by a
 * Prefs attribute to its own key and JavaScript hook name.
 */
using SolbeTec.Core.Utils.Preferences;
namespace SolbeTec.Plugins.PrefabPlugin
{
    class PrefabPluginSettings
    {
        public const string LayoutTypePref = "cloud.PrefabLibrary.layoutType";
        [Prefs(LayoutTypePref, 10, "layout type",
            customJavaScript: "prefablib_layouttype")]
        public PrefabLibraryModule.eLayoutType LayoutType { get; set; }
        
        public const string ListViewTypePref = "cloud.PrefabLibrary.listViewType";
        [Prefs(ListViewTypePref, 20, "list view type",
            customJavaScript: "prefablib_listviewtype")]
        public PrefabLibraryModule.eListViewType ListViewType { get; set; }

        /// <summary>
        /// These defaults apply until a stored value replaces them: horizontal layout and grid list
        /// view.
        /// </summary>
        public PrefabPluginSettings()
        {
            this.LayoutType = PrefabLibraryModule.eLayoutType.Horizontal;
            this.ListViewType = PrefabLibraryModule.eListViewType.Grid;
        }
    }
}
