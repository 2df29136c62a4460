/*
 * Gives the two name orders for tree nodes. Both put folders before assets, because ordering by
 * "IsFolder == false" sorts false, meaning folders, first, and then order by display name with the
 * default string comparer. Null input returns null, and any unknown sort type falls back to A to
 * Z.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.PrefabPlugin
{
    static class SortHelper
    {
        public static DataTree<PrefabTreeNode>.SortItemsDel GetSortFunc(SortFilterParams.eSortType _sortType)
        {
            switch (_sortType)
            {
                case SortFilterParams.eSortType.ZtoA:
                    return SortFuncZtoA;
                case SortFilterParams.eSortType.AtoZ:
                default:
                    return SortFuncAtoZ;
            }
        }
        
        public static IEnumerable<PrefabTreeNode> SortFuncAtoZ(IEnumerable<PrefabTreeNode> _in)
        {
            if (_in == null)
            {
                return null;
            }

            return _in.OrderBy(_item => _item.IsFolder == false)
                .ThenBy(_item => _item.DisplayName);
        }

        public static IEnumerable<PrefabTreeNode> SortFuncZtoA(IEnumerable<PrefabTreeNode> _in)
        {
            if (_in == null)
            {
                return null;
            }

            return _in.OrderBy(_item => _item.IsFolder == false)
                .ThenByDescending(_item => _item.DisplayName);
        }
    }
}
