/*
 * Defines the shapes read from the web API and the groupings the UI binds to. CategoryGroup wraps
 * a collection of AssetGroup under one category and keeps a default collection view over it, so
 * SetFilter can hide groups without changing the collection. ClientGroup and ModGroup extend
 * AssetGroup with install checks: a group counts as installed only when it has assets and every
 * one of them is UpToDate. Groups must be assigned before SetFilter is called, since the view is
 * created in the Groups setter.
 */
using SelteZa.Modules;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.ComponentModel;

namespace SelteZa.Defs
{
    /// <summary>
    /// Updater reads only Data from this envelope; failures are detected through the payload's own
    /// Error field, not through Status.
    /// </summary>
    public struct APIResponse<T>
    {
        public string Status { get; set; }
        public T Data { get; set; }
    }

    public class CategoryGroup
    {
        public string Name
        {
            get
            {
                // A null Category falls to the default branch and is shown as Other.
                switch (Category)
                {
                    case GroupCategory.ASSETS:
                        return "Assets";
                    case GroupCategory.CLIENT:
                        return "Clients";
                    case GroupCategory.MOD:
                        return "Mods";
                    default:
                        return "Other";
                }
            }
        }

        public GroupCategory? Category { get; set; }

        private ObservableCollection<AssetGroup> groups;
        public ObservableCollection<AssetGroup> Groups
        {
            get { return groups; }
            set
            {
                groups = value;
                // A new collection gets its own default view, so a filter set on the previous view
                // is not carried over.
                collectionView = CollectionViewSource.GetDefaultView(groups);
            }
        }

        private ICollectionView collectionView;
        public void SetFilter(string filter)
        {
            collectionView.Filter = g =>
            {
                // A group stays visible when at least one asset name contains the filter, ignoring
                // case; filter "tex" keeps a group holding "Textures.pak". An empty filter matches
                // every name, since IndexOf returns 0, but a group with no assets is still hidden.
                return (g as AssetGroup).Assets.Count(asset => !(asset.Name.IndexOf(filter, 0, StringComparison.CurrentCultureIgnoreCase) == -1)) > 0;
            };
        }
    }

    public class ClientGroup : AssetGroup
    {
        public string Executable { get; set; }
        public List<uint> SupportedMods { get; set; }
        public List<ModGroup> Mods { get; set; }

        public bool IsInstalled
        {
            get
            {
                // An empty group counts as not installed rather than installed by default.
                if (Assets.Count == 0) return false;
                foreach (Asset asset in Assets)
                    if (asset.Status != FileStatus.UpToDate)
                        return false;
                return true;
            }
        }
    }

    public class ModGroup : AssetGroup
    {
        public string Paramstring { get; set; }
        public bool IsInstalled
        {
            get
            {
                if (Assets.Count == 0) return false;
                foreach (Asset asset in Assets)
                    if (asset.Status != FileStatus.UpToDate)
                        return false;
                return true;
            }
        }
    }

    public class User
    {
        public string Name { get; set; }
        public string Token { get; set; }
    }
}
