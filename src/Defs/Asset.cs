using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;

namespace SelteZa.Defs
{
    /// <summary>
    /// A class that represents a particular file
    /// </summary>
    public class Asset : BindingClass
    {
        /// <summary>
        /// Reference to parent's settings
        /// </summary>
        public static Modules.Settings settings;

        /// <summary>
        /// Assigning ParentGroup subscribes to that group's SelectChanged on every assignment.
        /// </summary>
        private AssetGroup parentGroup;

        /// <summary>
        /// A unique file ID
        /// </summary>
        [JsonProperty("uid")]
        public uint Id { get; set; }

        /// <summary>
        /// Name of file
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Description of file
        /// </summary>
        [JsonProperty("desc")]
        public string Description { get; set; }

        /// <summary>
        /// MD5 hash
        /// </summary>
        [JsonProperty("hash")]
        public string Hash { get; set; }

        /// <summary>
        /// Creation date
        /// </summary>
        [JsonProperty("date")]
        public DateTime LastUpdate { get; set; }

        /// <summary>
        /// Size in bytes
        /// </summary>
        [JsonProperty("size")]
        public uint Size { get; set; }

        /// <summary>
        /// Size in mega bytes
        /// </summary>
        public float SizeMB
        {
            get
            {
                // Binary megabytes: 1,048,576 bytes gives 1.0 and 5,242,880 gives 5.0. Size is a
                // uint, so files of 4 GiB or more cannot be represented.
                return Size / (1024.0f * 1024.0f);
            }
        }

        /// <summary>
        /// Folder containing this file in the repository
        /// </summary>
        [JsonProperty("path_remote")]
        public string RemoteFolder { get; set; }

        /// <summary>
        /// Target folder on local machine
        /// </summary>
        [JsonProperty("path_transient", NullValueHandling = NullValueHandling.Ignore)]
        public string TargetFolder { get; set; }

        /// <summary>
        /// Full path on local machine
        /// </summary>
        public string FilePath
        {
            get
            {
                // Throws ArgumentNullException when TargetFolder is null. A JSON null does not
                // clear it, because null values are ignored when deserializing.
                return Path.Combine(TargetFolder, Name);
            }
        }

        /// <summary>
        /// Parent asset group
        /// </summary>
        public AssetGroup ParentGroup
        {
            get
            {
                return parentGroup;
            }
            set
            {
                parentGroup = value;

                // The group's selection overrides the asset's own. The field is written directly,
                // not through Selected, so the asset's SelectChanged is not raised back to the
                // group. Only a group state of exactly true selects the asset.
                parentGroup.SelectChanged += async (s, e) =>
                {
                    selected = (s as AssetGroup).Selected == true;
                    NotifyPropertyChanged(nameof(Selected));
                    await Verify();
                };
            }
        }

        /// <summary>
        /// A public event that is triggered when this asset is selected or unselected
        /// </summary>
        public event EventHandler SelectChanged;

        private bool selected;

        /// <summary>
        /// Selection status
        /// </summary>
        public bool Selected
        {
            get
            {
                return selected;
            }
            set
            {
                if (value != selected)
                {
                    selected = value;
                    // Raised before Verify runs, so listeners see the new selection while Status
                    // still reflects the old one.
                    SelectChanged.Invoke(this, null);
                    NotifyPropertyChanged(nameof(Selected));
                    // Verify is not awaited, so Status changes after this setter returns.
                    _ = Verify();
                }
            }
        }

        /// <summary>
        /// First time select for asset
        /// </summary>
        public void InitSelect()
        {
            bool exists = Exists();
            AssetGroup whichGroup = ParentGroup;
            
            // A DEPENDENCY group takes its rules from its owner group. Only one level is resolved;
            // if the owner is also a DEPENDENCY, no case matches and the selection is left
            // unchanged.
            if (ParentGroup.Type == GroupType.DEPENDENCY)
            {
                whichGroup = parentGroup.OwnerGroup;
            }

            switch (whichGroup.Type)
            {
                case GroupType.REQUIRED:
                    // Required files are always selected, so any stored user choice is cleared.
                    selected = true;

                    settings.RemoveAssetFromWhitelist(Id);
                    settings.RemoveAssetFromBlacklist(Id);

                    break;
                case GroupType.RECOMMENDED:
                    // In ALL mode the blacklist is kept per group; otherwise it is kept per asset.
                    if(whichGroup.Mode == GroupMode.ALL)
                    {
                        selected = !settings.IsGroupInBlacklist(whichGroup.Id);
                    }
                    else
                    {
                        selected = !settings.IsAssetInBlacklist(Id);
                    }

                    settings.RemoveAssetFromWhitelist(Id);

                    break;
                case GroupType.OPTIONAL:
                    // Optional files start selected exactly when they are already on disk, and no
                    // list persists that choice.
                    selected = exists;

                    settings.RemoveAssetFromWhitelist(Id);
                    settings.RemoveAssetFromBlacklist(Id);

                    break;
                case GroupType.DEPRECATED:
                    // A deprecated file stays selected only if the user whitelisted it to keep it.
                    selected = settings.IsAssetInWhitelist(Id);

                    settings.RemoveAssetFromBlacklist(Id);

                    break;
            }

            // Only the property notification is raised here. SelectChanged and Verify are not
            // triggered, so the caller must verify afterwards.
            NotifyPropertyChanged(nameof(Selected));
        }

