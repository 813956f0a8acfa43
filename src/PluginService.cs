/*
 * Data shapes for plugin updates read as JSON: a server reply that gives each plugin's latest
 * version, date and download links per architecture, and a local map of installed version strings
 * by name.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace AlveRa;

public class PluginItemInfo
{
    [System.Text.Json.Serialization.JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("url_x64")]
    public string UrlX64 { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("url_x86")]
    public string UrlX86 { get; set; } = string.Empty;

    /// <summary>
    /// Excluded from JSON. Chooses the x64 link on a 64-bit operating system and the x86 link
    /// otherwise; the choice depends on the OS, not on the bitness of the running process.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DownloadUrl => Environment.Is64BitOperatingSystem ? UrlX64 : UrlX86;

    [System.Text.Json.Serialization.JsonPropertyName("updated_at")]
    public string UpdatedAt { get; set; } = string.Empty;
}

/// <summary>
/// Reply of plugins_update.php: the latest version of each plugin, keyed by plugin name.
/// </summary>
public class PluginApiResponse
{
    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("data")]
    public Dictionary<string, PluginItemInfo>? Data { get; set; }
}

public class LocalPluginsConfig
{
    [System.Text.Json.Serialization.JsonPropertyName("installed_versions")]
    public Dictionary<string, string> InstalledVersions { get; set; } = new Dictionary<string, string>();
}
