/*
 * Fetches a catalogue of asset groups from a web API, sorts it into four category groups for
 * display, then verifies local files and downloads or deletes them as each asset's status
 * dictates. GetCloudData must run first: it fills allGroups and allAssets, which Filter,
 * ChangeCount, VerifyAssets and ProcessAssets all read. Status, StatusText and Progress are the
 * shared state the UI binds to; VerifyAssets and ProcessAssets move Status away from IDLE and
 * reset it in a finally block. One WebClient is reused for every download so that Cancel can reach
 * it. The login methods set User from a stored token, from credentials, or as a guest.
 */
using SelteZa.Defs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Collections.Specialized;
using System.Text;
using System.ComponentModel;
using System.IO;

namespace SelteZa.Modules
{
    public class Updater : BindingClass
    {
        public CloudData CloudData { get; set; }
        public User User { get; set; }
        /// <summary>
        /// Rebuilt on each GetCloudData in a fixed order: clients, mods, assets, then the
        /// uncategorised groups.
        /// </summary>
        public ObservableCollection<CategoryGroup> CategoryGroups { get; set; } = new ObservableCollection<CategoryGroup>();

        private readonly Settings settings;
        private WebClient webclient;

        /// <summary>
        /// Shared between ProcessAssets and the download progress handler, which runs while an
        /// asset downloads.
        /// </summary>
        private string currentlyDownloading = "";
        /// <summary>
        /// Total size of the assets marked Download, summed before processing starts.
        /// </summary>
        private long bytesToDownload;
        /// <summary>
        /// Size of the assets whose downloads have already finished; the asset in flight is not
        /// counted.
        /// </summary>
        private long bytesDownloaded;

        private List<Asset> allAssets = new List<Asset>();
        private List<AssetGroup> allGroups = new List<AssetGroup>();

        #region Status

        public enum UpdaterStatus
        {
            IDLE,
            VERIFYING,
            PROCESSING,
            DOWNLOADING
        };

        private UpdaterStatus status;
        public UpdaterStatus Status
        {
            get { return status; }
            // Busy and Idle are derived from status, so their change notifications are raised here
            // as well.
            set
            {
                if (status != value)
                {
                    status = value;
                    NotifyPropertyChanged("Busy");
                    NotifyPropertyChanged("Idle");
                    NotifyPropertyChanged("Status");
                }
            }
        }

        private string statustext = "Idle";
        public string StatusText
        {
            get { return statustext; }
            set
            {
                if (statustext != value)
                {
                    statustext = value;
                    NotifyPropertyChanged("StatusText");
                }
            }
        }

        #endregion Status

        #region Other

        public bool Busy
        {
            get { return status != UpdaterStatus.IDLE; }
        }

        public bool Idle
        {
            get { return status == UpdaterStatus.IDLE; }
        }

        public int ChangeCount
        {
            // Counts assets pending download or deletion. It is recomputed on each read, so the UI
            // only refreshes when a ChangeCount notification is raised.
            get { return allAssets.Where(asset => asset.Status == FileStatus.Download || asset.Status == FileStatus.Delete).Count(); }
        }

        public bool AssetsPageAvailable
        {
            get
            {
                return (CloudData != null) && (CloudData.Error == null) && settings.IsGameDataPathValid();
            }
        }

        private string filter;
        public string Filter
        {
            get { return filter; }
            set
            {
                // The filter is applied to each asset group and then to each category group.
                // Before GetCloudData both lists are empty, so nothing is filtered.
                filter = value;
                foreach (AssetGroup group in allGroups)
                    group.SetFilter(filter);
                foreach (CategoryGroup categoryGroup in CategoryGroups)
                    categoryGroup.SetFilter(filter);
            }
        }

        private float progress;
        public float Progress
        {
            get { return progress; }
            set
            {
                if (progress != value)
                {
                    progress = value;
                    NotifyPropertyChanged("Progress");
                }
            }
        }

        #endregion Other

        #region Constructor

        public Updater(Settings settings)
        {
            this.settings = settings;

            webclient = new WebClient();
            // Overall progress spans all downloads because it adds the bytes of finished files to
            // the current file's bytes. For example, 300 bytes done plus 200 received, out of
            // 1000, gives 100 * 500 / 1000 = 50. The text instead shows the current file's own
            // percentage.
            webclient.DownloadProgressChanged += (object s, DownloadProgressChangedEventArgs e) =>
            {
                Progress = (int)(100 * (bytesDownloaded + e.BytesReceived) / bytesToDownload);
                StatusText = "Downloading " + currentlyDownloading + " - " + e.ProgressPercentage + "%";
            };
        }

        /// <summary>
        /// Raised when any group reports an update, so bindings read ChangeCount again.
        /// </summary>
        private void OnGroupChangeCount(object sender, EventArgs e)
        {
            NotifyPropertyChanged("ChangeCount");
        }

        #endregion Constructor

        #region Methods

