/*
 * Holds the launcher's chosen client and mod, decides whether a launch is allowed, and starts the
 * chosen executable. Every change of choice is written to Settings; when the Updater reports
 * assets verified, the remembered choices are restored from Settings, and after an asset pass any
 * choice that is no longer installed is cleared. A one-second timer polls for three game process
 * names so that IsGameRunning, CanLaunch and the button text follow the game's state. LaunchGame
 * checks CanLaunch, builds a command line from the mod's parameters plus an optional connect
 * argument, and shows failures in a message box.
 */
using SelteZa.Defs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Serialization;
using System.Windows.Documents;
using Newtonsoft.Json;

namespace SelteZa.Modules
{
    public class Game : BindingClass
    {
        /// <summary>
        /// Shared services passed in by the constructor: settings stores the remembered choices,
        /// and updater supplies the client list and the Busy state.
        /// </summary>
        private readonly Settings settings;
        private readonly Updater updater;
        private readonly Tracker tracker;

        /// <summary>
        /// Backing fields. The AssetsVerified handler writes these directly instead of using the
        /// setters, so restoring the defaults does not save them back to Settings.
        /// </summary>
        private ClientGroup selectedClient;
        private ModGroup selectedMod;
        private bool connectToPublic;
        /// <summary>
        /// Null until the updater has cloud data. Bindings get the updater's own collection.
        /// </summary>
        public ObservableCollection<ClientGroup> Clients { get => updater.CloudData?.ClientGroups; }
        /// <summary>
        /// Changing the client also raises Mods on the newly selected group, so a mod list bound to
        /// it reloads. Its name, or null, is then saved as the default client.
        /// </summary>
        public ClientGroup SelectedClient
        {
            get => selectedClient;
            set
            {
                if (selectedClient != value)
                {
                    selectedClient = value;

                    NotifyPropertyChanged(nameof(CanLaunch));
                    NotifyPropertyChanged(nameof(SelectedClient));
                    NotifyPropertyChanged(nameof(LaunchButtonString));

                    selectedClient?.NotifyPropertyChanged(nameof(ClientGroup.Mods));
                    settings.DefaultClient = selectedClient?.Name;
                }
            }
        }

        /// <summary>
        /// Unlike SelectedClient, this setter does not raise a SelectedMod change. It notifies only
        /// CanLaunch and the button text, then saves the mod name as the default.
        /// </summary>
        public ModGroup SelectedMod
        {
            get => selectedMod;
            set
            {
                if (selectedMod != value)
                {
                    selectedMod = value;

                    NotifyPropertyChanged(nameof(CanLaunch));
                    NotifyPropertyChanged(nameof(LaunchButtonString));

                    settings.DefaultMod = selectedMod?.Name;
                }
            }
        }

        /// <summary>
        /// A fresh two-entry list is built on every read; the first entry has a null Address.
        /// </summary>
        public ObservableCollection<ServerInfo> Servers { get => new ObservableCollection<ServerInfo> { new ServerInfo { Name = "None", Address = null }, new ServerInfo { Name = "EvneNo Public Server", Address = "public.playhub.example" } }; }
        /// <summary>
        /// Saved to Settings on change; no property change is raised here.
        /// </summary>
        public bool ConnectToPublic { 
            get => connectToPublic; 
            set {
                if(connectToPublic != value)
                {
                    connectToPublic = value;
                    settings.ConnectToPublic = value;
                }
            }
        }

        /// <summary>
        /// True only when the updater is idle, no game process is seen, both a client and a mod are
        /// chosen, the client lists the mod's Id in SupportedMods, and both are installed. For
        /// example, an installed mod whose Id is not in the client's SupportedMods still gives
        /// false.
        /// </summary>
        public bool CanLaunch
        {
            get => 
                !updater.Busy &&
                !IsGameRunning &&
                selectedClient != null &&
                selectedMod != null &&
                selectedClient.SupportedMods.Contains(selectedMod.Id) &&
                selectedClient.IsInstalled &&
                selectedMod.IsInstalled;
        }

        public string LaunchButtonString
        {
            // Checked in this order: the running state wins, then a missing client, then a missing
            // mod. With both chosen and the game stopped it shows the launch text even when
            // CanLaunch is false.
            get => IsGameRunning ? "JKA RUNNING..." : (selectedClient == null ? "NO CLIENT SELECTED" : (selectedMod == null ? "NO MOD SELECTED" : "LAUNCH JKA"));
        }

