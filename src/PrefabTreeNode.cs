/*
 * Represents one entry in a prefab browser tree. A node is either a folder built from a name and
 * package metadata, or an item built from an export's metadata, which can itself be flagged as a
 * collection folder. Package and asset properties read through the metadata objects and yield
 * null, or 0 for the version, when that metadata is absent. AddChildNode links nodes both ways,
 * setting the child's ParentNode as it appends the child.
 */
using System.Collections.Generic;
using System.Diagnostics;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.PrefabPlugin
{
    /// <summary>
    /// In the debugger the node shows as its name, a folder marker and its child count rather than
    /// its raw fields.
    /// </summary>
    [DebuggerDisplay("{DebugBrowserSummary,nq}")]
    public class PrefabTreeNode
    {
        /// <summary>
        /// State a filter pass hands from a node to its children; the roots start at RootOnly.
        /// </summary>
        public enum FilterParentFlags : uint
        {
            RootOnly,
            ParentUsed,
            ChildrenAllowed
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string DebugBrowserSummary => DisplayName + (IsFolder ? " (folder)" : "") + " " + ChildrenMessage();

        private string ChildrenMessage()
        {
            // A node that never received a child has a null Children list rather than an empty
            // one, so callers reading Children must allow for null.
            if(Children == null)
            {
                return "(no children list)"; 
            }

            return $"{Children.Count} x children";
        }
        public PrefabExportMetadata Export { get; private set; }
        public PrefabMetadata PackageMeta { get; private set; }
        public string DisplayName { get; private set; }
        public string ThumbnailImage { get; private set; }
        public bool IsFolder { get; private set; }
        public ResourceBase Asset => this.Export?.Asset;
        public string PackageId => this.PackageMeta?.PackageId;
        public string PackageName => this.PackageMeta?.DisplayName;
        public string PathToYYP => this.PackageMeta?.PathToYYP;
        public List<PrefabTreeNode> Children { get; private set; }
        public PrefabTreeNode ParentNode { get; private set; }
        public string ItemKey { get; set; }
        public string ResourceTypeName => this.Export?.ResourceType;
        public int ResourceVersion => this.Export?.ResourceVersion ?? 0;

        /// <summary>
        /// Folder constructor: IsFolder is always true and Export stays null, so Asset and
        /// ResourceTypeName are null and ResourceVersion is 0.
        /// </summary>
        public PrefabTreeNode(string _name, PrefabMetadata _meta, string _imagePath = null)
        {
            this.DisplayName = _name;
            this.IsFolder = true;
            this.PackageMeta = _meta;
            this.ThumbnailImage = _imagePath;
        }
        
        /// <summary>
        /// Item constructor: _export must not be null, because its DisplayName is read. IsFolder is
        /// true only when the caller flags the item as a collection.
        /// </summary>
        public PrefabTreeNode(PrefabExportMetadata _export, string _imagePath, PrefabMetadata _prefabMeta, bool _isCollection = false)
        {
            this.Export = _export;
            this.DisplayName = _export.DisplayName;
            this.PackageMeta = _prefabMeta;
            this.ThumbnailImage = _imagePath;
            this.IsFolder = _isCollection;
        }
        
        /// <summary>
        /// The Children list is created on the first add, and the child's ParentNode is then set to
        /// this node.
        /// </summary>
        public void AddChildNode(PrefabTreeNode node)
        {
            if (this.Children == null)
            {
                this.Children = new List<PrefabTreeNode>();
            }
            this.Children.Add(node);

            node.ParentNode = this;
        }
    }
}