        public async Task GetCloudData()
        {
            using (WebClient wclient = new WebClient())
            {
                string response = await wclient.DownloadStringTaskAsync(new Uri(App.EvneNoHubApiUrl, "cloud/filemanager/getclouddata"));
                // Only the Data payload is kept; a missing or failed payload is caught by
                // ValidateData just below.
                APIResponse<CloudData> apiResponse = JsonConvert.DeserializeObject<APIResponse<CloudData>>(response);
                CloudData = apiResponse.Data;
            }

            // This throws before CategoryGroups is cleared, so a bad fetch leaves the previous
            // groups and flattened lists in place.
            ValidateData();

            NotifyPropertyChanged("AssetsPageAvailable");
            NotifyPropertyChanged("CloudData");

            CategoryGroups.Clear();
            CategoryGroups.Add(new CategoryGroup { Category = GroupCategory.CLIENT, Groups = new ObservableCollection<AssetGroup>(CloudData.ClientGroups) });
            CategoryGroups.Add(new CategoryGroup { Category = GroupCategory.MOD, Groups = new ObservableCollection<AssetGroup>(CloudData.ModGroups) });
            CategoryGroups.Add(new CategoryGroup { Category = GroupCategory.ASSETS, Groups = new ObservableCollection<AssetGroup>(CloudData.AssetGroups) });
            CategoryGroups.Add(new CategoryGroup { Category = null, Groups = new ObservableCollection<AssetGroup>(CloudData.OtherGroups) });

            // The flattened lists are rebuilt from scratch so assets from an earlier fetch do not
            // linger. The change handler is attached to the new group objects on each fetch.
            allAssets.Clear();
            allGroups.Clear();
            foreach (CategoryGroup categoryGroup in CategoryGroups)
                allGroups.AddRange(categoryGroup.Groups);
            foreach (AssetGroup assetGroup in allGroups)
            {
                allAssets.AddRange(assetGroup.Assets);
                assetGroup.GroupUpdated += OnGroupChangeCount;
                if (assetGroup.DependsOn != null)
                {
                    // A dependency link is made only when the referenced group is in the catalogue
                    // and has the DEPENDENCY type. It is set on both sides.
                    AssetGroup dependencyGroup = allGroups.Find(g => g.Id == assetGroup.DependsOn);
                    if (dependencyGroup?.Type == GroupType.DEPENDENCY)
                    {
                        assetGroup.DependencyGroup = dependencyGroup;
                        dependencyGroup.OwnerGroup = assetGroup;
                    }
                }
            }
            foreach (ClientGroup clientGroup in CloudData.ClientGroups)
            {
                // Each client's Mods list is resolved from the mod ids it names. Ids with no
                // matching mod group are silently dropped.
                clientGroup.Mods = CloudData.ModGroups.Where(g => clientGroup.SupportedMods.Contains(g.Id)).ToList();
            }
        }

        private void ValidateData()
        {
            if (CloudData == null || CloudData.Error != null)
                throw new JsonException();
        }

        public event EventHandler AssetsVerified;
        public async Task VerifyAssets()
        {
            // Returns with no status change or event when the path is invalid or no catalogue is
            // loaded.
            if (!settings.IsGameDataPathValid())
            {
                return;
            }
            if (CloudData == null)
            {
                return;
            }

            Status = UpdaterStatus.VERIFYING;
            Progress = 0;
            StatusText = "Verifying assets";

            try
            {
                Progress<string> progress = new Progress<string>();
                progress.ProgressChanged += (object s, string e) =>
                {
                    // Each finished asset adds an equal share of 100; with 4 assets, each report
                    // adds 25.
                    Progress += (float)(100d / allAssets.Count);
                };

                List<Task> tasks = new List<Task>();
                foreach (Asset asset in allAssets)
                {
                    // InitSelect runs before each asset's Verify starts. All verifications then
                    // run concurrently and are awaited together.
                    asset.InitSelect();
                    tasks.Add(asset.Verify(progress));
                }

                await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error verifying assets: " + ex.Message, "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // This runs even when verification failed, so group selections are re-evaluated,
                // status returns to IDLE and AssetsVerified subscribers are notified in every
                // case.
                foreach (AssetGroup group in allGroups)
                    group.EvalSelect(null);

                Status = UpdaterStatus.IDLE;
                Progress = 0;
                StatusText = "Verification complete";
                AssetsVerified.Invoke(this, null);
                NotifyPropertyChanged("ChangeCount");
            }
        }

