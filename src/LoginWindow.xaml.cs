using SelteZa.Modules;
using System;
using System.Windows;

namespace SelteZa
{
    /// <summary>
    /// Asks for a name and a password, or lets the player go on as a guest. The token is stored in
    /// Settings for Updater.VerifyUser.
    /// </summary>
    public partial class LoginWindow : Window
    {
        private readonly Updater updater;
        private readonly Settings settings;

        public LoginWindow(Updater updater, Settings settings)
        {
            InitializeComponent();
            this.updater = updater;
            this.settings = settings;
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                LoginResult loginResult = await updater.LoginUser(NameBox.Text, PasswordBox.Password);
                if (loginResult.Token == null)
                {
                    ErrorText.Text = loginResult.Error;
                    return;
                }
                settings.UserToken = loginResult.Token;
                Close();
            }
            catch (Exception ex)
            {
                ErrorText.Text = ex.Message;
            }
        }

        private void Guest_Click(object sender, RoutedEventArgs e)
        {
            updater.LoginGuest();
            settings.UserToken = "";
            Close();
        }
    }
}
