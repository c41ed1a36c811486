/*
 * Hosts the launcher's main window: the four objects passed in become read-only properties and the
 * window is its own DataContext, so XAML binds straight to them, while button handlers forward to
 * launching, verifying, applying or cancelling.
 */
using SelteZa.Modules;
using System.Windows;
using System.Windows.Controls;

namespace SelteZa
{
    /// <summary>
    /// Binds the view models; its handlers only call their methods.
    /// </summary>
    public partial class MainWindow : Window
    {
        public Settings Settings { get; }
        public Updater Updater { get; }
        public Tracker Tracker { get; }
        public Game Game { get; }

        public MainWindow(Settings settings, Updater updater, Tracker tracker, Game game)
        {
            Settings = settings;
            Updater = updater;
            Tracker = tracker;
            Game = game;

            InitializeComponent();
            // The properties raise no change notice, so they are set before this line; bindings
            // read them once it runs.
            DataContext = this;
        }

        private void Launch_Click(object sender, RoutedEventArgs e)
        {
            Game.LaunchGame();
        }

        private async void Verify_Click(object sender, RoutedEventArgs e)
        {
            await Updater.VerifyAssets();
        }

        private async void Apply_Click(object sender, RoutedEventArgs e)
        {
            await Updater.ProcessAssets();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Updater.Cancel();
        }

        /// <summary>
        /// XAML can't bind Inlines, so the coloured name is added here.
        /// </summary>
        private void PlayerName_Loaded(object sender, RoutedEventArgs e)
        {
            TextBlock textBlock = (TextBlock)sender;
            // Loaded can fire again when the element is reattached, and clearing first keeps the
            // name from appearing twice.
            textBlock.Inlines.Clear();
            textBlock.Inlines.Add(((TrackerData.PlayerData)textBlock.DataContext).ParsedName);
        }
    }
}