        public event EventHandler AssetsProcessed;
        public async Task ProcessAssets()
        {
            if (!settings.IsGameDataPathValid())
            {
                MessageBox.Show("Current GameData path:\n" + settings.GameDataPath + "\n is not valid", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The total is summed before any download so the progress handler has a denominator.
            // Only assets marked Download contribute to it.
            bytesToDownload = 0;
            bytesDownloaded = 0;
            foreach (Asset asset in allAssets)
            {
                if (asset.Status == FileStatus.Download)
                {
                    bytesToDownload += asset.Size;
                }
            }

            Status = UpdaterStatus.PROCESSING;
            Progress = 0;

            try
            {
                // Downloads run one at a time, in catalogue order, before any other processing.
                // bytesDownloaded grows only after an asset's Process completes, which matches the
                // running total in the progress handler.
                foreach (Asset asset in allAssets.Where(a => a.Status == FileStatus.Download))
                {
                    StatusText = "Downloading " + asset.Name;
                    currentlyDownloading = asset.Name;
                    await asset.Process(webclient);
                    bytesDownloaded += asset.Size;
                }
                // The remaining assets, whatever their status, are processed only after every
                // download has finished.
                foreach (Asset asset in allAssets.Where(a => a.Status != FileStatus.Download))
                {
                    StatusText = "Processing " + asset.Name;
                    currentlyDownloading = asset.Name;
                    await asset.Process(webclient);
                }
                StatusText = "File processing complete";
            }
            catch (WebException wex)
            {
                StatusText = "File processing failed";
                // RequestCanceled is reported as a user cancellation; any other web failure is
                // shown as a download error.
                if (wex.Status == WebExceptionStatus.RequestCanceled)
                {
                    MessageBox.Show("File processing canceled", "Canceled", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("Error downloading assets: " + wex.Message, "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch
            {
                StatusText = "File processing failed";
                MessageBox.Show("Error processing assets", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The counters and status are reset whatever the outcome, so a later run starts
                // fresh.
                currentlyDownloading = "";
                Status = UpdaterStatus.IDLE;
                Progress = 0;
                bytesDownloaded = 0;
                bytesToDownload = 0;
                NotifyPropertyChanged("ChangeCount");
                AssetsProcessed.Invoke(this, null);
            }
        }

        public void Cancel()
        {
            // This affects only requests made through the shared WebClient, not the short-lived
            // clients used for the catalogue and login.
            webclient.CancelAsync();
        }

        public async Task VerifyUser()
        {
            // A null token skips straight to the User check below. An empty token means guest; any
            // other token is checked with the server.
            if (settings.UserToken != null)
            {
                if (settings.UserToken != "")
                {
                    LoginResult loginResult;
                    using (WebClient webclient = new WebClient())
                    {
                        NameValueCollection values = new NameValueCollection
                        {
                            { "token", settings.UserToken }
                        };
                        byte[] response = await webclient.UploadValuesTaskAsync(new Uri(App.EvneNoHubApiUrl, "core/auth/authcheck"), "POST", values);
                        loginResult = JsonConvert.DeserializeObject<LoginResult>(Encoding.UTF8.GetString(response));
                    }
                    // A reply without a name means the token was not accepted, so it is cleared
                    // from settings and User keeps its previous value.
                    if (loginResult.Name != null)
                    {
                        User = new User { Name = loginResult.Name, Token = settings.UserToken };
                    }
                    else
                        settings.UserToken = null;
                }
                else
                    User = new User { Name = "Guest", Token = "" };
            }

            // Ends the process when no user has resulted, for example when the token is null or
            // rejected and no earlier login set User.
            if (User == null)
            {
                Environment.Exit(0);
            }
        }

        public async Task<LoginResult> LoginUser(string username, string password)
        {
            LoginResult loginResult;
            using (WebClient webclient = new WebClient())
            {
                NameValueCollection values = new NameValueCollection
                {
                    { "name", username },
                    { "password", password }
                };
                byte[] response = await webclient.UploadValuesTaskAsync(new Uri(App.EvneNoHubApiUrl, "core/auth/login"), "POST", values);
                loginResult = JsonConvert.DeserializeObject<LoginResult>(Encoding.UTF8.GetString(response));
            }
            // User is replaced only when a token comes back. The result is returned either way so
            // the caller can read Name or Error.
            if (loginResult.Token != null)
            {
                User = new User { Name = loginResult.Name, Token = loginResult.Token };
            }
            return loginResult;
        }

        public void LoginGuest()
        {
            // A guest is marked by an empty token, the same value VerifyUser treats as guest.
            User = new User { Name = "Guest", Token = "" };
        }

        #endregion Methods
    }

    public class CloudData
    {
        public ObservableCollection<AssetGroup> AssetGroups { get; set; }
        public ObservableCollection<ClientGroup> ClientGroups { get; set; }
        public ObservableCollection<ModGroup> ModGroups { get; set; }
        public ObservableCollection<AssetGroup> OtherGroups { get; set; }
        public ObservableCollection<ChangeLogEntry> ChangeLog { get; set; }
        /// <summary>
        /// Filled by the server in place of data; ValidateData rejects any catalogue where it is
        /// non-null.
        /// </summary>
        public string Error { get; set; }

        public CloudData() { }
    }

    public class ChangeLogEntry
    {
        /// <summary>
        /// Kept as the raw string the server sends, not parsed into a date.
        /// </summary>
        public string DateTime { get; set; }
        public string Name { get; set; }
        public uint Type { get; set; }

        public ChangeLogEntry() { }
    }

    public class LoginResult
    {
        public string Name { get; set; }
        public string Token { get; set; }
        public string Error { get; set; }

        public LoginResult() { }
    }
}
