using SolbeTec.Resources;

namespace SolbeTec.Plugins.PrefabPlugin
{
    /// <summary>
    /// One library entry before the tree is built: a collection root or an export, with the
    /// thumbnail to draw, its category tags and the "/"-separated folder path it sits under.
    /// </summary>
    public class PrefabListItemData
    {
        public string ThumbnailImageFilePath { get; private set; }
        public string[] Tags { get; private set; }
        public PrefabExportMetadata Export { get; private set; }
        public PrefabMetadata Meta { get; private set; }
        public string TreePath { get; private set; }

        public PrefabListItemData(string _thumbnailImageFilePath, string[] _tags, PrefabExportMetadata _export, PrefabMetadata _meta, string _treePath)
        {
            this.ThumbnailImageFilePath = _thumbnailImageFilePath;
            this.Tags = _tags;
            this.Export = _export;
            this.Meta = _meta;
            this.TreePath = _treePath;
        }
    }
}
