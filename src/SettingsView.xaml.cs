/*
 * Shows account details and download preferences seeded from constructor arguments, and lets the
 * user browse for, reset or open the download folder. The chosen values are exposed through
 * read-only properties that read the controls live, while the Save, Logout and Cancel buttons only
 * raise events. Nothing is stored here; the folder exists only as the text in TxtDownloadPath
 * until the folder is opened.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace AlveRa
{
    /// <summary>
    /// Lógica de interacción para SettingsView.xaml
    /// </summary>
    public partial class SettingsView : UserControl
    {
        public event EventHandler SaveRequested;
        public event EventHandler LogoutRequested;
        public event EventHandler CancelRequested;

        /// <summary>
        /// Each read reflects the current control state; IsChecked == true maps an indeterminate
        /// null to false.
        /// </summary>
        public string SelectedFolderPath => TxtDownloadPath.Text;
        public bool SeparateAudioVideo => ChkSeparateAudioVideo.IsChecked == true;
        public bool OrganizeByGenre => ChkOrganizeByGenre.IsChecked == true;

        /// <summary>
        /// Empty email or expiration show placeholders; currentFolder is displayed exactly as
        /// given.
        /// </summary>
        public SettingsView(string userEmail, string expirationDate, string currentFolder, bool separateAudioVideo = true, bool organizeByGenre = false)
        {
            InitializeComponent();
            
            TxtUserAccount.Text = string.IsNullOrEmpty(userEmail) ? "Sin Sesión Activa" : userEmail;
            TxtExpirationDate.Text = string.IsNullOrEmpty(expirationDate) ? "Expiración: Desconocida" : "Expiración: " + expirationDate;
            TxtDownloadPath.Text = currentFolder;
            ChkSeparateAudioVideo.IsChecked = separateAudioVideo;
            ChkOrganizeByGenre.IsChecked = organizeByGenre;

            TxtAppVersion.Text = "Versión: " + GetAppVersion();
        }

        private string GetAppVersion()
        {
            try
            {
                var version = Windows.ApplicationModel.Package.Current.Id.Version;
                return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
            }
            catch
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return version != null ? version.ToString() : "1.0.0.0";
            }
        }
        
        /// <summary>
        /// Same packaged-or-fallback pattern as the plugin folders, with a Downloads subfolder
        /// added.
        /// </summary>
        private string GetDefaultDownloadPath()
        {
            try { return System.IO.Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, "Downloads"); }
            catch { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlveRa", "Downloads"); }
        }

        private void BtnBrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Selecciona la carpeta principal de descargas",
                InitialDirectory = System.IO.Directory.Exists(TxtDownloadPath.Text) ? TxtDownloadPath.Text : Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)
            };

            if (dialog.ShowDialog() == true)
            {
                string selectedPath = dialog.FolderName;
                // Trailing separators are trimmed so GetFileName returns the last folder name:
                // "D:\Music\" gives "Music" instead of an empty string.
                string folderName = System.IO.Path.GetFileName(selectedPath.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
                
                // Example: picking D:\Music with no Audio or Video subfolder yields
                // D:\Music\GarriVex; picking a folder named AlveRa or GarriVex, or one already
                // holding Audio or Video, keeps it. Nothing is created here.
                if (!folderName.Equals("GarriVex", StringComparison.OrdinalIgnoreCase) && 
                    !folderName.Equals("AlveRa", StringComparison.OrdinalIgnoreCase) &&
                    !System.IO.Directory.Exists(System.IO.Path.Combine(selectedPath, "Audio")) &&
                    !System.IO.Directory.Exists(System.IO.Path.Combine(selectedPath, "Video")))
                {
                    selectedPath = System.IO.Path.Combine(selectedPath, "GarriVex");
                }
                TxtDownloadPath.Text = selectedPath;
            }
        }

        private void BtnDefaultFolder_Click(object sender, RoutedEventArgs e)
        {
            TxtDownloadPath.Text = GetDefaultDownloadPath();
        }

        private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string path = TxtDownloadPath.Text;
                if (!Directory.Exists(path))
                {
                    // Created first so the shell has a real folder to open, even for a freshly
                    // chosen path.
                    Directory.CreateDirectory(path);
                }

                // UseShellExecute is needed to hand a folder path to the shell; without it
                // Process.Start tries to run the path as a program.
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true,
                    Verb = "open"
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo abrir la carpeta: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnLogoutSettings_Click(object sender, RoutedEventArgs e)
        {
            LogoutRequested?.Invoke(this, EventArgs.Empty);
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Only raises the event; whoever handles it reads the properties above.
            SaveRequested?.Invoke(this, EventArgs.Empty);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            CancelRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
