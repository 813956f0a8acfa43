/*
 * Checks a remote update endpoint for four keyed executables, compares the versions it reports
 * with those recorded in a local JSON journal, and lets the user download each one. On Loaded,
 * CheckPluginsAsync fetches the response into _remoteData, then UpdatePluginRow sets each row's
 * version text and button state. A button click uses its Tag as the key, saves the file from the
 * remote entry's URL as key.exe in the plugins folder, records the version in _localConfig, saves
 * the journal and repaints that row. A download needs a successful check first.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace AlveRa
{
    public partial class PluginsView : UserControl
    {
        /// <summary>
        /// Shared by every instance, so its default headers persist; the constructor adds a
        /// User-Agent only when none is set yet, which avoids duplicates.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Read on each access, so the variable is honoured at the next check; the base must end
        /// with a slash because the file name is appended by plain concatenation.
        /// </summary>
        private static string UpdateApiUrl => (Environment.GetEnvironmentVariable("ALVERA_API_URL") ?? "https://downloader-updates.example/") + "plugins_update.php";

        // CARPETAS: Binarios en AppData, journal JSON portable en Roaming
        private static readonly string RoamingFolder = GetRoamingDataFolder();
        private static readonly string AppDataFolder = GetLocalDataFolder();
        private static readonly string PluginsFolder = Path.Combine(AppDataFolder, "plugins");
        private static readonly string PluginsConfigFile = Path.Combine(RoamingFolder, "plugins_config.json");

        /// <summary>
        /// Accessing the current ApplicationData throws when the process has no package identity,
        /// so the path falls back to an AlveRa folder under the user's roaming ApplicationData.
        /// </summary>
        private static string GetLocalDataFolder()
        {
            try { return Windows.Storage.ApplicationData.Current.LocalFolder.Path; }
            catch { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlveRa"); }
        }

        /// <summary>
        /// Same fallback as GetLocalDataFolder, so when unpackaged the journal and the plugins
        /// subfolder share one AlveRa folder.
        /// </summary>
        private static string GetRoamingDataFolder()
        {
            try { return Windows.Storage.ApplicationData.Current.RoamingFolder.Path; }
            catch { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlveRa"); }
        }

        // Control de versiones local
        private LocalPluginsConfig _localConfig = new LocalPluginsConfig();
        /// <summary>
        /// Null until a check deserializes a reply, and replaced by each check; the download
        /// handler returns early while it is null or lacks the key.
        /// </summary>
        private PluginApiResponse _remoteData;

        public event EventHandler CloseRequested;

        public PluginsView()
        {
            InitializeComponent();
            // Makes sure the folder exists before any download writes key.exe into it; an existing
            // folder is left as is.
            Directory.CreateDirectory(PluginsFolder);
            if (client.DefaultRequestHeaders.UserAgent.Count == 0) client.DefaultRequestHeaders.UserAgent.ParseAdd("C# App");

            // A missing, empty or unreadable journal leaves an empty config, so every row starts
            // as "No Instalado".
            LoadLocalConfig();

            this.Loaded += async (s, e) => await CheckPluginsAsync();
        }

        /// <summary>
        /// JSON "null" yields a fresh config; read or parse errors are swallowed and keep the
        /// current one.
        /// </summary>
        private void LoadLocalConfig()
        {
            try
            {
                if (File.Exists(PluginsConfigFile))
                {
                    var json = File.ReadAllText(PluginsConfigFile);
                    _localConfig = JsonSerializer.Deserialize<LocalPluginsConfig>(json) ?? new LocalPluginsConfig();
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the whole journal; any error is swallowed, and the in-memory version still
        /// drives this session's rows.
        /// </summary>
        private void SaveLocalConfig()
        {
            try
            {
                var json = JsonSerializer.Serialize(_localConfig, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(PluginsConfigFile, json);
            }
            catch { }
        }

        public async Task CheckPluginsAsync()
        {
            ProgressBar.IsIndeterminate = true;
            TxtStatus.Text = "Consultando servidor...";

            try
            {
                var json = await client.GetStringAsync(UpdateApiUrl);
                _remoteData = JsonSerializer.Deserialize<PluginApiResponse>(json);

                // Only the exact status "success" with a non-null Data repaints rows; otherwise
                // they keep their previous text and buttons.
                if (_remoteData?.Status == "success" && _remoteData.Data != null)
                {
                    UpdatePluginRow("yt-dlp", TxtVerYtdlp, BtnYtdlp);
                    UpdatePluginRow("ffmpeg", TxtVerFfmpeg, BtnFfmpeg);
                    UpdatePluginRow("ffplay", TxtVerFfplay, BtnFfplay);
                    UpdatePluginRow("ffprobe", TxtVerFfprobe, BtnFfprobe);
                    TxtStatus.Text = "Verificación de plugins completada.";
                }
                else
                {
                    TxtStatus.Text = "Error al verificar plugins: el servidor no devolvió datos.";
                }
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Error al verificar plugins: " + ex.Message;
            }
            finally
            {
                ProgressBar.IsIndeterminate = false;
            }
        }

        /// <summary>
        /// File presence decides first, then plain string comparison. Example: key.exe exists,
        /// journal "1.2", web "1.3" gives Actualizar; both "1.3" gives a disabled Estable. If the
        /// web lacks the key, "Desconocida" never matches, so the row shows Actualizar but a click
        /// does nothing.
        /// </summary>
        private void UpdatePluginRow(string key, TextBlock txtVersion, Button btn)
        {
            string exePath = Path.Combine(PluginsFolder, key + ".exe");
            bool isDownloaded = File.Exists(exePath);

            // TryGetValue leaves localVer null when the key is absent; an existing file with no
            // journal entry therefore compares "No Instalado" and shows Actualizar.
            _localConfig.InstalledVersions.TryGetValue(key, out string localVer);
            localVer = localVer ?? "No Instalado";
            string remoteVer = _remoteData?.Data != null && _remoteData.Data.ContainsKey(key) ? _remoteData.Data[key].Version : "Desconocida";

            txtVersion.Text = $"Local: {localVer} | Web: {remoteVer}";

            if (!isDownloaded)
            {
                btn.Content = "Instalar";
                btn.IsEnabled = true;
                btn.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0DCAF0")); // Cyan
            }
            else if (localVer != remoteVer)
            {
                btn.Content = "Actualizar";
                btn.IsEnabled = true;
                btn.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFC107")); // Amarillo
            }
            else
            {
                // The only branch that disables the button, reached just when the file exists and
                // both versions match exactly.
                btn.Content = "Estable";
                btn.IsEnabled = false;
                btn.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#198754")); // Verde
            }
        }

        /// <summary>
        /// Shared by all four buttons; each Tag must equal both the remote dictionary key and the
        /// executable's base name.
        /// </summary>
        private async void BtnDownloadPlugin_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string key)
            {
                if (_remoteData?.Data == null || !_remoteData.Data.ContainsKey(key)) return;

                var item = _remoteData.Data[key];
                string targetPath = Path.Combine(PluginsFolder, key + ".exe");
                string downloadUrl = item.DownloadUrl;
                // Used only in status text; the URL comes unchanged from the remote entry.
                string archLabel = Environment.Is64BitOperatingSystem ? "x64" : "x86";

                // Disabled during the transfer so a second click cannot start an overlapping
                // download of the same file.
                btn.IsEnabled = false;
                ProgressBar.IsIndeterminate = true;
                TxtStatus.Text = $"Descargando {key}.exe ({archLabel})...";

                try
                {
                    // The whole file is buffered before writing, so a failed download leaves any
                    // existing key.exe untouched.
                    byte[] fileBytes = await client.GetByteArrayAsync(downloadUrl);
                    await File.WriteAllBytesAsync(targetPath, fileBytes);

                    // Recorded only after the write succeeded, so the journal follows the file on
                    // disk.
                    _localConfig.InstalledVersions[key] = item.Version;
                    SaveLocalConfig();
                    
                    TxtStatus.Text = $"¡{key}.exe ({archLabel}) instalado con éxito!";
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error al descargar {key}: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    ProgressBar.IsIndeterminate = false;
                    // Runs on success and failure alike; UpdatePluginRow restores the button's
                    // state from the file and versions.
                    TextBlock txt = GetTextBlockByKey(key);
                    UpdatePluginRow(key, txt, btn);
                }
            }
        }

        /// <summary>
        /// Must map the same keys to the same text blocks that CheckPluginsAsync passes for each
        /// row.
        /// </summary>
        private TextBlock GetTextBlockByKey(string key)
        {
            switch (key)
            {
                case "yt-dlp": return TxtVerYtdlp;
                case "ffmpeg": return TxtVerFfmpeg;
                case "ffplay": return TxtVerFfplay;
                case "ffprobe": return TxtVerFfprobe;
                default: return TxtVerYtdlp;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
