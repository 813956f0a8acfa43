/*
 * Holds a registration reply, mapping JSON fields success, message and token; strings default to
 * empty.
 */
using System.Text.Json.Serialization;

namespace AlveRa
{
    public class RegisterResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;

        [JsonPropertyName("token")]
        public string Token { get; set; } = string.Empty;
    }
}
