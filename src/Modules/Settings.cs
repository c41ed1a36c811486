/*
 * Keeps user preferences in an XML file under the app's local data folder. Property setters write
 * the whole file back when they change a value. The file stream is opened once in the constructor
 * and kept open; Read and Save both leave it positioned at the start, so either can safely run
 * next. Setting GameDataPath validates the folder and raises GameDataPathChanged before saving.
 * The asset and group id lists hold each id at most once, but they change only in memory until
 * some later Save.
 */
using SelteZa.Defs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace SelteZa.Modules
{
    public class Settings : BindingClass
    {
        /// <summary>
        /// Public fields, so XmlSerializer writes each one as an element. Their initializers are
        /// the values for a new file, and they remain for any element an existing file lacks.
        /// </summary>
        public class SettingsData
        {
            public bool firstrun = true;

            public string gamedatapath = "";
            
            public bool autoprocessassets = false;
            public bool exitonlaunch = false;

            public string usertoken;
            public string defaultclient = "";
            public string defaultmod = "";

            public bool connecttopublic = false;

            /// <summary>
            /// Id lists. The Add and Remove methods below check membership first, so each id
            /// appears at most once.
            /// </summary>
            public List<UInt32> blacklist = new List<UInt32>();
            public List<UInt32> whitelist = new List<UInt32>();

            public List<UInt32> groupblacklist = new List<UInt32>();
            public List<UInt32> groupwhitelist = new List<UInt32>();
        }

        private SettingsData settingsdata;

        /// <summary>
        /// Opened once by the constructor and kept open, so every Save rewrites the same stream in
        /// place.
        /// </summary>
        private XmlSerializer serializer;
        private FileStream filestream;

        public event EventHandler GameDataPathChanged;

        /// <summary>
        /// An invalid path throws and leaves the stored value untouched. A valid path is stored and
        /// saved even when it equals the current one.
        /// </summary>
        public string GameDataPath
        {
            get => settingsdata.gamedatapath;
            set
            {
                if (IsGameDataPathValid(value))
                {
                    settingsdata.gamedatapath = value;

                    // Listeners hear about the new path before the property notification and
                    // before the file is written.
                    GameDataPathChanged.Invoke(this, null);

                    NotifyPropertyChanged(nameof(GameDataPath));
                    
                    Save();
                }
                else
                {
                    throw new ArgumentException("Invalid GameData path");
                }

            }
        }
        public bool IsGameDataPathValid()
        {
            return IsGameDataPathValid(settingsdata.gamedatapath);
        }

        /// <summary>
        /// Valid only when the folder itself is named GameData (case-sensitive) and contains a Base
        /// subfolder. For example, C:\Games\GameData with Base inside passes, but
        /// C:\Games\GameData\ fails because GetFileName returns an empty string for a path that
        /// ends in a separator.
        /// </summary>
        public bool IsGameDataPathValid(string path)
        {
            return Directory.Exists(Path.Combine(path, "Base")) && Path.GetFileName(path) == "GameData";
        }

        /// <summary>
        /// This setter and the ones below write the file only when the value actually changes.
        /// </summary>
        public bool AutoProcessAssets 
        {
            get => settingsdata.autoprocessassets;
            set 
            {
                if (settingsdata.autoprocessassets != value)
                {
                    settingsdata.autoprocessassets = value;
                    Save();
                }
            }
        }

        public bool ExitOnLaunch
        {
            get => settingsdata.exitonlaunch;
            set
            {
                if (settingsdata.exitonlaunch != value)
                {
                    settingsdata.exitonlaunch = value;
                    Save();
                }
            }
        }

        public string UserToken
        {
            get => settingsdata.usertoken;
            set
            {
                if (settingsdata.usertoken != value)
                {
                    settingsdata.usertoken = value;
                    Save();
                }
            }
        }

        public string DefaultClient 
        {
            get => settingsdata.defaultclient;
            set 
            {
                if (settingsdata.defaultclient != value)
                {
                    settingsdata.defaultclient = value;
                    Save();
                }
            }
        }

        public string DefaultMod
        {
            get => settingsdata.defaultmod;
            set
            {
                if (settingsdata.defaultmod != value)
                {
                    settingsdata.defaultmod = value;
                    Save();
                }
            }
        }

        public bool ConnectToPublic {
            get => settingsdata.connecttopublic;
            set {
                if (settingsdata.connecttopublic != value) {
                    settingsdata.connecttopublic = value;
                    Save();
                }
            }
        }

        /// <summary>
        /// A linear scan of the in-memory list.
        /// </summary>
        public bool IsAssetInWhitelist(UInt32 id)
        {
            return settingsdata.whitelist.Contains(id);
        }

        /// <summary>
        /// Neither adding nor removing an id calls Save, so the change reaches the file only with
        /// the next Save.
        /// </summary>
        public void AddAssetToWhitelist(UInt32 id)
        {
            if (!IsAssetInWhitelist(id))
            {
                settingsdata.whitelist.Add(id);
            }
        }

        public void RemoveAssetFromWhitelist(UInt32 id)
        {
            if (IsAssetInWhitelist(id))
            {
                settingsdata.whitelist.Remove(id);
            }
        }

        public bool IsAssetInBlacklist(UInt32 id)
        {
            return settingsdata.blacklist.Contains(id);
        }

        public void AddAssetToBlacklist(UInt32 id)
        {
            if(!IsAssetInBlacklist(id))
            {
                settingsdata.blacklist.Add(id);
            }
        }

        public void RemoveAssetFromBlacklist(UInt32 id)
        {
            if (IsAssetInBlacklist(id))
            {
                settingsdata.blacklist.Remove(id);
            }
        }

        public bool IsGroupInWhitelist(UInt32 id)
        {
            return settingsdata.groupwhitelist.Contains(id);
        }

        public void AddGroupToWhitelist(UInt32 id)
        {
            if (!IsGroupInWhitelist(id))
            {
                settingsdata.groupwhitelist.Add(id);
            }
        }

        public void RemoveGroupFromWhitelist(UInt32 id)
        {
            if (IsGroupInWhitelist(id))
            {
                settingsdata.groupwhitelist.Remove(id);
            }
        }

        public bool IsGroupInBlacklist(UInt32 id)
        {
            return settingsdata.groupblacklist.Contains(id);
        }

        public void AddGroupToBlacklist(UInt32 id)
        {
            if (!IsGroupInBlacklist(id))
            {
                settingsdata.groupblacklist.Add(id);
            }
        }

        public void RemoveGroupFromBlacklist(UInt32 id)
        {
            if (IsGroupInBlacklist(id))
            {
                settingsdata.groupblacklist.Remove(id);
            }
        }

        /// <summary>
        /// FileMode.OpenOrCreate creates an empty file on first run. A zero-length file is treated
        /// as new and filled with defaults; anything else is deserialized.
        /// </summary>
        public Settings()
        {
            Directory.CreateDirectory(App.LocalAppDataFolder);

            filestream = new FileStream(Path.Combine(App.LocalAppDataFolder, "settings.xml"), FileMode.OpenOrCreate);
            serializer = new XmlSerializer(typeof(SettingsData));

            if (filestream.Length == 0)
            {
                settingsdata = new SettingsData();
                Save();
                Console.WriteLine("Creating settings file");
            }
            else
            {
                Read();
            }
        }

        /// <summary>
        /// Deserializes from the current position, which is the start on construction, then rewinds
        /// so the next Save overwrites from the beginning.
        /// </summary>
        private void Read()
        {
            settingsdata = (SettingsData)serializer.Deserialize(filestream);
            filestream.Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// Serializes from the start, then truncates at the end of the new XML so leftovers of a
        /// longer earlier version are cut off, and rewinds for the next Read or Save.
        /// </summary>
        public void Save()
        {
            serializer.Serialize(filestream, settingsdata);
            filestream.SetLength(filestream.Position);
            filestream.Seek(0, SeekOrigin.Begin);
        }
    }
}