        /// <summary>
        /// A public event that is triggered when the status changes
        /// </summary>
        public event EventHandler StatusChanged;

        private FileStatus status;

        /// <summary>
        /// Counts the verifications started, so that only the latest one sets Status
        /// </summary>
        private int verifyRuns;

        /// <summary>
        /// What to do with this file
        /// </summary>
        public FileStatus Status
        {
            get
            {
                return status;
            }
            set
            {
                if(status != value)
                {
                    status = value;
                    StatusChanged.Invoke(this, null);
                    NotifyPropertyChanged(nameof(Status));
                    NotifyPropertyChanged(nameof(StatusNum));
                    NotifyPropertyChanged(nameof(StatusString));
                    NotifyPropertyChanged(nameof(Visible));
                }
            }
        }


        /// <summary>
        /// An accessor to binding status to something
        /// </summary>
        public int StatusNum
        {
            get
            {
                // Delete, Nothing and Hidden all map to 0. Only StatusString tells Delete apart.
                switch(status)
                {
                    case FileStatus.UpToDate: return 1;
                    case FileStatus.Download: return 2;
                    case FileStatus.Blacklisted: return 3;
                    case FileStatus.Whitelisted: return 4;
                    default: return 0;
                }
            }
        }

        /// <summary>
        /// An accessor to binding status to something
        /// </summary>
        public string StatusString
        {
            get
            {
                switch (status)
                {
                    case FileStatus.UpToDate: return "Up to date";
                    case FileStatus.Download: return "To be downloaded";
                    case FileStatus.Delete: return "To be deleted";
                    case FileStatus.Blacklisted: return "Blacklisted";
                    case FileStatus.Whitelisted: return "Whitelisted";
                    default: return "";
                }
            }
        }

        public Visibility Visible
        {
            get
            {
                // Only Hidden collapses the item.
                if(status != FileStatus.Hidden)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Check if file exists
        /// </summary>
        /// <returns>boolean</returns>
        public bool Exists()
        {
            // Path.Combine returns FilePath unchanged when it is rooted.
            return File.Exists(Path.Combine(settings.GameDataPath, FilePath));
        }

        /// <summary>
        /// Resolve a path relative to the game data folder, ensuring it stays within that folder
        /// </summary>
        /// <param name="relativePath">Path relative to the game data folder</param>
        /// <returns>Full path inside the game data folder</returns>
        private static string ResolveInGameData(string relativePath)
        {
            // An empty GameDataPath resolves against the current directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(settings.GameDataPath) ? "." : settings.GameDataPath);
            string full = Path.GetFullPath(Path.Combine(root, relativePath));
            string rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;

            // The separator is appended so that a root of C:\Games\Data does not accept
            // C:\Games\DataOld. For example, "..\x.dat" resolves to C:\Games\x.dat and is
            // rejected. A path equal to the root itself is allowed, which covers an empty
            // TargetFolder.
            if (!full.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) && !string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Asset path is outside the game data folder: " + relativePath);
            }

            return full;
        }

        /// <summary>
        /// Check if file md5 matches
        /// </summary>
        /// <returns>async process</returns>
        async Task<bool> HashMatch()
        {
            string fileHash = await Task.Run(() =>
            {
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    using (var stream = File.OpenRead(Path.Combine(settings.GameDataPath, FilePath)))
                    {
                        // BitConverter gives "0A-FF"; this becomes "0aff". The comparison below is
                        // ordinal and case-sensitive, so Hash must hold lowercase hex with no
                        // separators.
                        return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
                    }
                }
            });

            return Hash == fileHash;
        }

