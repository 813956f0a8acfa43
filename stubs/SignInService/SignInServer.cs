// Plain stand-in for the membership web service, for trying the program and for the tests. It keeps
// accounts, sent codes and sessions in memory, and every account is on the free plan: it grants no
// membership.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

namespace SignInService;

public class SignInServer
{
    private readonly HttpListener _listener = new HttpListener();
    private readonly ConcurrentDictionary<string, (string Nombre, string Password)> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> _sessions = new();

    /// <summary>
    /// The codes sent, by e-mail: the stand-in's outbox.
    /// </summary>
    public ConcurrentDictionary<string, string> Outbox { get; } = new(StringComparer.OrdinalIgnoreCase);

    public SignInServer(string prefix)
    {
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
            string page = context.Request.Url!.Segments.Last();
            string? action = context.Request.QueryString["action"];
            object? reply = (page, action) switch
            {
                ("register_api.php", "send_code") => SendCode(JsonDocument.Parse(body).RootElement),
                ("register_api.php", "register") => Register(JsonDocument.Parse(body).RootElement),
                ("login.php", _) => Login(HttpUtility.ParseQueryString(body)),
                ("status.php", _) => Status(HttpUtility.ParseQueryString(body)),
                _ => null
            };
            if (reply == null)
            {
                response.StatusCode = 404;
                return;
            }
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(reply);
            response.ContentType = "application/json";
            response.OutputStream.Write(json);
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
}
