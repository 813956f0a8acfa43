/*
 * Runs the main window of a desktop media downloader. At start it checks a saved session token
 * against a web API. A signed-in user can then scan a link with yt-dlp, pick items and formats in
 * an embedded dialog, and download video, TikTok, kids video or MP3 audio into a folder they can
 * configure. Every download button follows the same order: require a token, maybe show an ad based
 * on a locally kept download count, scan the link into PlaylistItem rows, show
 * PlaylistSelectionView, then run yt-dlp once per chosen item on a worker thread and report each
 * file to the server. All embedded views (login, register, plugins, settings, ad, selection) share
 * one overlay container, and hiding it always refreshes the grouped file list. Settings, token,
 * plugin versions and download count are files in the roaming data folder; plugins and default
 * downloads live in the local one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Linq;

namespace AlveRa
{
    public partial class MainWindow : Window
    {
        // Definir rutas utilizando Windows.Storage.ApplicationData (alineado con Store / MSIX AppContainer aislation)
        private static string GetLocalDataFolder()
        {
            // ApplicationData.Current needs package identity. Unpackaged runs fall back to
            // %AppData%\AlveRa.
            try
            {
                return Windows.Storage.ApplicationData.Current.LocalFolder.Path;
            }
            catch
            {
                // The fallback is the per-user roaming AppData folder, the same path
                // GetRoamingDataFolder falls back to.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlveRa");
            }
        }

        /// <summary>
        /// Uses the same fallback as GetLocalDataFolder. Outside a package, local and roaming data
        /// share one folder; inside a package they are separate, so the token and settings sit
        /// apart from plugins and downloads.
        /// </summary>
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

        /// <summary>
        /// Static initializers run in textual order, so AppDataFolder is resolved before
        /// PluginsFolder combines with it. Putting PluginsFolder first would pass null to
        /// Path.Combine, which throws.
        /// </summary>
        private static readonly string AppDataFolder = GetLocalDataFolder();
        private static readonly string PluginsFolder = Path.Combine(AppDataFolder, "Plugins");
        /// <summary>
        /// These instance fields read static folders that are already set before any instance
        /// exists. VerifyPluginsOnStartupAsync checks whether these executables are present.
        /// </summary>
        private readonly string YtdlpPath = Path.Combine(PluginsFolder, "yt-dlp.exe");
        private readonly string FfmpegPath = Path.Combine(PluginsFolder, "ffmpeg.exe");

        // Token guardado de forma segura / User roaming settings
        private static readonly string RoamingFolder = GetRoamingDataFolder();

        // Dirección de los servidores del programa; ALVERA_API_URL la sustituye
        private static string ServerBaseUrl => Environment.GetEnvironmentVariable("ALVERA_API_URL") ?? "https://alvera.com/";

        /// <summary>
        /// Holds the session token as plain text. CheckSessionToken verifies it if the file exists
        /// and asks for login if it does not, and Logout deletes it.
        /// </summary>
        private readonly string TokenFile = Path.Combine(RoamingFolder, "session_token.dat");
        /// <summary>
        /// Cached total download count. The ad check reads it, and it is overwritten after each
        /// registered download.
        /// </summary>
        private readonly string TotalDownloadsFile = Path.Combine(RoamingFolder, "total_downloads.json");
        /// <summary>
        /// Genre names fill the converter combo box and, sorted, the audio selection dialog. The
        /// chosen genre becomes an MP3 tag and, when sorting by genre, a subfolder name.
        /// </summary>
        private readonly string[] Genres = new string[]
        {
            "Bachata", "Balada", "Cumbia", "Merengue", "Tipico", "Vallenato", "Plena", "Trap", "Reggaeton", "Afro House", "Afro Beats", "Guaracha", "Electronica", "Dembow", "Corridos", "Pop", "Rock", "Hip Hop", "Jazz", "Blues", "Clásica", "Salsa", "Ranchera", "Adoracion", "Trapchata", "Soca", "Haitiano", "Rap", "Voz", "Ponche", "Mix", "Audio"
        };

        /// <summary>
        /// An empty _token means signed out, and every download handler tests this before doing
        /// anything else.
        /// </summary>
        private string _token = string.Empty;
        private string _currentUserEmail = string.Empty;
        /// <summary>
        /// Shown in SettingsView until a status check supplies a date. The same text is the
        /// fallback when the server sends neither date field.
        /// </summary>
        private string _currentUserExpirationDate = "Permanente / Admin";
        /// <summary>
        /// Root for downloads and for the file list. It starts under the local data folder and may
        /// be replaced by a saved setting or by SettingsView.
        /// </summary>
        private string DownloadFolder;
        private readonly string SettingsFile = Path.Combine(RoamingFolder, "user_settings.json");
        /// <summary>
        /// _userSettings is the persisted copy. The three runtime fields below are copied into it
        /// only in SaveUserSettings and out of it only in LoadUserSettings.
        /// </summary>
        private UserSettings _userSettings = new UserSettings();
        /// <summary>
        /// _separateAudioVideo splits downloads into Audio and Video subfolders. _organizeByGenre
        /// adds a genre level under Audio, and only while that split is on.
        /// </summary>
        private bool _separateAudioVideo = true;
        private bool _organizeByGenre = false;
        /// <summary>
        /// Stays null until FetchAdsConfigAsync succeeds; while it is null, downloads never wait
        /// for an ad.
        /// </summary>
        private AdsApiResponse? _adsConfig;

        public MainWindow()
        {
            // InitializeComponent must run first because the steps below use CmbGenre and
            // LstFiles.
            InitializeComponent();
            // Folders are created before settings load, so the default download path exists even
            // when no settings file is present.
            Directory.CreateDirectory(AppDataFolder);
            Directory.CreateDirectory(PluginsFolder);
            DownloadFolder = Path.Combine(AppDataFolder, "Downloads");
            Directory.CreateDirectory(DownloadFolder);
            
            // Settings load after the default is set, so a saved DownloadFolder replaces it before
            // the first file list scan.
            LoadUserSettings();

            // Carga alfabética de géneros
            CmbGenre.ItemsSource = Genres.OrderBy(g => g).ToList();
            // Strings compare by value, and the sorted list contains this entry, so an existing
            // item is selected.
            CmbGenre.SelectedItem = "Adoracion";

            // First scan of the download folder; it runs before any sign-in.
            RefreshFileList();

            // The session check is deferred until Loaded, after construction has finished.
            this.Loaded += MainWindow_Loaded;
        }

        // --- CONTEO DE DESCARGAS Y PUBLICIDAD ---
        private int GetLocalTotalDownloads()
        {
            // A missing file, unreadable file or bad JSON gives 0, so the ad counter starts over
            // instead of failing a download.
            try
            {
                if (File.Exists(TotalDownloadsFile))
                {
                    var json = File.ReadAllText(TotalDownloadsFile);
                    var obj = JsonSerializer.Deserialize<LocalTotalDownloads>(json);
                    return obj?.TotalDownloads ?? 0;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Overwrites the whole file with the new count. Write errors are swallowed, so a failed
        /// save leaves the older count in place.
        /// </summary>
        private void SaveLocalTotalDownloads(int count)
        {
            try
            {
                var obj = new LocalTotalDownloads { TotalDownloads = count };
                string json = JsonSerializer.Serialize(obj);
                File.WriteAllText(TotalDownloadsFile, json);
            }
            catch { }
        }

        /// <summary>
        /// Asks the server for the ad settings of the given plan. On any network or parse error
        /// _adsConfig keeps its previous value, which is null unless an earlier call succeeded.
        /// </summary>
        private async Task FetchAdsConfigAsync(string plan)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // The plan name is escaped because it goes into a query string.
                    string url = $"{ServerBaseUrl}api/ads_config.php?plan={Uri.EscapeDataString(plan)}";
                    string response = await client.GetStringAsync(url);
                    _adsConfig = JsonSerializer.Deserialize<AdsApiResponse>(response);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true when the download may go ahead. Without configuration, with ads off or
        /// without AdConfig it returns at once; otherwise it may show an AdView and wait for that
        /// view's result.
        /// </summary>
        private async Task<bool> CheckAndShowAdIfNeededAsync()
        {
            // An early true lets downloads proceed with no ad when the server gave no usable ad
            // data.
            if (_adsConfig == null || !_adsConfig.ShowAds || _adsConfig.AdConfig == null)
                return true;

            int currentTotal = GetLocalTotalDownloads();
            int freq = _adsConfig.AdConfig.FrequencyDownloads;

            // The count is tested as it will be after this download. With freq 5 and 9 stored, 10
            // % 5 == 0 and an ad shows; with 7 stored, 8 % 5 == 3 and none does. A freq of 0 or
            // less disables ads and also avoids dividing by zero.
            if (freq > 0 && (currentTotal + 1) % freq == 0)
            {
                // TaskCompletionSource turns the AdCompleted event into an awaitable result, so
                // the caller resumes only when the ad view raises it.
                var tcs = new TaskCompletionSource<bool>();
                var adView = new AdView(_adsConfig.AdConfig.AdUrl, _adsConfig.AdConfig.TimerSeconds);
                adView.AdCompleted += (s, result) =>
                {
                    HideOverlayView();
                    // The ad view's bool is returned as it is, so false stops the calling download
                    // handler.
                    tcs.SetResult(result);
                };
                ShowOverlayView(adView);
                // Suspends the download click until the ad view reports back. The overlay is
                // hidden inside the handler before the result is set.
                return await tcs.Task;
            }
            return true;
        }

        /// <summary>
        /// Reports one finished file to the server and syncs the local download count. If the reply
        /// contains total_downloads, that value replaces the local count; after any error or a
        /// reply without it, the local count goes up by one.
        /// </summary>
        private async Task RegisterDownloadApiAsync(string type, string filename)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // The user name is recovered by stripping the greeting from the welcome label.
                    // Changing that label's wording in CheckSessionToken or VerifyTokenAfterLogin
                    // therefore changes what is sent here.
                    string user = TxtWelcome.Text.Replace("¡Bienvenido, ", "").Replace("!", "");
                    // Every value is escaped for the query string. The filename is the one the
                    // caller builds, not necessarily the name on disk.
                    string url = $"{ServerBaseUrl}api/download_register.php?user={Uri.EscapeDataString(user)}&email={Uri.EscapeDataString(_currentUserEmail)}&type={Uri.EscapeDataString(type)}&filename={Uri.EscapeDataString(filename)}";
                    string response = await client.GetStringAsync(url);
                    using var doc = JsonDocument.Parse(response);
                    if (doc.RootElement.TryGetProperty("total_downloads", out var totalProp))
                    {
                        // GetInt32 throws on a value that is not an integer; the catch then falls
                        // through to the local increment below.
                        SaveLocalTotalDownloads(totalProp.GetInt32());
                        return;
                    }
                }
            }
            catch { }
            // Reached after any failure or when the reply has no total_downloads.
            SaveLocalTotalDownloads(GetLocalTotalDownloads() + 1);
        }

        /// <summary>
        /// Loaded handler; it starts the session check without awaiting it.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            CheckSessionToken();
        }

        /// <summary>
        /// Decides whether to open the plugins view. It opens when any of the four executables is
        /// missing from PluginsFolder, or when the server lists a plugin whose version differs from
        /// plugins_config.json or is absent from it. Any exception, being offline included, skips
        /// the view even if files are missing.
        /// </summary>
        private async Task VerifyPluginsOnStartupAsync()
        {
            try
            {
                // Computed before the network call but acted on only after the server reply has
                // been read.
                bool missingFile = !File.Exists(YtdlpPath) || !File.Exists(FfmpegPath) ||
                                   !File.Exists(Path.Combine(PluginsFolder, "ffplay.exe")) ||
                                   !File.Exists(Path.Combine(PluginsFolder, "ffprobe.exe"));

                using (HttpClient client = new HttpClient())
                {
                    // A User-Agent header is set on this request, unlike the other HttpClient
                    // calls in this class.
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("C# App");
                    // The reply is read as a status plus a map from plugin key to an object with a
                    // Version.
                    string response = await client.GetStringAsync(ServerBaseUrl + "plugins_update.php");
                    var remoteData = JsonSerializer.Deserialize<PluginApiResponse>(response);

                    string configPath = Path.Combine(RoamingFolder, "plugins_config.json");
                    LocalPluginsConfig localConfig = new LocalPluginsConfig();
                    if (File.Exists(configPath))
                        localConfig = JsonSerializer.Deserialize<LocalPluginsConfig>(File.ReadAllText(configPath)) ?? new LocalPluginsConfig();

                    bool needsUpdate = false;
                    // Only a reply with status "success" and a data map is compared. Any other
                    // reply leaves needsUpdate false, so only missing files can open the view.
                    if (remoteData?.Status == "success" && remoteData.Data != null)
                    {
                        foreach (var plugin in remoteData.Data)
                        {
                            // Example: local key A at "1.0" and remote A at "1.1" sets
                            // needsUpdate; a remote key with no local entry does too. Extra local
                            // keys are ignored, and the loop stops at the first difference.
                            if (!localConfig.InstalledVersions.TryGetValue(plugin.Key, out string? localVersion) || localVersion != plugin.Value.Version)
                            {
                                needsUpdate = true;
                                break;
                            }
                        }
                    }

                    if (missingFile || needsUpdate)
                    {
                        // The plugins view closes through the shared overlay like every other
                        // embedded view.
                        var pluginsView = new PluginsView();
                        pluginsView.CloseRequested += (s, args) => HideOverlayView();
                        ShowOverlayView(pluginsView);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Opens the plugins view on demand, with the same close handling as the startup check.
        /// </summary>
        private void BtnPlugins_Click(object sender, RoutedEventArgs e)
        {
            var pluginsView = new PluginsView();
            pluginsView.CloseRequested += (s, args) => HideOverlayView();
            ShowOverlayView(pluginsView);
        }

        /// <summary>
        /// Startup session check. It reads the saved token and asks ApiService for its status off
        /// the UI thread. On success it fills the labels and fetches ad settings; a missing file or
        /// any other reply ends in Logout, which removes the token and shows login. Unlike
        /// VerifyTokenAfterLogin, it does not run the plugin check.
        /// </summary>
        private async void CheckSessionToken()
        {
            if (File.Exists(TokenFile))
            {
                // Trim drops surrounding whitespace, such as a trailing newline, from the stored
                // token.
                _token = File.ReadAllText(TokenFile).Trim();
                TxtStatus.Text = "Verificando token de sesión...";

                ApiService api = new ApiService();
                // Task.Run starts the call off the UI thread. The await resumes here on the UI
                // thread, so the label updates below are allowed.
                var status = await Task.Run(() => api.CheckStatusAsync(_token));

                if (status.Status == "success" && status.UserInfo != null)
                {
                    // Uses the first non-empty value of FechaExpiracion and FechaFinPlan,
                    // otherwise the fixed text. For example, an empty FechaExpiracion with
                    // FechaFinPlan set uses FechaFinPlan.
                    string expirationDate = !string.IsNullOrEmpty(status.UserInfo.FechaExpiracion)
                        ? status.UserInfo.FechaExpiracion
                        : (!string.IsNullOrEmpty(status.UserInfo.FechaFinPlan) ? status.UserInfo.FechaFinPlan : "Permanente / Admin");

                    // The email and expiration text are kept for SettingsView, and the email is
                    // also sent with each download registration.
                    _currentUserEmail = status.UserInfo.Email;
                    _currentUserExpirationDate = expirationDate;

                    // This greeting format must stay in step with RegisterDownloadApiAsync, which
                    // strips it to recover the name.
                    TxtWelcome.Text = "¡Bienvenido, " + status.UserInfo.Nombre + "!";
                    TxtStatus.Text = "Membresía activa (" + status.UserInfo.Plan + ") - Expira: " + expirationDate;
                    
                    // Consultar publicidad
                    await FetchAdsConfigAsync(status.UserInfo.Plan);
                }
                else
                {
                    // A token the server does not accept is deleted with its file, so the next
                    // start asks for login again.
                    Logout(showLoginPrompt: true);
                }
            }
            else
            {
                Logout(showLoginPrompt: true);
            }
        }

        /// <summary>
        /// Clears the session: deletes the token file, empties token and email, and resets both
        /// labels. With showLoginPrompt the login view opens at once, and every caller here passes
        /// true.
        /// </summary>
        private void Logout(bool showLoginPrompt = true)
        {
            if (File.Exists(TokenFile))
            {
                File.Delete(TokenFile);
            }
            _token = string.Empty;
            _currentUserEmail = string.Empty;

            TxtWelcome.Text = "¡Bienvenido, Invitado!";
            TxtStatus.Text = "Sesión cerrada.";

            if (showLoginPrompt)
            {
                PromptLogin();
            }
        }

        /// <summary>
        /// Shows the login view and wires its three outcomes. On success the token is read again
        /// from TokenFile, so the login view must have written it there before the account is
        /// verified. Cancel leaves the user signed out.
        /// </summary>
        private void PromptLogin()
        {
            var loginView = new LoginView();
            loginView.LoginSuccess += (s, e) =>
            {
                if (File.Exists(TokenFile))
                    _token = File.ReadAllText(TokenFile).Trim();
                // VerifyTokenAfterLogin is async void and returns at its first await, so it keeps
                // running on its own.
                VerifyTokenAfterLogin();
                // This hide runs before any plugins view that the verification may open later, so
                // that view is not cleared right after it appears.
                HideOverlayView();
            };
            // Choosing registration replaces the login view in the shared container instead of
            // stacking on top of it.
            loginView.RegisterRequested += (s, e) => PromptRegister();
            loginView.Cancelled += (s, e) =>
            {
                TxtStatus.Text = "Sesión no iniciada.";
                HideOverlayView();
            };
            ShowOverlayView(loginView);
        }

        /// <summary>
        /// Shows the registration view. Success and going back both return to a fresh login view;
        /// cancel leaves the user signed out.
        /// </summary>
        private void PromptRegister()
        {
            var registerView = new RegisterView();
            registerView.RegistrationSuccess += (s, e) => PromptLogin();
            registerView.BackToLoginRequested += (s, e) => PromptLogin();
            registerView.Cancelled += (s, e) =>
            {
                TxtStatus.Text = "Sesión no iniciada.";
                HideOverlayView();
            };
            ShowOverlayView(registerView);
        }

        /// <summary>
        /// Runs after login. With a token it checks status like CheckSessionToken, then fetches ad
        /// settings and runs the plugin check, in that order. A failed status does not log out;
        /// only the status label set below changes.
        /// </summary>
        private async void VerifyTokenAfterLogin()
        {
            // An empty token means no token file was read after login, so nothing is checked.
            if (string.IsNullOrEmpty(_token)) return;

            TxtStatus.Text = "Cargando datos de usuario...";
            ApiService api = new ApiService();
            var status = await Task.Run(() => api.CheckStatusAsync(_token));

            if (status.Status == "success" && status.UserInfo != null)
            {
                string expirationDate = !string.IsNullOrEmpty(status.UserInfo.FechaExpiracion)
                    ? status.UserInfo.FechaExpiracion
                    : (!string.IsNullOrEmpty(status.UserInfo.FechaFinPlan) ? status.UserInfo.FechaFinPlan : "Permanente / Admin");

                _currentUserEmail = status.UserInfo.Email;
                _currentUserExpirationDate = expirationDate;

                TxtWelcome.Text = "¡Bienvenido, " + status.UserInfo.Nombre + "!";
                TxtStatus.Text = "Membresía activa (" + status.UserInfo.Plan + ") - Expira: " + expirationDate;
                
                // Consultar publicidad y ejecución local de plugin de comprobación remota
                await FetchAdsConfigAsync(status.UserInfo.Plan);
                // The plugin check runs only after a fresh login, not after a session restored at
                // startup.
                await VerifyPluginsOnStartupAsync();
            }
        }

        private void BtnLogout_Click(object sender, RoutedEventArgs e)
        {
            Logout(showLoginPrompt: true);
        }

        /// <summary>
        /// Reads user_settings.json into _userSettings and copies its values into the runtime
        /// fields. A missing file, bad JSON or a null result keeps the defaults, and a blank folder
        /// keeps the default download folder.
        /// </summary>
        private void LoadUserSettings()
        {
            try
            {
                if (File.Exists(SettingsFile))
                {
                    string json = File.ReadAllText(SettingsFile);
                    var loaded = JsonSerializer.Deserialize<UserSettings>(json);
                    if (loaded != null)
                    {
                        // The whole object is replaced, so any field absent from the file keeps
                        // the value a new UserSettings has.
                        _userSettings = loaded;

                        // Synchronize runtime properties
                        if (!string.IsNullOrWhiteSpace(_userSettings.DownloadFolder))
                        {
                            DownloadFolder = _userSettings.DownloadFolder;
                            // Creating the saved folder here lets later scans and downloads assume
                            // it exists.
                            Directory.CreateDirectory(DownloadFolder);
                        }

                        _separateAudioVideo = _userSettings.SeparateAudioVideo;
                        _organizeByGenre = _userSettings.OrganizeByGenre;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies the runtime fields into _userSettings first, so the file always holds the current
        /// choices, then writes indented JSON. Unlike loading, a failure here is shown to the user.
        /// </summary>
        private void SaveUserSettings()
        {
            try
            {
                _userSettings.DownloadFolder = DownloadFolder;
                _userSettings.SeparateAudioVideo = _separateAudioVideo;
                _userSettings.OrganizeByGenre = _organizeByGenre;

                var options = new JsonSerializerOptions { WriteIndented = true };
                string validJson = JsonSerializer.Serialize(_userSettings, options);
                File.WriteAllText(SettingsFile, validJson);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al guardar la configuración: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnClearUrl_Click(object sender, RoutedEventArgs e) => TxtUrl.Clear();

        private void BtnPasteUrl_Click(object sender, RoutedEventArgs e)
        {
            // Only text replaces the URL box; other clipboard content leaves it unchanged.
            if (Clipboard.ContainsText()) TxtUrl.Text = Clipboard.GetText();
        }

        /// <summary>
        /// Replaces each of \ / : * ? " &lt; &gt; | with an underscore. For example, "AC/DC: Live"
        /// becomes "AC_DC_ Live".
        /// </summary>
        private string SanitizeFilename(string name)
        {
            return System.Text.RegularExpressions.Regex.Replace(name, @"[\\/:*?""<>|]", "_");
        }

        // Quita comillas y barras finales para que el valor no pueda salir de su argumento entre comillas
        private static string SafeArg(string value)
        {
            // Null becomes empty. Example: the text "My\Song\" with its quotes becomes My\Song;
            // every quote goes, and only trailing backslashes are trimmed.
            return (value ?? string.Empty).Replace("\"", string.Empty).TrimEnd('\\');
        }

        /// <summary>
        /// Can be called from any thread because Dispatcher.Invoke runs the update on the UI
        /// thread. An empty statusText keeps the current text, so SetLoading(false, "") only stops
        /// the progress animation.
        /// </summary>
        private void SetLoading(bool isLoading, string statusText = "")
        {
            Dispatcher.Invoke(() =>
            {
                ProgressBar.IsIndeterminate = isLoading;
                if (!string.IsNullOrEmpty(statusText))
                    TxtStatus.Text = statusText;
            });
        }

        /// <summary>
        /// Returns the folder for one download and creates it. Without the split it is
        /// DownloadFolder; with it, Video or Audio below that, plus a sanitized genre folder for
        /// audio when sorting by genre. Example: root D, audio, genre "Hip Hop" gives D\Audio\Hip
        /// Hop, and a blank genre gives D\Audio\Sin Genero.
        /// </summary>
        private string GetTargetFolder(bool isAudio, string genre = "Pop")
        {
            string mainFolder = DownloadFolder;

            if (_separateAudioVideo)
            {
                string typeFolder = isAudio ? "Audio" : "Video";
                mainFolder = Path.Combine(mainFolder, typeFolder);

                if (isAudio && _organizeByGenre)
                {
                    string cleanGenre = string.IsNullOrWhiteSpace(genre) ? "Sin Genero" : SanitizeFilename(genre);
                    mainFolder = Path.Combine(mainFolder, cleanGenre);
                }
            }

            // CreateDirectory also creates missing parent folders, so every level appears in one
            // call.
            if (!Directory.Exists(mainFolder))
            {
                Directory.CreateDirectory(mainFolder);
            }

            return mainFolder;
        }

        // --- ESCANEO DINÁMICO YT-DLP DE PLAYLISTS MULTI-ELEMENTO ---
        private async Task<List<PlaylistItem>> ScanPlaylistAsync(string url)
        {
            // Lists a link's entries without downloading. yt-dlp with --flat-playlist --dump-json
            // prints one JSON object per line, and each line becomes a preselected PlaylistItem.
            // Lines that fail to parse are skipped, and a failure to start yt-dlp gives an empty
            // list.
            var items = new List<PlaylistItem>();
            // The whole scan runs on a thread-pool thread. items is read only after this await, so
            // it needs no locking.
            await Task.Run(async () =>
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = YtdlpPath,
                        Arguments = $"--flat-playlist --dump-json \"{SafeArg(url)}\"",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };

                    using (var proc = Process.Start(psi))
                    {
                        if (proc != null)
                        {
                            // Reading all output before WaitForExit keeps yt-dlp from blocking on
                            // a full output pipe.
                            string output = await proc.StandardOutput.ReadToEndAsync();
                            proc.WaitForExit();

                            if (!string.IsNullOrWhiteSpace(output))
                            {
                                // Splitting on both CR and LF, with empty entries removed, handles
                                // either line ending.
                                var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (var line in lines)
                                {
                                    try
                                    {
                                        var obj = Newtonsoft.Json.Linq.JObject.Parse(line);
                                        string title = obj["title"]?.ToString() ?? "Sin Título";
                                        // Artist falls back through artist, uploader and channel,
                                        // and then a fixed placeholder.
                                        string artist = obj["artist"]?.ToString() ?? obj["uploader"]?.ToString() ?? obj["channel"]?.ToString() ?? "Artista Desconocido";
                                        string id = obj["id"]?.ToString() ?? "";
                                        // If neither url nor webpage_url exists, a YouTube watch
                                        // URL is built from the id, which is empty when id is
                                        // missing too.
                                        string itemUrl = obj["url"]?.ToString() ?? obj["webpage_url"]?.ToString() ?? $"https://www.youtube.com/watch?v={id}";

                                        // A missing or null duration counts as 0. Example: 3725
                                        // seconds has Hours 1 and shows 01:02:05, while 245
                                        // seconds shows 04:05.
                                        double dur = obj["duration"]?.Value<double?>() ?? 0;
                                        TimeSpan t = TimeSpan.FromSeconds(dur);
                                        string durationStr = t.Hours > 0 ? t.ToString(@"hh\:mm\:ss") : t.ToString(@"mm\:ss");

                                        // Takes the last entry of the thumbnails list; when there
                                        // is none, the standard hqdefault image for the id is
                                        // used.
                                        string thumb = obj["thumbnails"]?.LastOrDefault()?["url"]?.ToString()
                                                    ?? $"https://img.youtube.com/vi/{id}/hqdefault.jpg";

                                        items.Add(new PlaylistItem
                                        {
                                            Title = title,
                                            Artist = artist,
                                            Url = itemUrl,
                                            Duration = durationStr,
                                            ThumbnailUrl = thumb,
                                            IsSelected = true
                                        });
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                }
                catch { }
            });
            // Failures give an empty list, never null.
            return items;
        }

        // =========================================================================
        // DESCARGAS GENERALES
        // =========================================================================
        private async void BtnDownloadVideo_Click(object sender, RoutedEventArgs e)
        {
            // Every download handler runs the same checks: this token guard, then the ad check,
            // then URL routing. The ad check runs before the URL is read or validated.
            if (string.IsNullOrEmpty(_token))
            {
                MessageBox.Show("Inicia sesión primero para realizar descargas.", "Sesión requerida", MessageBoxButton.OK, MessageBoxImage.Information);
                PromptLogin();
                return;
            }

            // False from the ad check ends the click without downloading.
            if (!await CheckAndShowAdIfNeededAsync())
            {
                return;
            }

            string url = TxtUrl.Text.Trim();
            // TikTok and YouTube Kids links are sent to their own buttons. These tests come before
            // the empty check; an empty string contains neither text, so order does not matter
            // there.
            if (url.Contains("tiktok.com"))
            {
                MessageBox.Show("Para descargar contenido de TikTok, por favor presione el botón 'Descargar TikTok'.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (url.Contains("youtubekids.com"))
            {
                MessageBox.Show("Para videos de YouTube Kids o restringidos, por favor use el botón 'Descargar Video Kids'.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (string.IsNullOrEmpty(url)) return;

            SetLoading(true, "Escaneando enlace y procesando metadatos...");
            var playlistItems = await ScanPlaylistAsync(url);

            // An empty list covers both an unreadable link and a missing yt-dlp.
            if (playlistItems == null || playlistItems.Count == 0)
            {
                SetLoading(false, "");
                MessageBox.Show("No se pudieron extraer videos del enlace proporcionado.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Maps each dialog label to a yt-dlp format selector. Each tries AVC video plus M4A
            // audio under the height cap, then any video plus audio under the cap, then the best
            // single file with no height limit. Example: 720p first asks for bestvideo with
            // height<=720 and a vcodec starting with avc.
            var formatMap = new Dictionary<string, string>
            {
                { "Mejor Calidad Disponible", "bestvideo[vcodec^=avc]+bestaudio[ext=m4a]/bestvideo+bestaudio/best" },
                { "1080p", "bestvideo[height<=1080][vcodec^=avc]+bestaudio[ext=m4a]/bestvideo[height<=1080]+bestaudio/best" },
                { "720p", "bestvideo[height<=720][vcodec^=avc]+bestaudio[ext=m4a]/bestvideo[height<=720]+bestaudio/best" },
                { "480p", "bestvideo[height<=480][vcodec^=avc]+bestaudio[ext=m4a]/bestvideo[height<=480]+bestaudio/best" },
                { "360p", "bestvideo[height<=360][vcodec^=avc]+bestaudio[ext=m4a]/bestvideo[height<=360]+bestaudio/best" }
            };

            SetLoading(false, "");

            var dialogView = new PlaylistSelectionView(playlistItems, formatMap.Keys.ToList(), false);
            // Runs when the user confirms. It reads the choices, closes the dialog, and downloads
            // the selected items one after another on a worker thread, registering each file as
            // soon as it finishes.
            dialogView.Confirmed += async (s, args) =>
            {
                string selectedName = dialogView.SelectedVideoFormatKey;
                // With no container chosen it uses mp4; an unknown format label falls back to best
                // video plus best audio.
                string selectedContainer = dialogView.SelectedVideoContainer ?? "mp4";
                string selectedFormatCmd = formatMap.ContainsKey(selectedName) ? formatMap[selectedName] : "bestvideo+bestaudio/best";
                var selectedItems = dialogView.SelectedItems;

                // The choices are already in locals, and the loop below uses only those.
                HideOverlayView();

                int total = selectedItems.Count;
                // Items run strictly in sequence: item i+1 starts only after item i's yt-dlp has
                // exited and its registration has returned. Three items show 1/3, 2/3 and 3/3.
                for (int i = 0; i < total; i++)
                {
                    var item = selectedItems[i];
                    // The status line shows the item's position and its scanned duration.
                    SetLoading(true, $"Descargando Video ({i + 1}/{total}): {item.Title} [{item.Duration}]...");
                    
                    // DownloadVideoProcess blocks until yt-dlp exits, so Task.Run keeps the window
                    // responsive.
                    await Task.Run(() => DownloadVideoProcess(item.Url, selectedFormatCmd, selectedContainer));
                    // The registered name is built from the scanned artist and title, not from the
                    // name yt-dlp writes.
                    await RegisterDownloadApiAsync(selectedContainer, $"{item.Artist} - {item.Title}.{selectedContainer}");
                }

                SetLoading(false, "¡Descarga de videos completada!");
                // This refresh picks up the new files once the batch is done; HideOverlayView
                // refreshed the list earlier, before any download started.
                RefreshFileList();
            };
            dialogView.Cancelled += (s, args) =>
            {
                HideOverlayView();
            };
            ShowOverlayView(dialogView);
        }

        /// <summary>
        /// Same flow as the video button, but only for TikTok links, with a scan of the link's own
        /// entries and TikTok output names.
        /// </summary>
        private async void BtnDownloadTikTok_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_token))
            {
                MessageBox.Show("Inicia sesión primero para realizar descargas.", "Sesión requerida", MessageBoxButton.OK, MessageBoxImage.Information);
                PromptLogin();
                return;
            }

            if (!await CheckAndShowAdIfNeededAsync())
            {
                return;
            }

            string url = TxtUrl.Text.Trim();
            if (string.IsNullOrEmpty(url)) return;

            // Only URLs containing tiktok.com pass; the test is a plain substring match.
            if (!url.Contains("tiktok.com"))
            {
                MessageBox.Show("Por favor, introduce un enlace válido de TikTok.", "URL inválida", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SetLoading(true, "Escaneando enlace de TikTok...");
            var tikTokItems = await ScanTikTokAsync(url);

            if (tikTokItems == null || tikTokItems.Count == 0)
            {
                SetLoading(false, "");
                MessageBox.Show("No se pudieron extraer datos del video de TikTok.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Two choices: the best single format, or MP4 video with M4A audio, falling back to a
            // single MP4 and then to best.
            var formatMap = new Dictionary<string, string>
            {
                { "Mejor Calidad Original (Recomendado)", "best" },
                { "Formato MP4 Estándar", "bv*[ext=mp4]+ba[ext=m4a]/b[ext=mp4] / best" }
            };

            SetLoading(false, "");

            // false opens the dialog in video mode with these format labels.
            var dialogView = new PlaylistSelectionView(tikTokItems, formatMap.Keys.ToList(), false);
            dialogView.Confirmed += async (s, args) =>
            {
                string selectedName = dialogView.SelectedVideoFormatKey;
                string selectedContainer = dialogView.SelectedVideoContainer ?? "mp4";
                // An unknown label falls back to "best".
                string selectedFormatCmd = formatMap.ContainsKey(selectedName) ? formatMap[selectedName] : "best";
                var selectedItems = dialogView.SelectedItems;

                HideOverlayView();

                int total = selectedItems.Count;
                for (int i = 0; i < total; i++)
                {
                    var item = selectedItems[i];
                    SetLoading(true, $"Descargando TikTok ({i + 1}/{total}): {item.Title}...");
                    
                    // The scanned title and artist are passed along because the output name is
                    // built from them, not from yt-dlp's template fields.
                    await Task.Run(() => DownloadTikTokProcess(item.Url, selectedFormatCmd, selectedContainer, item.Title, item.Artist));
                    await RegisterDownloadApiAsync(selectedContainer, $"TikTok_{item.Artist} - {item.Title}.{selectedContainer}");
                }

                SetLoading(false, "¡Descarga de TikTok completada!");
                RefreshFileList();
            };
            dialogView.Cancelled += (s, args) =>
            {
                HideOverlayView();
            };
            ShowOverlayView(dialogView);
        }

        /// <summary>
        /// Reads metadata for a TikTok link with --dump-json and without --flat-playlist. Titles
        /// are shortened and tagged with a quality label in brackets, which DownloadTikTokProcess
        /// removes again.
        /// </summary>
        private async Task<List<PlaylistItem>> ScanTikTokAsync(string url)
        {
            var items = new List<PlaylistItem>();
            await Task.Run(async () =>
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = YtdlpPath,
                        Arguments = $"--dump-json \"{SafeArg(url)}\"",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };

                    using (var proc = Process.Start(psi))
                    {
                        if (proc != null)
                        {
                            string output = await proc.StandardOutput.ReadToEndAsync();
                            proc.WaitForExit();

                            if (!string.IsNullOrWhiteSpace(output))
                            {
                                var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (var line in lines)
                                {
                                    try
                                    {
                                        // Titles longer than 50 characters are cut to 47 plus
                                        // "...", 50 in all; a 60-character description loses its
                                        // last 13 characters.
                                        var obj = Newtonsoft.Json.Linq.JObject.Parse(line);
                                        // TikTok title contains the complete description (text post) and hashtags
                                        string rawDescription = obj["title"]?.ToString() ?? obj["description"]?.ToString() ?? "TikTok Video";
                                        
                                        // Limit long descriptions for smooth layout look
                                        string niceTitle = rawDescription.Length > 50 ? rawDescription.Substring(0, 47) + "..." : rawDescription;
                                        
                                        string uploader = obj["uploader"]?.ToString() ?? obj["creator"]?.ToString() ?? obj["channel"]?.ToString() ?? "TikTok User";
                                        // Falls back to the scanned URL when webpage_url is
                                        // missing.
                                        string itemUrl = obj["webpage_url"]?.ToString() ?? url;
                                        
                                        int resolution = obj["height"]?.Value<int?>() ?? 0;
                                        // Example: height 1920 gives "1920p Vertical", and a
                                        // missing height gives "HD Original". The label is
                                        // appended to the title in brackets.
                                        string qualityLabel = resolution > 0 ? $"{resolution}p Vertical" : "HD Original";

                                        double dur = obj["duration"]?.Value<double?>() ?? 0;
                                        TimeSpan t = TimeSpan.FromSeconds(dur);
                                        string durationStr = t.Hours > 0 ? t.ToString(@"hh\:mm\:ss") : t.ToString(@"mm\:ss");

                                        // Falls back to the single thumbnail field and then to an
                                        // empty string; unlike the YouTube scans, no URL is built
                                        // from an id.
                                        string thumb = obj["thumbnails"]?.LastOrDefault()?["url"]?.ToString() ?? obj["thumbnail"]?.ToString() ?? "";

                                        items.Add(new PlaylistItem
                                        {
                                            Title = $"{niceTitle} [{qualityLabel}]",
                                            Artist = uploader,
                                            Url = itemUrl,
                                            Duration = durationStr,
                                            ThumbnailUrl = thumb,
                                            IsSelected = true
                                        });
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                }
                catch { }
            });
            return items;
        }

        /// <summary>
        /// Handles one YouTube or YouTube Kids video at a time. Kids links are moved to the
        /// youtube.com domain, and everything from the first &amp; on is dropped before scanning.
        /// </summary>
        private async void BtnDownloadKids_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_token))
            {
                MessageBox.Show("Inicia sesión primero para realizar descargas.", "Sesión requerida", MessageBoxButton.OK, MessageBoxImage.Information);
                PromptLogin();
                return;
            }

            if (!await CheckAndShowAdIfNeededAsync())
            {
                return;
            }

            string url = TxtUrl.Text.Trim();
            if (string.IsNullOrEmpty(url)) return;

            if (!url.Contains("youtube.com") && !url.Contains("youtu.be") && !url.Contains("www.youtubekids.com"))
            {
                MessageBox.Show("Por favor, introduce un enlace válido de YouTube o YouTube Kids.", "URL inválida", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Auto reemplaza dominio para asegurar búsqueda metadatos
            if (url.Contains("www.youtubekids.com"))
            {
                url = url.Replace("www.youtubekids.com", "www.youtube.com");
            }

            // Remueve colas de playlist para evitar capturar las canciones de un Mix
            if (url.Contains("&"))
            {
                // Example: watch?v=X&list=Y&index=2 keeps only watch?v=X.
                url = url.Substring(0, url.IndexOf('&'));
            }

            SetLoading(true, "Escaneando enlace de YouTube Kids...");
            var kidsItems = await ScanKidsVideoAsync(url);

            if (kidsItems == null || kidsItems.Count == 0)
            {
                SetLoading(false, "");
                MessageBox.Show("No se pudieron extraer los datos del video. Es posible que el enlace sea inaccesible.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Each selector is bv*+ba with a single-file fallback under the same height cap;
            // unlike the general video map, AVC is not preferred.
            var formatMap = new Dictionary<string, string>
            {
                { "Mejor Calidad Disponible", "bv*+ba/b" },
                { "1080p", "bv*[height<=1080]+ba/b[height<=1080]" },
                { "720p", "bv*[height<=720]+ba/b[height<=720]" },
                { "480p", "bv*[height<=480]+ba/b[height<=480]" },
                { "360p", "bv*[height<=360]+ba/b[height<=360]" }
            };

            SetLoading(false, "");

            var dialogView = new PlaylistSelectionView(kidsItems, formatMap.Keys.ToList(), false);
            dialogView.Confirmed += async (s, args) =>
            {
                string selectedName = dialogView.SelectedVideoFormatKey;
                string selectedContainer = dialogView.SelectedVideoContainer ?? "mp4";
                string selectedFormatCmd = formatMap.ContainsKey(selectedName) ? formatMap[selectedName] : "bestvideo+bestaudio/best";
                var selectedItems = dialogView.SelectedItems;

                HideOverlayView();

                int total = selectedItems.Count;
                for (int i = 0; i < total; i++)
                {
                    var item = selectedItems[i];
                    SetLoading(true, $"Descargando Video Kids ({i + 1}/{total}): {item.Title}...");
                    
                    // An error exit in DownloadKidsVideoProcess is rethrown at this await, so the
                    // remaining items are not downloaded.
                    await Task.Run(() => DownloadKidsVideoProcess(item.Url, selectedFormatCmd, selectedContainer));
                    await RegisterDownloadApiAsync(selectedContainer, $"Kids_{item.Artist} - {item.Title}.{selectedContainer}");
                }

                SetLoading(false, "¡Descarga de Video Kids completada!");
                RefreshFileList();
            };
            dialogView.Cancelled += (s, args) =>
            {
                HideOverlayView();
            };
            ShowOverlayView(dialogView);
        }

        /// <summary>
        /// Scans one Kids video with yt-dlp set to the default YouTube player client. Unlike the
        /// other scans, it also reads standard error and waits for exit asynchronously.
        /// </summary>
        private async Task<List<PlaylistItem>> ScanKidsVideoAsync(string url)
        {
            var items = new List<PlaylistItem>();

            await Task.Run(async () =>
            {
                try
                {
                    // The & trim is repeated here, so the scan covers one video even when called
                    // with an untrimmed URL.
                    string cleanUrl = url;
                    if (cleanUrl.Contains("&"))
                        cleanUrl = cleanUrl.Substring(0, cleanUrl.IndexOf('&'));

                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = YtdlpPath,
                        // Extrae el JSON de metadatos del video con el cliente por defecto
                        Arguments = $"--extractor-args \"youtube:player_client=default\" --dump-json \"{SafeArg(cleanUrl)}\"",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };

                    using (var proc = Process.Start(psi))
                    {
                        if (proc != null)
                        {
                            string output = await proc.StandardOutput.ReadToEndAsync();
                            // Both pipes are read to the end before waiting for exit, and the
                            // error text is discarded.
                            await proc.StandardError.ReadToEndAsync();
                            await proc.WaitForExitAsync();

                            if (!string.IsNullOrWhiteSpace(output))
                            {
                                var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (var line in lines)
                                {
                                    try
                                    {
                                        var obj = Newtonsoft.Json.Linq.JObject.Parse(line);
                                        string title = obj["title"]?.ToString() ?? "Video Kids";
                                        string channel = obj["uploader"]?.ToString() ?? obj["channel"]?.ToString() ?? "YouTube Kids";
                                        string id = obj["id"]?.ToString() ?? "";
                                        // Falls back to the trimmed URL when webpage_url is
                                        // missing.
                                        string itemUrl = obj["webpage_url"]?.ToString() ?? cleanUrl;

                                        double dur = obj["duration"]?.Value<double?>() ?? 0;
                                        TimeSpan t = TimeSpan.FromSeconds(dur);
                                        string durationStr = t.Hours > 0 ? t.ToString(@"hh\:mm\:ss") : t.ToString(@"mm\:ss");

                                        string thumb = obj["thumbnails"]?.LastOrDefault()?["url"]?.ToString()
                                                    ?? $"https://img.youtube.com/vi/{id}/hqdefault.jpg";

                                        items.Add(new PlaylistItem
                                        {
                                            Title = title,
                                            Artist = channel,
                                            Url = itemUrl,
                                            Duration = durationStr,
                                            ThumbnailUrl = thumb,
                                            IsSelected = true
                                        });
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                }
                catch { }
            });
            return items;
        }

        /// <summary>
        /// Downloads one Kids video with the chosen selector and container into the Video folder,
        /// or into the root when not split. Names follow Kids_&lt;artist or uploader&gt; -
        /// &lt;title&gt;.&lt;ext&gt;, and --no-overwrites keeps an existing file. A non-zero exit
        /// throws with yt-dlp's error output.
        /// </summary>
        private void DownloadKidsVideoProcess(string url, string formatCmd, string container)
        {
            // The genre argument has no effect for video, because GetTargetFolder uses it only for
            // audio.
            string folder = GetTargetFolder(false, "Pop");
            // %(artist,uploader)s uses artist when present and otherwise uploader. RefreshFileList
            // groups these files by the Kids_ prefix.
            string outputTemplate = Path.Combine(folder, "Kids_%(artist,uploader)s - %(title)s.%(ext)s");

            string cleanUrl = url;
            if (cleanUrl.Contains("&"))
                cleanUrl = cleanUrl.Substring(0, cleanUrl.IndexOf('&'));

            // Fuerza el extractor normal de YouTube y usa el formato elegido en la selección
            string args = $"--newline --progress --no-colors --ffmpeg-location \"{FfmpegPath}\" " +
                          $"--extractor-args \"youtube:player_client=default\" " +
                          $"-f \"{formatCmd}\" " +
                          $"--merge-output-format {container} " +
                          $"--parse-metadata \"%(artist,uploader)s:%(artist)s\" " +
                          $" -o \"{outputTemplate}\" --no-overwrites \"{SafeArg(cleanUrl)}\"";

            using (var proc = Process.Start(new ProcessStartInfo
            {
                FileName = YtdlpPath,
                Arguments = args,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            }))
            {
                if (proc != null)
                {
                    // Standard output is read to the end and dropped; standard error is kept for
                    // the exception message.
                    proc.StandardOutput.ReadToEnd();
                    string errOut = proc.StandardError.ReadToEnd();
                    proc.WaitForExit();
                    if (proc.ExitCode != 0)
                        throw new Exception("Error descargando Video Kids: " + errOut);
                }
            }
        }

        /// <summary>
        /// Downloads one TikTok item. Unlike the other downloaders, the file name comes from the
        /// scanned artist and title rather than from yt-dlp's metadata.
        /// </summary>
        private void DownloadTikTokProcess(string url, string formatCmd, string container, string title, string artist)
        {
            string folder = GetTargetFolder(false, "Pop");
            
            // Strip the quality label appended to the title
            string cleanTitle = title;
            // Removes the bracketed quality suffix added by ScanTikTokAsync. For example, "Dance
            // clip [1920p Vertical]" becomes "Dance clip"; LastIndexOf keeps any earlier brackets
            // in the description.
            if (cleanTitle.Contains("["))
            {
                cleanTitle = cleanTitle.Substring(0, cleanTitle.LastIndexOf('[')).Trim();
            }
            
            // Both parts are sanitized because they go straight into the path instead of through
            // yt-dlp's template fields.
            string cleanArtist = SanitizeFilename(artist);
            string cleanSafeTitle = SanitizeFilename(cleanTitle);
            
            // %(ext)s stays a yt-dlp field so the real extension gets filled in. The TikTok_
            // prefix drives grouping in RefreshFileList and parsing in LstFiles_SelectionChanged.
            string outputTemplate = Path.Combine(folder, $"TikTok_{cleanArtist} - {cleanSafeTitle}.%(ext)s");

            string args = $"--ffmpeg-location \"{FfmpegPath}\" " +
                          $"-f \"{formatCmd}\" " +
                          $"--merge-output-format {container} " +
                          $"-o \"{outputTemplate}\" " +
                          $"--no-overwrites \"{SafeArg(url)}\"";

            using (var proc = Process.Start(new ProcessStartInfo
            {
                FileName = YtdlpPath,
                Arguments = args,
                CreateNoWindow = true,
                UseShellExecute = false
            }))
            {
                if (proc != null) proc.WaitForExit();
            }
        }

        /// <summary>
        /// Downloads one video with the chosen selector and merge container into the video folder,
        /// named &lt;artist or uploader&gt; - &lt;title&gt;.&lt;ext&gt;, without overwriting. It
        /// waits for yt-dlp to exit and reads none of its output.
        /// </summary>
        private void DownloadVideoProcess(string url, string formatCmd, string container)
        {
            string folder = GetTargetFolder(false, "Pop");

            string outputTemplate = Path.Combine(folder, "%(artist,uploader)s - %(title)s.%(ext)s");

            string args = $"--ffmpeg-location \"{FfmpegPath}\" " +
                          $"-f \"{formatCmd}\" " +
                          $"--merge-output-format {container} " +
                          $"--parse-metadata \"%(artist,uploader)s:%(artist)s\" " +
                          $"-o \"{outputTemplate}\" --no-overwrites \"{SafeArg(url)}\"";

            using (var proc = Process.Start(new ProcessStartInfo
            {
                FileName = YtdlpPath,
                Arguments = args,
                CreateNoWindow = true,
                UseShellExecute = false
            }))
            {
                if (proc != null) proc.WaitForExit();
            }
        }

        // =========================================================================
        // DESCARGAR AUDIO Y CONVERTIR A MP3
        // =========================================================================
        private async void BtnDownloadAudio_Click(object sender, RoutedEventArgs e)
        {
            // Audio flow: the same guard, ad check and routing as the video button, then the
            // dialog in audio mode with the sorted genres. For each chosen item, yt-dlp extracts
            // MP3 with an embedded JPG thumbnail, artist-or-uploader metadata and fixed tags.
            if (string.IsNullOrEmpty(_token))
            {
                MessageBox.Show("Inicia sesión primero para realizar descargas.", "Sesión requerida", MessageBoxButton.OK, MessageBoxImage.Information);
                PromptLogin();
                return;
            }

            if (!await CheckAndShowAdIfNeededAsync())
            {
                return;
            }

            string url = TxtUrl.Text.Trim();

            if (url.Contains("tiktok.com"))
            {
                MessageBox.Show("Para descargar contenido de TikTok, por favor presione el botón 'Descargar TikTok'.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (url.Contains("youtubekids.com"))
            {
                MessageBox.Show("Para videos de YouTube Kids o restringidos, por favor use el botón 'Descargar Video Kids'.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (string.IsNullOrEmpty(url)) return;

            SetLoading(true, "Escaneando enlace de audio...");
            var playlistItems = await ScanPlaylistAsync(url);
            // Loading stops before the empty check here and inside it in the video flow; the
            // effect is the same.
            SetLoading(false, "");

            if (playlistItems.Count == 0)
            {
                MessageBox.Show("No se encontraron elementos.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // true selects audio mode, where the list passed holds genres instead of format
            // labels.
            var dialogView = new PlaylistSelectionView(playlistItems, Genres.OrderBy(g => g).ToList(), true);
            dialogView.Confirmed += async (s, args) =>
            {
                var selectedItems = dialogView.SelectedItems;
                // The quality from the dialog goes straight to --audio-quality.
                string selectedQuality = dialogView.SelectedAudioQuality;
                string selectedGenre = dialogView.SelectedGenre;

                HideOverlayView();

                int total = selectedItems.Count;
                for (int i = 0; i < total; i++)
                {
                    var item = selectedItems[i];
                    SetLoading(true, $"Descargando Audio ({i + 1}/{total}): {item.Title} [{item.Duration}]...");

                    // The folder is resolved for each item, using the one genre chosen for the
                    // whole batch.
                    string folder = GetTargetFolder(true, selectedGenre);
                    string outputTemplate = Path.Combine(folder, "%(artist,uploader)s - %(title)s.%(ext)s");

                    // safeTitle and safeArtist are the scanned values with quotes
                    // backslash-escaped. safeTitle feeds the title tag, and both form the name
                    // sent to the server.
                    string safeTitle = item.Title.Replace("\"", "\\\"");
                    // An empty artist is recorded as "CallaLor" in the registered filename.
                    string safeArtist = string.IsNullOrEmpty(item.Artist) ? "CallaLor" : item.Artist.Replace("\"", "\\\"");
                    int currentYear = DateTime.Now.Year;

                    string downloadArgs = $"--ffmpeg-location \"{FfmpegPath}\" " +
                                          $"-x --audio-format mp3 --audio-quality {selectedQuality} " +
                                          $"--embed-thumbnail --convert-thumbnails jpg --add-metadata " +
                                          $"--parse-metadata \"%(artist,uploader)s:%(artist)s\" " +
                                          $"--parse-metadata \"%(artist,uploader)s:%(album_artist)s\" " +
                                          $"--parse-metadata \"%(artist,uploader)s:%(composer)s\" " +
                                          $"--parse-metadata \"%(artist,uploader)s:%(performer)s\" " +
                                          $"--postprocessor-args \"ExtractAudio:-ar 44100\" " +
                                          $"--postprocessor-args \"Metadata:-metadata title=\\\"{SafeArg(safeTitle)}\\\" -metadata genre=\\\"{selectedGenre}\\\" -metadata track=\\\"{i + 1}\\\" -metadata comment=\\\"Optimizado por CallaLor.Com\\\" -metadata encoded_by=\\\"CallaLor\\\" -metadata copyright=\\\"{currentYear} CallaLor, Inc.\\\"\" " +
                                          $"-o \"{outputTemplate}\" --no-overwrites \"{SafeArg(item.Url)}\"";

                    // Waits for yt-dlp on a worker thread. If the process fails to start, this
                    // returns early and the item is still registered.
                    await Task.Run(() =>
                    {
                        var procStartInfo = new ProcessStartInfo();
                        procStartInfo.FileName = YtdlpPath;
                        procStartInfo.Arguments = downloadArgs;
                        procStartInfo.CreateNoWindow = true;
                        procStartInfo.UseShellExecute = false;
                        using (var proc = Process.Start(procStartInfo))
                        {
                            if (proc == null) return;
                            proc.WaitForExit();
                        }
                    });

                    await RegisterDownloadApiAsync("mp3", $"{safeArtist} - {safeTitle}.mp3");
                }

                SetLoading(false, "¡Audio descargado con éxito!");
                RefreshFileList();
            };
            dialogView.Cancelled += (s, args) =>
            {
                HideOverlayView();
            };
            ShowOverlayView(dialogView);
        }

        /// <summary>
        /// Converts the selected list file to MP3 with ffmpeg, using the artist, title, genre and
        /// bitrate from the side panel. The user first chooses whether to replace or keep the
        /// original. The result is written under a temporary name and moved into place only if it
        /// is non-empty.
        /// </summary>
        private async void BtnConvert_Click(object sender, RoutedEventArgs e)
        {
            if (LstFiles.SelectedItem is FileItem selected)
            {
                string inputPath = selected.FullPath;
                // The bitrate is the Tag of the chosen combo item, such as "192k", which is also
                // the value when nothing usable is selected.
                var selectedQualityTag = (CmbQuality.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "192k";
                string artist = TxtArtist.Text.Trim();
                string title = TxtTitle.Text.Trim();
                // The genre comes from the combo box filled in the constructor.
                string genre = CmbGenre.SelectedItem?.ToString() ?? "Pop";
                
                string fileTitle = Path.GetFileNameWithoutExtension(inputPath);
                // An empty title falls back to the file name without extension. An empty artist
                // falls back to "CallaLor".
                if (string.IsNullOrEmpty(title)) title = fileTitle;
                if (string.IsNullOrEmpty(artist)) artist = "CallaLor";

                var confirmResult = MessageBox.Show(
                    "¿Deseas eliminar el archivo original después de la conversión?\n\n" +
                    "• Sí: Se reemplazará el archivo original por el nuevo MP3.\n" +
                    "• No: Se conservará el original y el nuevo archivo se guardará como '(Audio)'.",
                    "Conservar archivo original",
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                if (confirmResult == MessageBoxResult.Cancel) return;
                // Yes deletes the source after success. No keeps it and adds " (Audio)" to the new
                // name: artist A, title T and No give "A - T (Audio).mp3".
                bool keepOriginal = (confirmResult == MessageBoxResult.No);

                SetLoading(true, "Convertiendo video a MP3 con carátula y metadatos...");

                await Task.Run(() =>
                {
                    try
                    {
                        string targetName = artist + " - " + title;
                        if (keepOriginal) targetName += " (Audio)";

                        string outputFilename = SanitizeFilename(targetName) + ".mp3";
                        // The output always goes to the root DownloadFolder, not to the Audio or
                        // genre subfolders, wherever the source file was.
                        string outputPath = Path.Combine(DownloadFolder, outputFilename);
                        // The temp name uses the first 8 hex characters of a new GUID, so a failed
                        // run never leaves a partial file under the final name.
                        string tempOutputPath = Path.Combine(DownloadFolder, "temp_" + Guid.NewGuid().ToString().Substring(0, 8) + ".mp3");

                        int currentYear = DateTime.Now.Year;
                        // Example: a title written Say "Hi" becomes Say Hi in the tag.
                        string safeTitle = SafeArg(title);
                        string safeArtist = SafeArg(artist);

                        // The input is opened twice. The -ss before the first -i applies only to
                        // that input: the whole audio comes from the second input, and the cover is
                        // the frame at second 1 of the first. That frame is encoded as MJPEG and
                        // tagged as the attached cover picture. ID3v2.3 is written.
                        string convArgs = $"-ss 00:00:01 -i \"{inputPath}\" -i \"{inputPath}\" " +
                                          $"-map 1:a:0 -map 0:v:0 -c:a libmp3lame -b:a {selectedQualityTag} -ar 44100 " +
                                          $"-c:v mjpeg -disposition:v:0 attached_pic " +
                                          $"-metadata:s:v title=\"Album cover\" -metadata:s:v comment=\"Cover (front)\" " +
                                          $"-metadata title=\"{safeTitle}\" " +
                                          $"-metadata artist=\"{safeArtist}\" " +
                                          $"-metadata album_artist=\"{safeArtist}\" " +
                                          $"-metadata album=\"{safeTitle}\" " +
                                          $"-metadata composer=\"{safeArtist}\" " +
                                          $"-metadata performer=\"{safeArtist}\" " +
                                          $"-metadata genre=\"{genre}\" " +
                                          $"-metadata comment=\"Optimizado por CallaLor.Com\" " +
                                          $"-metadata encoded_by=\"CallaLor\" " +
                                          $"-metadata copyright=\"{currentYear} CallaLor, Inc.\" " +
                                          $"-id3v2_version 3 \"{tempOutputPath}\" -y";

                        var procStartInfo = new ProcessStartInfo();
                        procStartInfo.FileName = FfmpegPath;
                        procStartInfo.Arguments = convArgs;
                        procStartInfo.CreateNoWindow = true;
                        procStartInfo.UseShellExecute = false;
                        using (var proc = Process.Start(procStartInfo))
                        {
                            // Waiting for exit makes sure the temp file is complete before its
                            // size is checked.
                            proc?.WaitForExit();
                        }

                        // ffmpeg's exit code is not read; a missing or empty temp file counts as
                        // failure. That happens, for example, when the source lacks the video
                        // stream that -map 0:v:0 needs.
                        if (File.Exists(tempOutputPath) && new FileInfo(tempOutputPath).Length > 0)
                        {
                            // This order matters when the source already has the target path. With
                            // Yes on a root file named "Artist - Title.mp3", the source is deleted
                            // first and the new file takes its place.
                            if (!keepOriginal && File.Exists(inputPath))
                            {
                                File.Delete(inputPath);
                            }

                            // File.Move throws when the target exists, so an older file with the
                            // same name is deleted first.
                            if (File.Exists(outputPath))
                            {
                                File.Delete(outputPath);
                            }

                            File.Move(tempOutputPath, outputPath);
                        }
                        else
                        {
                            if (File.Exists(tempOutputPath)) File.Delete(tempOutputPath);
                            // A MessageBox must be shown on the UI thread, so the call goes
                            // through the Dispatcher from this worker thread.
                            Dispatcher.Invoke(() => MessageBox.Show("No se pudo generar el archivo MP3. Asegúrate de que el video de origen tenga pista de audio y video.", "Error en conversión", MessageBoxButton.OK, MessageBoxImage.Error));
                        }
                    }
                    catch (Exception ex)
                    {
                        Dispatcher.Invoke(() => MessageBox.Show("Error al procesar el archivo: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error));
                    }
                });

                // Runs whatever the outcome inside the task was.
                SetLoading(false, "¡Proceso completado!");
                RefreshFileList();
            }
        }

        /// <summary>
        /// Rebuilds the list from every file under DownloadFolder and groups rows by category. The
        /// rules are checked in order: Audio folder or .mp3, then the TikTok_ and Kids_ prefixes,
        /// then Video folder or .mp4; anything else counts as a standard video.
        /// </summary>
        private void RefreshFileList()
        {
            var list = new List<FileItem>();
            if (!Directory.Exists(DownloadFolder)) return;

            var dir = new DirectoryInfo(DownloadFolder);
            // All subfolders are walked, so type and genre folders appear together in one grouped
            // list.
            var allFiles = dir.GetFiles("*.*", SearchOption.AllDirectories);

            foreach (var f in allFiles)
            {
                string name = f.Name;
                string category = "Videos Estándar";
                string iconPath = "pack://application:,,,/Assets/video.png";

                // Audio is tested first, so an MP3 named TikTok_... is grouped as audio. The
                // folder test is a substring match on the full path.
                if (f.FullName.Contains(Path.Combine(DownloadFolder, "Audio")) || f.Extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase))
                {
                    category = "Audios / Música";
                    iconPath = "pack://application:,,,/Assets/audio.png";
                }
                else if (name.StartsWith("TikTok_", StringComparison.OrdinalIgnoreCase))
                {
                    category = "Videos de TikTok";
                    iconPath = "pack://application:,,,/Assets/tik-tok.png";
                }
                else if (name.StartsWith("Kids_", StringComparison.OrdinalIgnoreCase))
                {
                    category = "Videos Kids (YouTube)";
                    iconPath = "pack://application:,,,/Assets/youtube-kids.png";
                }
                else if (f.FullName.Contains(Path.Combine(DownloadFolder, "Video")) || f.Extension.Equals(".mp4", StringComparison.OrdinalIgnoreCase))
                {
                    category = "Videos Estándar";
                    iconPath = "pack://application:,,,/Assets/video.png";
                }

                // Size example: 5,242,880 bytes / 1024 / 1024 gives 5.00 MB. The date is the
                // file's creation time.
                list.Add(new FileItem
                {
                    Nombre = name,
                    Fecha = f.CreationTime.ToString("yyyy-MM-dd HH:mm"),
                    Tamano = string.Format("{0:F2} MB", f.Length / 1024.0 / 1024.0),
                    FullPath = f.FullName,
                    Categoria = category,
                    IconPath = iconPath
                });
            }

            // Grouping on Categoria gives the list one header per category.
            var view = new CollectionViewSource { Source = list };
            view.GroupDescriptions.Add(new PropertyGroupDescription("Categoria"));
            LstFiles.ItemsSource = view.View;
        }

        /// <summary>
        /// Enables delete and convert only while something is selected. It fills the artist and
        /// title boxes from the file name so the converter starts with matching tags.
        /// </summary>
        private void LstFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool hasSelection = LstFiles.SelectedItem != null;
            BtnDelete.IsEnabled = hasSelection;
            BtnConvert.IsEnabled = hasSelection;

            if (hasSelection)
            {
                var item = LstFiles.SelectedItem as FileItem;
                if (item != null)
                {
                    string fileNameNoExt = Path.GetFileNameWithoutExtension(item.Nombre);
                    // The TikTok_ prefix written by DownloadTikTokProcess is removed first so it
                    // does not end up in the artist box.
                    if (fileNameNoExt.StartsWith("TikTok_"))
                    {
                        string withoutPrefix = fileNameNoExt.Substring(7); // Quita TikTok_
                        if (withoutPrefix.Contains(" - "))
                        {
                            // Splitting into at most 2 parts keeps any later " - " in the title:
                            // "A - B - C" gives artist A and title "B - C".
                            var split = withoutPrefix.Split(new string[] { " - " }, 2, StringSplitOptions.None);
                            TxtArtist.Text = split[0];
                            TxtTitle.Text = split[1];
                        }
                        else
                        {
                            TxtArtist.Text = "TikTok User";
                            TxtTitle.Text = withoutPrefix;
                        }
                    }
                    else if (fileNameNoExt.Contains(" - "))
                    {
                        var split = fileNameNoExt.Split(new string[] { " - " }, 2, StringSplitOptions.None);
                        TxtArtist.Text = split[0];
                        TxtTitle.Text = split[1];
                    }
                    else
                    {
                        // Without a " - " separator, the fixed fallback artist is used and the
                        // whole name becomes the title.
                        TxtArtist.Text = "CallaLor";
                        TxtTitle.Text = fileNameNoExt;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the double-clicked file through explorer.exe, which hands it to the default
        /// program for its type.
        /// </summary>
        private void LstFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (LstFiles.SelectedItem is FileItem item)
            {
                // A file removed outside the app since the last refresh is ignored without a
                // message.
                if (File.Exists(item.FullPath))
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "explorer.exe",
                            Arguments = $"\"{item.FullPath}\"",
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("No se pudo reproducir el archivo: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
        }

        /// <summary>
        /// Opens a folder in Explorer. When files are split and only one of Video and Audio exists,
        /// that one opens; if both or neither exist, the root opens.
        /// </summary>
        private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!Directory.Exists(DownloadFolder))
                {
                    Directory.CreateDirectory(DownloadFolder);
                }

                string targetFolder = DownloadFolder;
                if (_separateAudioVideo)
                {
                    string videoFolder = Path.Combine(DownloadFolder, "Video");
                    string audioFolder = Path.Combine(DownloadFolder, "Audio");
                    bool hasVideo = Directory.Exists(videoFolder);
                    bool hasAudio = Directory.Exists(audioFolder);

                    if (hasVideo && !hasAudio) targetFolder = videoFolder;
                    else if (hasAudio && !hasVideo) targetFolder = audioFolder;
                    else targetFolder = DownloadFolder;
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"\"{targetFolder}\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo abrir la carpeta: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            // && short-circuits, so the confirmation appears only when a file item is selected.
            if (LstFiles.SelectedItem is FileItem selected && MessageBox.Show("¿Eliminar " + selected.Nombre + "?", "Confirmar", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // The list is refreshed only after a successful delete; on error it stays as it
                // was.
                try { File.Delete(selected.FullPath); RefreshFileList(); }
                catch (Exception ex) { MessageBox.Show(ex.Message); }
            }
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => RefreshFileList();

        // --- CONFIGURACIÓN EXCLUSIVA DEL USUARIO ---
        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            // The view receives the current values; nothing here changes until SaveRequested
            // fires.
            var settingsView = new SettingsView(_currentUserEmail, _currentUserExpirationDate, DownloadFolder, _separateAudioVideo, _organizeByGenre);
            settingsView.SaveRequested += (s, args) =>
            {
                // Capturar valores de la vista antes de cerrarla
                DownloadFolder = settingsView.SelectedFolderPath;
                _separateAudioVideo = settingsView.SeparateAudioVideo;
                _organizeByGenre = settingsView.OrganizeByGenre;

                // The new folder is created before saving so that later scans and downloads find
                // it. HideOverlayView refreshes the file list afterwards.
                if (!Directory.Exists(DownloadFolder)) Directory.CreateDirectory(DownloadFolder);
                
                SaveUserSettings();
                HideOverlayView();
            };
            settingsView.LogoutRequested += (s, args) =>
            {
                HideOverlayView();
                // The overlay is hidden before logging out, so the login view that Logout opens is
                // not removed straight away.
                Logout(true);
            };
            settingsView.CancelRequested += (s, args) => HideOverlayView();
            ShowOverlayView(settingsView);
        }

        /// <summary>
        /// The URL comes from the button's Tag; a button without a string Tag does nothing.
        /// </summary>
        private void OpenSocialLink_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string url)
            {
                OpenUrl(url);
            }
        }

        /// <summary>
        /// Passes the URL to explorer.exe, which opens it with the default handler; errors are
        /// shown, not thrown.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"\"{url}\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo abrir el enlace: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // --- HELPERS PARA SUPERPONER VISTAS MODALES INCRUSTADAS ---
        private void ShowOverlayView(UIElement viewContent)
        {
            // Muestra la vista incrustada dentro del EmbeddedViewContainer
            EmbeddedViewContainer.Child = viewContent;
            // Only one embedded view exists at a time. Setting Child replaces whatever view was
            // showing, which is how login and register swap places.
            EmbeddedViewContainer.Visibility = Visibility.Visible;
            MainContentGrid.Opacity = 1.0; // El fondo principal sigue muy visible
            MainContentGrid.IsHitTestVisible = false; // Bloquea clics en el fondo detrás del modal incrustado
            EmbeddedViewContainer.Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)); // Sombra semi-transparente suave
        }

        private void HideOverlayView()
        {
            // Clears the shared container whichever view is open, so every close handler calls
            // this one method.
            EmbeddedViewContainer.Child = null;
            EmbeddedViewContainer.Visibility = Visibility.Collapsed;
            MainContentGrid.IsHitTestVisible = true; // Restaura interactividad
            MainContentGrid.Opacity = 1.0;
            // Every close refreshes the file list, which covers the end of the settings and
            // selection dialogs as well.
            RefreshFileList();
        }
    }
}
