/*
 * Runs ApiService against a StandInServer on a free loopback port and points ApiService at it
 * through ALVERA_API_URL, which the constructor sets and Dispose clears. xUnit builds a new
 * instance for each test, so each test gets a fresh server with no accounts, codes or sessions.
 * Each test therefore creates its own account through CreateAccountAsync, which reads the sent
 * code from the server's Outbox. The tests cover code-checked registration, login tokens, session
 * restore by token, and the error reported when nothing listens.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using WebServices;
using Xunit;

namespace AlveRa.Tests;

/// <summary>
/// ApiService against the web services stand-in. All in one class: ALVERA_API_URL is process-wide.
/// </summary>
public class ApiServiceTests : IDisposable
{
    private readonly StandInServer _server;
    private readonly ApiService _api = new ApiService();

    public ApiServiceTests()
    {
        string url = $"http://127.0.0.1:{FreePort()}/";
        _server = new StandInServer(url);
        _server.Start();
        Environment.SetEnvironmentVariable("ALVERA_API_URL", url);
    }

    public void Dispose()
    {
        _server.Stop();
        Environment.SetEnvironmentVariable("ALVERA_API_URL", null);
    }

    /// <summary>
    /// Binding to port 0 makes the OS pick a free port, which is read and then released; nothing
    /// reserves it until the server binds it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private async Task CreateAccountAsync(string email, string password)
    {
        Assert.True((await _api.SendVerificationCodeAsync(email)).Success);
        Assert.True((await _api.RegisterUserAsync("Ana", email, _server.Outbox[email], password)).Success);
    }

    [Fact]
    public async Task CreateAccount_NeedsTheCodeSentToThatEmail()
    {
        await CreateAccountAsync("ana@example.com", "clave123");

        await _api.SendVerificationCodeAsync("luis@example.com");
        // Picks a code that surely differs from the one sent: 111111 if the sent code is 000000,
        // otherwise 000000.
        string wrong = _server.Outbox["luis@example.com"] == "000000" ? "111111" : "000000";
        var refused = await _api.RegisterUserAsync("Luis", "luis@example.com", wrong, "clave");
        Assert.False(refused.Success);
        Assert.Equal("El código de verificación no es válido.", refused.Message);
    }

    [Fact]
    public async Task Login_GivesATokenOnlyForTheRightPassword()
    {
        await CreateAccountAsync("ana@example.com", "clave123");

        var ok = await _api.LoginAsync("ana@example.com", "clave123");
        Assert.Equal("success", ok.Status);
        Assert.False(string.IsNullOrEmpty(ok.Token));

        var refused = await _api.LoginAsync("ana@example.com", "otra");
        Assert.Equal("error", refused.Status);
        Assert.Equal("Credenciales incorrectas.", refused.Message);
    }

    [Fact]
    public async Task CheckStatus_RestoresTheSessionOfAKnownToken()
    {
        await CreateAccountAsync("ana@example.com", "clave123");
        string token = (await _api.LoginAsync("ana@example.com", "clave123")).Token!;

        var status = await _api.CheckStatusAsync(token);
        Assert.Equal("success", status.Status);
        Assert.NotNull(status.UserInfo);
        Assert.Equal("Ana", status.UserInfo!.Nombre);
        Assert.Equal("ana@example.com", status.UserInfo.Email);
        Assert.Equal("Gratis", status.UserInfo.Plan);

        Assert.Equal("error", (await _api.CheckStatusAsync("desconocido")).Status);
    }

    [Fact]
    public async Task NoServer_ReportsAConnectionError()
    {
        // Points ApiService at a port that was just released and has no listener, so the login
        // cannot connect.
        Environment.SetEnvironmentVariable("ALVERA_API_URL", $"http://127.0.0.1:{FreePort()}/");

        var result = await _api.LoginAsync("ana@example.com", "clave123");
        Assert.Equal("error", result.Status);
        Assert.StartsWith("Error de conexión", result.Message);
    }
}