        /// <summary>
        /// Verify the status of this file
        /// </summary>
        /// <param name="progress">Progress Report</param>
        /// <returns>async process</returns>
        public async Task Verify(IProgress<string> progress = null)
        {
            // A verification that a later one overtakes while hashing leaves Status to that one.
            int run = ++verifyRuns;
            bool exists = Exists();
            GroupType groupType = parentGroup.Type;

            if (groupType == GroupType.DEPENDENCY)
            {
                groupType = parentGroup.OwnerGroup.Type;
            }

            switch (groupType)
            {
                case GroupType.REQUIRED:
                    // A missing file or a hash mismatch both lead to a download.
                    bool upToDate = false;

                    if (exists)
                    {
                        upToDate = await HashMatch();
                    }

                    if (run != verifyRuns)
                    {
                        return;
                    }

                    if (upToDate)
                    {
                        Status = FileStatus.UpToDate;
                    }
                    else
                    {
                        Status = FileStatus.Download;
                    }

                    break;
                case GroupType.RECOMMENDED:
                    if (selected)
                    {
                        settings.RemoveAssetFromBlacklist(Id);

                        upToDate = false;

                        if (exists)
                        {
                            upToDate = await HashMatch();
                        }

                        if (run != verifyRuns)
                        {
                            return;
                        }

                        if (upToDate)
                        {
                            Status = FileStatus.UpToDate;
                        }
                        else
                        {
                            Status = FileStatus.Download;
                        }
                    }
                    else
                    {
                        // In ALL mode, exclusion is recorded for the group, not the asset.
                        if (ParentGroup.Mode != GroupMode.ALL)
                        {
                            settings.AddAssetToBlacklist(Id);
                        }
                        
                        // An unselected file present on disk is scheduled for deletion.
                        if (exists)
                        {
                            Status = FileStatus.Delete;
                        }
                        else
                        {
                            Status = FileStatus.Blacklisted;
                        }
                    }

                    break;
                case GroupType.OPTIONAL:
                    if (selected)
                    {
                        upToDate = false;

                        if (exists)
                        {
                            upToDate = await HashMatch();
                        }

                        if (run != verifyRuns)
                        {
                            return;
                        }

                        if (upToDate)
                        {
                            Status = FileStatus.UpToDate;
                        }
                        else
                        {
                            Status = FileStatus.Download;
                        }
                    }
                    else if (exists)
                    {
                        Status = FileStatus.Delete;
                    }
                    else
                    {
                        Status = FileStatus.Nothing;
                    }

                    break;
                case GroupType.DEPRECATED:
                    if (selected)
                    {
                        // Deprecated files are never downloaded. A selected one is kept and
                        // whitelisted only while it exists; otherwise it is hidden and its
                        // whitelist entry is dropped.
                        if (exists)
                        {
                            settings.AddAssetToWhitelist(Id);

                            Status = FileStatus.Whitelisted;
                        }
                        else
                        {
                            settings.RemoveAssetFromWhitelist(Id);

                            Status = FileStatus.Hidden;
                        }
                    }
                    else
                    {
                        settings.RemoveAssetFromWhitelist(Id);

                        if (exists)
                        {
                            Status = FileStatus.Delete;
                        }
                        else
                        {
                            Status = FileStatus.Hidden;
                        }
                    }

                    break;
            }
            
            // Reported only after Status is settled; an exception from HashMatch, or a later
            // verification, skips the report.
            progress?.Report($"Verified {Name}");
        }

        /// <summary>
        /// Do stuff with this file based on status
        /// </summary>
        /// <param name="webclient">Web client used for downloading</param>
        /// <returns>async process</returns>
        public async Task Process(WebClient webclient)
        {
            // Both paths are checked against the game data folder before anything is written. A
            // path outside that folder throws InvalidDataException.
            string filepath = ResolveInGameData(FilePath);
            string targetDirectory = ResolveInGameData(TargetFolder);

            // The target folder is created for every status, including Delete.
            if (!Directory.Exists(targetDirectory))
            {
                Directory.CreateDirectory(targetDirectory);
            }

            switch (status)
            {
                case FileStatus.Download:
                    try
                    {
                        // The download goes to a ".temp" file so that a failed or partial transfer
                        // never overwrites the existing copy. RemoteFolder and Name are joined with
                        // "/" as given.
                        await webclient.DownloadFileTaskAsync(new Uri(App.EvneNoHubUrl, "apps/cloud/repository/" + RemoteFolder + "/" + Name), filepath + ".temp");
                        // Copy with overwrite, then delete, because File.Move on .NET Framework
                        // fails when the destination already exists.
                        File.Copy(filepath + ".temp", filepath, true);
                        File.Delete(filepath + ".temp");

                        Status = FileStatus.UpToDate;
                    }
                    catch(Exception ex)
                    {
                        // File.Delete does not throw when the temp file was never created.
                        File.Delete(filepath + ".temp");

                        throw ex;
                    }
                    break;
                case FileStatus.Delete:
                    File.Delete(filepath);

                    // A DEPENDENCY asset takes its owner group's type, as in Verify. REQUIRED has no
                    // branch because Verify never gives it Delete.
                    GroupType groupType = ParentGroup.Type;

                    if (groupType == GroupType.DEPENDENCY)
                    {
                        groupType = ParentGroup.OwnerGroup.Type;
                    }

                    if (groupType == GroupType.DEPRECATED)
                    {
                        Status = FileStatus.Hidden;
                    }
                    else if (groupType == GroupType.RECOMMENDED)
                    {
                        Status = FileStatus.Blacklisted;
                    }
                    else if (groupType == GroupType.OPTIONAL)
                    {
                        Status = FileStatus.Nothing;
                    }
                    else if (groupType == GroupType.DEPENDENCY)
                    {
                        Status = FileStatus.Nothing;
                    }

                    break;
            }
        }
    }
}
