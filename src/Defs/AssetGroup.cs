/*
 * Holds a named group of assets and keeps the group's selection state in step with its members',
 * following rules picked by Mode and Type. Assigning Assets hooks each asset back to the group: a
 * selection change runs EvalSelect, and a status change raises GroupUpdated and refreshes
 * ChangeCount and IsInstalled. Setting Selected may update the shared blacklist in settings,
 * select the first asset, raise SelectChanged and pass the value on to DependencyGroup. Assets
 * must be assigned before SetFilter or EvalSelect run, since both rely on it.
 */
using SelteZa.Modules;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace SelteZa.Defs
{
    public class AssetGroup : BindingClass
    {
        /// <summary>
        /// Static and shared by every group; it must be assigned before Selected changes on an
        /// ALL/RECOMMENDED group.
        /// </summary>
        public static Settings settings;

        private ObservableCollection<Asset> assets;
        private ICollectionView collectionView;

        public event EventHandler GroupUpdated;

        public ObservableCollection<Asset> Assets
        {
            get { return assets; }
            set
            {
                assets = value;
                // Only assets present at assignment are hooked; items added to the collection
                // later get no handlers.
                foreach (var asset in assets)
                {
                    asset.ParentGroup = this;
                    asset.SelectChanged += (s, e) => EvalSelect((Asset)s);
                    asset.StatusChanged += (s, e) =>
                    {
                        GroupUpdated?.Invoke(this, null);
                        NotifyPropertyChanged("ChangeCount");
                        NotifyPropertyChanged("IsInstalled");
                    };
                }
                // SetFilter filters this default view, so it needs Assets to be assigned first.
                collectionView = CollectionViewSource.GetDefaultView(assets);
            }
        }

        public uint Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public uint Size => (uint)Assets.Sum(asset => asset.Size);
        /// <summary>
        /// Two divisions by 1024 turn bytes into megabytes, e.g. 3145728 gives 3.0.
        /// </summary>
        public float SizeMB => (float)Size / 1024 / 1024;
        public GroupType Type { get; set; }
        public uint? DependsOn { get; set; }
        public AssetGroup DependencyGroup { get; set; }
        public AssetGroup OwnerGroup { get; set; }
        public GroupCategory? Category { get; set; }
        public GroupMode Mode { get; set; }
        /// <summary>
        /// Counts assets waiting to be downloaded or deleted.
        /// </summary>
        public int ChangeCount => assets
            .Where(asset => asset.Status == FileStatus.Download || asset.Status == FileStatus.Delete)
            .Count();

        public event EventHandler SelectChanged;
        private bool? selected = false;
        public bool? Selected
        {
            get => selected;
            set
            {
                if (selected != value)
                {
                    // Null is stored as false, so the setter never keeps the indeterminate state;
                    // only EvalSelect sets null.
                    selected = value == true;

                    if (Mode == GroupMode.ALL && Type == GroupType.RECOMMENDED)
                    {
                        if (selected == false)
                            settings.AddGroupToBlacklist(Id);
                        else
                            settings.RemoveGroupFromBlacklist(Id);
                    }

                    // Selecting a ONE/OPTIONAL group selects its first asset instead, whose change
                    // comes back through EvalSelect to update and notify; with no assets nothing
                    // is raised.
                    if (Mode == GroupMode.ONE && Type == GroupType.OPTIONAL && selected == true)
                    {
                        if (Assets.Count > 0)
                            Assets[0].Selected = true;
                    }
                    else
                    {
                        SelectChanged?.Invoke(this, null);
                        NotifyPropertyChanged("Selected");
                    }

                    // The dependency group follows both selection and deselection.
                    if (DependencyGroup != null)
                        DependencyGroup.Selected = selected;
                }
            }
        }

        #region Methods
        public void SetFilter(string filter)
        {
            // Case-insensitive substring match in the current culture; an empty filter matches
            // every asset.
            collectionView.Filter = o => (o as Asset).Name.IndexOf(filter, 0, StringComparison.CurrentCultureIgnoreCase) != -1;
        }

        /// <summary>
        /// ONE/OPTIONAL keeps one asset selected by clearing all but callingAsset. In ALL mode a
        /// partial selection goes through the setter so its side effects run. Other modes show
        /// partial as null, e.g. 2 of 3 selected.
        /// </summary>
        public void EvalSelect(Asset callingAsset = null)
        {
            int selectedCount = 0;
            foreach (var asset in assets)
            {
                if (asset.Selected)
                    selectedCount += 1;
            }

            if (Mode == GroupMode.ONE && Type == GroupType.OPTIONAL)
            {
                if (selectedCount == 0)
                    selected = false;
                else if (selectedCount == 1)
                    selected = true;
                else
                    foreach (var asset in assets)
                        if (asset != callingAsset)
                            asset.Selected = false;
            }
            else if (Mode == GroupMode.ALL)
            {
                if (selectedCount == 0) 
                    selected = false;
                else if (selectedCount == assets.Count) 
                    selected = true;
                else 
                    Selected = true;
            }
            else if (selectedCount == 0) 
                selected = false;
            else if (selectedCount == assets.Count) 
                selected = true;
            else 
                selected = null;

            // Raised every time, even when the value did not change.
            NotifyPropertyChanged("Selected");
        }

        #endregion Methods
    }
}
