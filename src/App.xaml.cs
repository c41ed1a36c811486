using SelteZa.Defs;
using SelteZa.Modules;
using System;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace SelteZa
{
    /// <summary>
    /// Creates the view models, signs the player in and shows the main window.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Base of the hub's file repository; relative paths resolve against it, so it ends in '/'.
        /// </summary>
        public static readonly Uri EvneNoHubUrl = new Uri(ConfigurationManager.AppSettings[nameof(EvneNoHubUrl)]);

        /// <summary>
        /// Base of the hub's API; ends in '/' like EvneNoHubUrl.
        /// </summary>
        public static readonly Uri EvneNoHubApiUrl = new Uri(ConfigurationManager.AppSettings[nameof(EvneNoHubApiUrl)]);

        public static readonly string LocalAppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelteZa");

        private Settings settings;
        private Updater updater;

        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            settings = new Settings();
            Asset.settings = settings;
            AssetGroup.settings = settings;
            // The setter invokes this without a null check, so it is attached before anything can
            // set the path. Updater is created below, before the player can change the path.
            settings.GameDataPathChanged += async (s, args) =>
            {
                updater.NotifyPropertyChanged(nameof(Updater.AssetsPageAvailable));
                await updater.VerifyAssets();
            };
            // The white- and blacklist methods don't save; this also runs on Environment.Exit.
            AppDomain.CurrentDomain.ProcessExit += (s, args) => settings.Save();

            updater = new Updater(settings);
            Tracker tracker = new Tracker();
            Game game = new Game(settings, updater, tracker);

            updater.AssetsVerified += async (s, args) =>
            {
                if (settings.AutoProcessAssets && updater.ChangeCount > 0)
                    await updater.ProcessAssets();
            };

            if (settings.UserToken == null)
                new LoginWindow(updater, settings).ShowDialog();

            try
            {
                await updater.VerifyUser();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error verifying user: " + ex.Message, "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }

            MainWindow = new MainWindow(settings, updater, tracker, game);
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow.Show();

            await ShowErrors(async () =>
            {
                await updater.GetCloudData();
                await updater.VerifyAssets();
            }, "Error loading cloud data: ");
            await ShowErrors(tracker.GetTrackerData, "Error loading tracker data: ");
            tracker.SetRegularUpdate();
        }

        private static async Task ShowErrors(Func<Task> job, string message)
        {
            try
            {
                await job();
            }
            catch (Exception ex)
            {
                MessageBox.Show(message + ex.Message, "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
