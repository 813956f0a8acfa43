/*
 * User preferences mapped to JSON keys: the download folder, whether audio and video are kept
 * apart, and whether files are sorted by genre. The initializers supply defaults for missing keys.
 */
using System.Text.Json;

namespace AlveRa;

public class UserSettings
{
    [System.Text.Json.Serialization.JsonPropertyName("download_folder")]
    public string DownloadFolder { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("separate_audio_video")]
    public bool SeparateAudioVideo { get; set; } = true;

    [System.Text.Json.Serialization.JsonPropertyName("organize_by_genre")]
    public bool OrganizeByGenre { get; set; } = false;
}
