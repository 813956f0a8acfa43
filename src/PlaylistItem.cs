namespace AlveRa
{
    /// <summary>
    /// One entry found by a yt-dlp scan, shown in the selection view. No change notification:
    /// the view calls Items.Refresh() after changing IsSelected from code.
    /// </summary>
    public class PlaylistItem
    {
        public string Title { get; set; } = string.Empty;
        public string Artist { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public string Duration { get; set; } = string.Empty;
        public string ThumbnailUrl { get; set; } = string.Empty;
        public bool IsSelected { get; set; }
    }
}
