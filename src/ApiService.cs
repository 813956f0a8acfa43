/*
 * Calls an HTTP service for login, session status and sign-up, and returns the deserialized
 * replies. Each endpoint URL joins a script name to a base address that is read from an
 * environment variable on every access, and every call shares one static HttpClient. Login and
 * status post form fields that include the app version. Sign-up posts JSON to one script, with an
 * action query naming the step. Each method turns an exception or a null result into an error
 * reply instead of throwing, so callers test Status or Success rather than catching.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace AlveRa;

public class ApiResponse
{
    /// <summary>
    /// The default of "error" makes a reply without a "status" key read as a failure.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public string Status { get; set; } = "error";

    [System.Text.Json.Serialization.JsonPropertyName("message")]
    public string? Message { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("token")]
    public string? Token { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("access_expires")]
    public string? AccessExpires { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("server_time")]
    public string? ServerTime { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("user_info")]
    public UserInfo? UserInfo { get; set; }
}

/// <summary>
/// The account returned by the status call. Either date may be empty.
/// </summary>
public class UserInfo
{
    [System.Text.Json.Serialization.JsonPropertyName("nombre")]
    public string Nombre { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("plan")]
    public string Plan { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("fecha_expiracion")]
    public string? FechaExpiracion { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("fecha_fin_plan")]
    public string? FechaFinPlan { get; set; }
}

public class ApiService
{
    /// <summary>
    /// The service's address: ALVERA_API_URL when set, read on each call.
    /// </summary>
    private static string ApiBaseUrl => Environment.GetEnvironmentVariable("ALVERA_API_URL") ?? "https://services.alvera.example/";
    private static string LoginApiUrl => ApiBaseUrl + "login.php";
    private static string StatusApiUrl => ApiBaseUrl + "status.php";
    private static string RegisterApiUrl => ApiBaseUrl + "register_api.php";
    /// <summary>
    /// One client instance is used by every method and every ApiService object.
    /// </summary>
    private static readonly HttpClient client = new HttpClient();

    private string GetAppVersion()
    {
        try
        {
            // Obtener la versión desde la manifestación del paquete MSIX
            var version = Windows.ApplicationModel.Package.Current.Id.Version;
            return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
        }
        catch
        {
            // Fallback si no corre como paquete MSIX
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return version != null ? version.ToString() : "1.0.0.0";
        }
    }

    public async Task<ApiResponse> LoginAsync(string email, string password)
    {
        try
        {
            var formContent = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("email", email),
                new KeyValuePair<string, string>("password", password),
                new KeyValuePair<string, string>("app_version", GetAppVersion())
            });

            // The body is read whatever the HTTP status code, so a server error reply is still
            // parsed; text that is not JSON makes Deserialize throw and ends in the catch below.
            var response = await client.PostAsync(LoginApiUrl, formContent);
            var jsonString = await response.Content.ReadAsStringAsync();

            var result = JsonSerializer.Deserialize<ApiResponse>(jsonString);
            // Deserialize returns null for a body that is the JSON literal null, so this branch
            // covers that case.
            if (result == null)
            {
                result = new ApiResponse { Status = "error", Message = "Error al procesar respuesta." };
            }
            return result;
        }
        catch (Exception ex)
        {
            // Connection failures, timeouts and parse errors all end here, with the exception text
            // appended to the message.
            return new ApiResponse { Status = "error", Message = "Error de conexión: " + ex.Message };
        }
    }

    /// <summary>
    /// Sends a token, such as the one a login reply carries, together with the app version. Expiry
    /// and server time come back as plain strings and are not parsed here.
    /// </summary>
    public async Task<ApiResponse> CheckStatusAsync(string token)
    {
        try
        {
            var formContent = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("token", token),
                new KeyValuePair<string, string>("app_version", GetAppVersion())
            });

            var response = await client.PostAsync(StatusApiUrl, formContent);
            var jsonString = await response.Content.ReadAsStringAsync();

            var result = JsonSerializer.Deserialize<ApiResponse>(jsonString);
            if (result == null)
            {
                result = new ApiResponse { Status = "error", Message = "Error al procesar respuesta." };
            }
            return result;
        }
        catch (Exception ex)
        {
            return new ApiResponse { Status = "error", Message = "Error de conexión: " + ex.Message };
        }
    }

public async Task<RegisterResponse> SendVerificationCodeAsync(string email)
    {
        try
        {
            var jsonPayload = JsonSerializer.Serialize(new { email = email });
            var httpContent = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

            // Both sign-up steps post to the same script, told apart only by the action query
            // value.
            var response = await client.PostAsync(RegisterApiUrl + "?action=send_code", httpContent);
            var jsonString = await response.Content.ReadAsStringAsync();

            var result = JsonSerializer.Deserialize<RegisterResponse>(jsonString);
            if (result == null)
            {
                result = new RegisterResponse { Success = false, Message = "Error al procesar respuesta." };
            }
            return result;
        }
        catch (Exception ex)
        {
            return new RegisterResponse { Success = false, Message = "Error de conexión: " + ex.Message };
        }
    }

    public async Task<RegisterResponse> RegisterUserAsync(string nombre, string email, string code, string password)
    {
        try
        {
            var jsonPayload = JsonSerializer.Serialize(new 
            { 
                nombre = nombre, 
                email = email, 
                code = code, 
                password = password 
            });
            var httpContent = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

            // Sends the code together with the account fields in one JSON body, under the action
            // "register".
            var response = await client.PostAsync(RegisterApiUrl + "?action=register", httpContent);
            var jsonString = await response.Content.ReadAsStringAsync();

            var result = JsonSerializer.Deserialize<RegisterResponse>(jsonString);
            if (result == null)
            {
                result = new RegisterResponse { Success = false, Message = "Error al procesar respuesta." };
            }
            return result;
        }
        catch (Exception ex)
        {
            return new RegisterResponse { Success = false, Message = "Error de conexión: " + ex.Message };
        }
    }
}
