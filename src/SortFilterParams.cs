/*
 * Holds the prefab library's sort and filter settings and raises OnSortFilterChanged whenever one
 * of them really changes. Changes to SortType and FilterEffectPrefabs are reported as sort
 * changes, and all the other settings as filter changes. The list setters remove duplicates and
 * compare contents, not references. ResetFilter clears the filters in one step and raises a single
 * event.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.PrefabPlugin
{
    public class SortFilterParams
    {
        public enum eSortType
        {
            AtoZ,
            ZtoA
        }
        
        public delegate void SortFilterChange(bool _sortChanged, bool _filterChanged);
        /// <summary>
        /// Weak event, so subscribers must still remove themselves, as PrefabTree does in Destroy.
        /// </summary>
        public WeakEventStruct<SortFilterChange> OnSortFilterChanged = new();

        private eSortType m_sortType;
        public eSortType SortType
        {
            get => m_sortType;
            set
            {
                if (value != m_sortType)
                {
                    m_sortType = value;
                    OnSortFilterChanged.Throw(true, false);
                }
            }
        }

        private string m_searchTerm;
        public string SearchTerm
        {
            get => m_searchTerm;
            set
            {
                if (value != m_searchTerm)
                {
                    m_searchTerm = value;
                    OnSortFilterChanged.Throw(false, true);
                }
            }
        }
        
        private bool m_favourites;
        public bool Favourites
        {
            get => m_favourites;
            set
            {
                if (value != m_favourites)
                {
                    m_favourites = value;
                    OnSortFilterChanged.Throw(false, true);
                }
            }
        }
        
        private bool m_recentPrefabs;
        public bool RecentPrefabs
        {
            get => m_recentPrefabs;
            set
            {
                if (value != m_recentPrefabs)
                {
                    m_recentPrefabs = value;
                    OnSortFilterChanged.Throw(false, true);
                }
            }
        }

        private bool m_usedPrefabsOnly;
        public bool UsedPrefabsOnly
        {
            get => m_usedPrefabsOnly;
            set
            {
                if (value != m_usedPrefabsOnly)
                {
                    m_usedPrefabsOnly = value;
                    OnSortFilterChanged.Throw(false, true);
                }
            }
        }

        private bool m_ghostCustomisedPrefabs;
        public bool GhostCustomisedPrefabs
        {
            get => m_ghostCustomisedPrefabs;
            set
            {
                if (value != m_ghostCustomisedPrefabs)
                {
                    m_ghostCustomisedPrefabs = value;
                    OnSortFilterChanged.Throw(false, true);
                }
            }
        }
        
        private bool m_filterEffectPrefabs;
        public bool FilterEffectPrefabs
        {
            get => m_filterEffectPrefabs;
            set
            {
                if (value != m_filterEffectPrefabs)
                {
                    m_filterEffectPrefabs = value;
                    // Reported as a sort change because the effect split is applied inside the
                    // tree's sort function, not its filter.
                    OnSortFilterChanged.Throw(true, false);
                }
            }
        }
        
        private bool m_usedPrefabCollections;
        public bool UsedPrefabCollections
        {
            get => m_usedPrefabCollections;
            set
            {
                if (value != m_usedPrefabCollections)
                {
                    m_usedPrefabCollections = value;
                    OnSortFilterChanged.Throw(false, true);
                }
            }
        }
        
        private List<string> m_authors;
        public List<string> Authors
        {
            get => m_authors;
            set
            {
                // Null becomes an empty list and duplicates are removed. Because both lists are
                // then distinct, an equal count with no new names means the same set. For example,
                // [a,b] replaced by [b,a,a] raises no event.
                List<string> newAuthors = value != null ? value.Distinct().ToList() : new();
                if (m_authors.Count != newAuthors.Count ||
                    newAuthors.Except(m_authors).Any())
                {
                    m_authors = newAuthors;
                    OnSortFilterChanged.Throw(false, true);
                }
            }
        }
        
        private List<string> m_tagList;
        public List<string> TagList
        {
            get => m_tagList;
            set
            {
                List<string> newTagList = value != null ? value.Distinct().ToList() : new();
                if (newTagList.Count != m_tagList.Count ||
                    newTagList.Except(m_tagList).Any())
                {
                    m_tagList = newTagList;
                    OnSortFilterChanged.Throw(false, true);
                }
            }
        }
        
        private HashSet<string> m_types;
        public HashSet<string> Types
        {
            get => m_types;
            // Only the constructor uses this; callers go through SetTypes so the event is raised.
            private set
            {
                m_types = value;
            }
        }

        /// <summary>
        /// Copies the given set, so later changes to the argument are not seen. Null clears the
        /// current set in place. The event is raised even when nothing changed.
        /// </summary>
        public void SetTypes(HashSet<string> _types)
        {
            if (_types == null)
            {
                m_types.Clear();
            }
            else
            {
                m_types = new(_types);
            }

            OnSortFilterChanged.Throw(false, true);
        }
        
        /// <summary>
        /// FilterEffectPrefabs and SortType do not count here, so the tree treats the effect split
        /// as part of sorting.
        /// </summary>
        public bool IsFiltered
        {
            get
            {
                if (!string.IsNullOrEmpty(SearchTerm)
                    || Favourites
                    || UsedPrefabsOnly
                    || UsedPrefabCollections
                    || GhostCustomisedPrefabs
                    || RecentPrefabs
                    || Types.Any()
                    || TagList.Any()
                    || Authors.Any())
                {
                    return true;
                }
                
                return false;
            }
        }

        /// <summary>
        /// Writes the fields directly so that only one change event is raised instead of one per
        /// setter. It does nothing when no filter is active and leaves FilterEffectPrefabs and
        /// SortType unchanged. The tag and author lists are cleared in place, so anyone holding
        /// those lists sees them emptied.
        /// </summary>
        public void ResetFilter()
        {
            if (IsFiltered)
            {
                m_searchTerm = string.Empty;
                m_types.Clear();
                m_favourites = false;
                m_usedPrefabsOnly = false;
                m_usedPrefabCollections = false;
                m_ghostCustomisedPrefabs = false;
                m_recentPrefabs = false;
                m_tagList.Clear();
                m_authors.Clear();
                OnSortFilterChanged.Throw(false, true);
            }
        }
        
        /// <summary>
        /// Of these setter calls, only SearchTerm differs from the field default (null to empty),
        /// so it is the only one that raises an event. The list fields are assigned last; the
        /// setters called here never read them.
        /// </summary>
        public SortFilterParams()
        {
            SearchTerm = string.Empty;
            Favourites = false;
            UsedPrefabsOnly = false;
            UsedPrefabCollections = false;
            GhostCustomisedPrefabs = false;
            FilterEffectPrefabs = false;
            RecentPrefabs = false;
            SortType = eSortType.AtoZ;

            Types = new HashSet<string>();
            m_tagList = new();
            m_authors = new();
        }
    }
}