        /// <summary>
        /// Written by the detection timer and read by CanLaunch, the button text and LaunchGame.
        /// </summary>
        public bool IsGameRunning { get; set; }
        public Game(Settings settings, Updater updater, Tracker tracker)
        {
            this.settings = settings;
            this.updater = updater;
            this.tracker = tracker;

            // A System.Timers.Timer raises Elapsed on a thread-pool thread. Notifications are sent
            // only when the running state flips.
            System.Timers.Timer gameDetectTimer = new System.Timers.Timer(1000);
            gameDetectTimer.Elapsed += (sender, args) =>
            {
                try
                {
                    Process[] jamp = Process.GetProcessesByName("jamp");
                    Process[] openJK = Process.GetProcessesByName("openjk.x86");
                    Process[] eternalJK = Process.GetProcessesByName("eternaljk.x86");

                    // A process under any one of the three names counts as running.
                    var isRunning = jamp.Concat(openJK).Concat(eternalJK).Count() > 0;

                    if (IsGameRunning != isRunning)
                    {                      
                        IsGameRunning = isRunning;
                        
                        NotifyPropertyChanged(nameof(LaunchButtonString));
                        NotifyPropertyChanged(nameof(CanLaunch));
                    }
                }
                catch
                {
                    // If process enumeration throws, the game is treated as not running, and no
                    // notification is sent.
                    IsGameRunning = false;
                }
            };
            gameDetectTimer.Start();

            // The remembered client is restored only if no client is chosen yet and the match is
            // installed. The mod is then looked up by name inside that client's Mods, also only if
            // installed.
            updater.AssetsVerified += (s, e) =>
            {
                if (selectedClient == null)
                {
                    var clientMatch = Clients?.FirstOrDefault((o) => o.Name == settings.DefaultClient);

                    if (clientMatch != null && clientMatch.IsInstalled)
                    {
                        selectedClient = clientMatch;
                    }
                }

                if (selectedClient != null && selectedMod == null)
                {
                    var modMatch = selectedClient.Mods?.FirstOrDefault((o) => o.Name == settings.DefaultMod);

                    if (modMatch != null && modMatch.IsInstalled)
                    {
                        selectedMod = modMatch;
                    }
                }

                // Assigned to the field, not the property, so it is not saved again. A null
                // property name then refreshes every binding at once.
                connectToPublic = settings.ConnectToPublic;
                NotifyPropertyChanged(null);
            };

            // Going through the public setters saves a cleared choice as a null default. The mod
            // is also dropped whenever no client is selected, including when the client was
            // cleared just above.
            updater.AssetsProcessed += (s, e) =>
            {
                // reselect after update
                if(selectedClient != null && !selectedClient.IsInstalled)
                {
                    SelectedClient = null;
                }

                if (selectedMod != null)
                {
                    if (selectedClient == null || !selectedMod.IsInstalled)
                    {
                        SelectedMod = null;
                    }
                }
                NotifyPropertyChanged(null);
            };

            // Only Busy matters here, because CanLaunch depends on it.
            updater.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(updater.Busy))
                {
                    NotifyPropertyChanged(nameof(CanLaunch));
                }
            };
        }

        public void LaunchGame()
        {
            try
            {
                // Checked before CanLaunch so the user sees this specific message rather than the
                // generic one.
                if (IsGameRunning)
                    throw new Exception("JKA is already running");

                if (CanLaunch)
                {
                    // The existence check joins Executable onto GameDataPath. The start below uses
                    // the bare Executable name with GameDataPath as the working directory.
                    if (!File.Exists(Path.Combine(settings.GameDataPath, SelectedClient.Executable)))
                    {
                        throw new Exception($"Client {selectedClient.Name} executable not found");
                    }

                    var processInfo = new ProcessStartInfo(selectedClient.Executable)
                    {
                        WorkingDirectory = settings.GameDataPath
                    };

                    // The mod parameters come first and the connect argument is appended after
                    // them, joined by single spaces. For example, parameters "+set fs_game x" with
                    // the public server on give "+set fs_game x +connect" followed by the host.
                    var cmd = new List<string> { selectedMod.Paramstring };

                    if (connectToPublic)
                    {
                        cmd.Add("+connect public.playhub.example");
                    }

                    processInfo.Arguments = string.Join(" ", cmd);

                    Process.Start(processInfo);

                    // When ExitOnLaunch is set, the launcher process ends right after the game is
                    // started.
                    if (settings.ExitOnLaunch)
                    {
                        Environment.Exit(0);
                    }
                }
                else
                {
                    MessageBox.Show("Unable to launch", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show($"Error launching JKA\n{e.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    public class ServerInfo
    {
        public string Address { get; set; }
        public string Name { get; set; }
    }
}
