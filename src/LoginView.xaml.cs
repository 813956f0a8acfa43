/*
 * Sign-in control that checks the email and password fields and calls ApiService.LoginAsync off
 * the UI thread. On success it writes the returned token to session_token.dat in a roaming data
 * folder, then raises LoginSuccess. Other buttons raise RegisterRequested or Cancelled, or open
 * the URL held in a button's Tag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace AlveRa
{
    public partial class LoginView : UserControl
    {
        public event EventHandler? LoginSuccess;
        public event EventHandler? RegisterRequested;
        public event EventHandler? Cancelled;

        /// <summary>
        /// Resolved once per process: the packaged-app roaming folder is tried first, and if that
        /// call throws, the per-user ApplicationData\AlveRa path is used instead.
        /// </summary>
        private static readonly string RoamingFolder = GetRoamingDataFolder();
        private readonly string TokenFile = Path.Combine(RoamingFolder, "session_token.dat");

        private static string GetRoamingDataFolder()
        {
            try
            {
                return Windows.Storage.ApplicationData.Current.RoamingFolder.Path;
            }
            catch
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlveRa");
            }
        }

        public LoginView()
        {
            InitializeComponent();
        }

        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            string email = TxtEmail.Text.Trim();
            // The password is trimmed as well, so leading and trailing spaces are dropped before
            // the request is sent.
            string password = TxtPassword.Password.Trim();

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                TxtError.Text = "Por favor ingresa tu correo y contraseña.";
                return;
            }

            // Disabling the button stops a second request while this one is awaited; it is
            // re-enabled only on failure.
            BtnLogin.IsEnabled = false;
            TxtError.Text = "Autenticando...";

            ApiService api = new ApiService();
            // Task.Run with an async lambda unwraps the inner task, so res is the ApiResponse
            // itself.
            ApiResponse res = await Task.Run(() => api.LoginAsync(email, password));

            // Success needs both the status text and a non-empty token; otherwise the server
            // message is shown, or the fallback text when it is null.
            if (res.Status == "success" && !string.IsNullOrEmpty(res.Token))
            {
                // The fallback folder may not exist yet; CreateDirectory does nothing when it
                // does, and WriteAllText replaces any earlier token.
                Directory.CreateDirectory(RoamingFolder);
                File.WriteAllText(TokenFile, res.Token);
                LoginSuccess?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                TxtError.Text = res.Message ?? "Credenciales incorrectas.";
                BtnLogin.IsEnabled = true;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Cancelled?.Invoke(this, EventArgs.Empty);
        }

        private void BtnRegister_Click(object sender, RoutedEventArgs e)
        {
            RegisterRequested?.Invoke(this, EventArgs.Empty);
        }

        private void OpenLink_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string url)
            {
                OpenUrl(url);
            }
        }

        private void OpenUrl(string url)
        {
            try
            {
                // The URL is passed to explorer.exe as a quoted argument; a failure shows a
                // warning box instead of propagating.
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = $"\"{url}\"", UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo abrir el enlace: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
