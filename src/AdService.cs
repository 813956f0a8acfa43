/*
 * Data shapes for ad settings read as JSON: whether ads show, the ad link with its timer and
 * download frequency, and a total download count.
 */
using System.Net.Http;
using System.Text.Json;

namespace AlveRa;

/// <summary>
/// Reply of ads_config.php for the user's plan. AdConfig may be absent.
/// </summary>
public class AdsApiResponse
{
    [System.Text.Json.Serialization.JsonPropertyName("show_ads")]
    public bool ShowAds { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("ad_config")]
    public AdConfigInfo? AdConfig { get; set; }
}

public class AdConfigInfo
{
    [System.Text.Json.Serialization.JsonPropertyName("ad_url")]
    public string AdUrl { get; set; } = string.Empty;

    /// <summary>
    /// The defaults of 10 and 1 stay when the JSON lacks these keys, because the deserializer sets
    /// only the properties it finds.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("timer_seconds")]
    public int TimerSeconds { get; set; } = 10;

    [System.Text.Json.Serialization.JsonPropertyName("frequency_downloads")]
    public int FrequencyDownloads { get; set; } = 1;
}

public class LocalTotalDownloads
{
    [System.Text.Json.Serialization.JsonPropertyName("total_downloads")]
    public int TotalDownloads { get; set; } = 0;
}
