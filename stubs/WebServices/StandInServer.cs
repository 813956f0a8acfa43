// Plain stand-in for the program's web services (sign-in, ads config, download register, plug-in
// updates), for trying the program and for the tests. It keeps accounts, sent codes, sessions and
// download counts in memory, and every account is on the free plan: it grants no membership. It
// serves the plug-ins found in a folder.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

namespace WebServices;

/// <summary>
/// Listens on one HTTP prefix and answers each request on its own task: anuncio.html gets a fixed
/// HTML page, a file under plugins/ is read from the plug-in folder, and other pages are routed by
/// last URL segment (plus the action query value for register_api.php) to handlers whose anonymous
/// objects are sent as JSON. An unknown page gives 404, and a thrown exception gives 500. Register
/// needs the code SendCode last stored in Outbox for that e-mail, and Status needs a token that
/// Login put in the session table.
/// </summary>
public class StandInServer
{
    private readonly HttpListener _listener = new HttpListener();
    private readonly ConcurrentDictionary<string, (string Nombre, string Password)> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> _sessions = new();
    private readonly ConcurrentDictionary<string, int> _downloads = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _prefix;
    private readonly string _pluginsFolder;

    /// <summary>
    /// The codes sent, by e-mail: the stand-in's outbox.
    /// </summary>
    public ConcurrentDictionary<string, string> Outbox { get; } = new(StringComparer.OrdinalIgnoreCase);

    public StandInServer(string prefix, string pluginsFolder = "plugins")
    {
        _prefix = prefix;
        _pluginsFolder = pluginsFolder;
        _listener.Prefixes.Add(prefix);
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ListenAsync);
    }

    public void Stop() => _listener.Close();

    private async Task ListenAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string[] segments = context.Request.Url!.Segments;
            string page = segments.Last();
            string? action = context.Request.QueryString["action"];
            if (page == "anuncio.html")
            {
                Send(response, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(AdPage));
                return;
            }
            if (segments.Length > 1 && segments[^2] == "plugins/")
            {
                string file = Path.Combine(_pluginsFolder, Path.GetFileName(Uri.UnescapeDataString(page)));
                if (File.Exists(file))
                    Send(response, "application/octet-stream", File.ReadAllBytes(file));
                else
                    response.StatusCode = 404;
                return;
            }
            object? reply = (page, action) switch
            {
                ("register_api.php", "send_code") => SendCode(JsonDocument.Parse(body).RootElement),
                ("register_api.php", "register") => Register(JsonDocument.Parse(body).RootElement),
                ("login.php", _) => Login(HttpUtility.ParseQueryString(body)),
                ("status.php", _) => Status(HttpUtility.ParseQueryString(body)),
                ("ads_config.php", _) => AdsConfig(context.Request.QueryString["plan"]),
                ("download_register.php", _) => RegisterDownload(context.Request.QueryString),
                ("plugins_update.php", _) => PluginsUpdate(),
                _ => null
            };
            if (reply == null)
            {
                response.StatusCode = 404;
                return;
            }
            Send(response, "application/json", JsonSerializer.SerializeToUtf8Bytes(reply));
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error: " + ex.Message);
            response.StatusCode = 500;
        }
        finally
        {
            response.Close();
        }
    }

    private static void Send(HttpListenerResponse response, string contentType, byte[] body)
    {
        response.ContentType = contentType;
        response.OutputStream.Write(body);
    }

    private static string Field(JsonElement json, string name) =>
        json.TryGetProperty(name, out var value) ? value.GetString() ?? string.Empty : string.Empty;

    private object SendCode(JsonElement json)
    {
        string email = Field(json, "email").Trim();
        if (email.Length == 0)
            return new { success = false, message = "Ingrese un correo electrónico." };

        string code = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
        Outbox[email] = code;
        Console.WriteLine($"Código para {email}: {code}");
        return new { success = true, message = $"Código enviado a {email}." };
    }

    private object Register(JsonElement json)
    {
        string email = Field(json, "email").Trim();
        if (!Outbox.TryGetValue(email, out string? sent) || sent != Field(json, "code"))
            return new { success = false, message = "El código de verificación no es válido." };
        if (!_accounts.TryAdd(email, (Field(json, "nombre"), Field(json, "password"))))
            return new { success = false, message = "Ya existe una cuenta con ese correo." };
        return new { success = true, message = "Cuenta creada." };
    }

    private object Login(System.Collections.Specialized.NameValueCollection form)
    {
        string email = form["email"] ?? string.Empty;
        if (!_accounts.TryGetValue(email, out var account) || account.Password != form["password"])
            return new { status = "error", message = "Credenciales incorrectas." };

        string token = RandomNumberGenerator.GetHexString(32);
        _sessions[token] = email;
        return new { status = "success", token };
    }

    private object Status(System.Collections.Specialized.NameValueCollection form)
    {
        if (!_sessions.TryGetValue(form["token"] ?? string.Empty, out string? email))
            return new { status = "error", message = "Sesión no válida." };

        var account = _accounts[email];
        return new { status = "success", user_info = new { nombre = account.Nombre, email, plan = "Gratis" } };
    }

    private const string AdPage =
        "<!DOCTYPE html><html lang=\"es\"><head><meta charset=\"utf-8\"><title>Anuncio</title></head>" +
        "<body><h1>Anuncio de prueba</h1><p>Este es el anuncio del servidor stand-in.</p></body></html>";

    private object AdsConfig(string? plan)
    {
        if (plan != "Gratis")
            return new { show_ads = false };
        return new { show_ads = true, ad_config = new { ad_url = _prefix + "anuncio.html", timer_seconds = 10, frequency_downloads = 3 } };
    }

    private object RegisterDownload(System.Collections.Specialized.NameValueCollection query)
    {
        int total = _downloads.AddOrUpdate(query["email"] ?? string.Empty, 1, (_, count) => count + 1);
        Console.WriteLine($"Descarga de {query["user"]} ({query["type"]}): {query["filename"]}");
        return new { status = "success", total_downloads = total };
    }

    private object PluginsUpdate()
    {
        var data = new Dictionary<string, object>();
        if (Directory.Exists(_pluginsFolder))
        {
            foreach (string file in Directory.GetFiles(_pluginsFolder, "*.exe"))
            {
                DateTime written = File.GetLastWriteTimeUtc(file);
                string url = _prefix + "plugins/" + Path.GetFileName(file);
                data[Path.GetFileNameWithoutExtension(file)] = new
                {
                    version = written.ToString("yyyy.MM.dd.HHmm", CultureInfo.InvariantCulture),
                    url_x64 = url,
                    url_x86 = url,
                    updated_at = written.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                };
            }
        }
        return new { status = "success", data };
    }
}
