/*
 * A WPF view where the user checks items in a list and sets options for either audio (quality and
 * genre) or video (format and container). The constructor fills the list and shows the panel for
 * the chosen mode. The search box swaps the list's source for a filtered copy, while the check
 * state lives on the shared item objects, so it survives filtering. On download the checked items
 * and the chosen options are copied into public properties before Confirmed is raised, so a
 * handler reads them from those properties; Cancel only raises Cancelled.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;

namespace AlveRa;

public partial class PlaylistSelectionView : UserControl
{
    private List<PlaylistItem> _allItems = new List<PlaylistItem>();
    public List<PlaylistItem> SelectedItems { get; private set; } = new List<PlaylistItem>();
    public string SelectedAudioQuality { get; private set; } = "320k";
    public string SelectedGenre { get; private set; } = "Pop";
    private readonly bool _isAudioMode;

    public string SelectedVideoFormatKey { get; private set; } = string.Empty;
    public string SelectedVideoContainer { get; private set; } = "mp4";

    /// <summary>
    /// Always opens in audio mode and treats the second list as genres.
    /// </summary>
    public PlaylistSelectionView(List<PlaylistItem> items, List<string> genres) : this(items, genres, true)
    {
    }

    public PlaylistSelectionView(List<PlaylistItem> items, List<string> options, bool isAudioMode = true)
    {
        InitializeComponent();
        _isAudioMode = isAudioMode;

        // A null list becomes empty, so later filtering and selection never see null.
        _allItems = items ?? new List<PlaylistItem>();
        LstPlaylist.ItemsSource = _allItems;

        if (_isAudioMode)
        {
            PnlAudioOptions.Visibility = Visibility.Visible;
            PnlVideoOptions.Visibility = Visibility.Collapsed;

            CmbGenre.ItemsSource = options;
            if (options != null && options.Count > 0)
            {
                // Chooses "Adoracion" when the list contains it, otherwise the first option.
                CmbGenre.SelectedItem = options.Contains("Adoracion") ? "Adoracion" : options.FirstOrDefault();
            }
        }
        else
        {
            PnlAudioOptions.Visibility = Visibility.Collapsed;
            PnlVideoOptions.Visibility = Visibility.Visible;

            if (options != null && options.Count > 0)
            {
                CmbVideoFormats.ItemsSource = options;
                CmbVideoFormats.SelectedIndex = 0;
            }
        }
    }

    private void ChkSelectAll_Click(object sender, RoutedEventArgs e)
    {
        bool selectAll = ChkSelectAll.IsChecked ?? false;
        foreach (var item in _allItems)
        {
            // Sets every item, including ones hidden by the current search filter.
            item.IsSelected = selectAll;
        }
        // Re-reads the items so the check boxes show the state that was just set.
        LstPlaylist.Items.Refresh();
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The filter and both fields are lowercased, so matching ignores case: "ROCK" finds an
        // artist "Rock Band".
        string filter = TxtSearch.Text.Trim().ToLower();
        if (string.IsNullOrEmpty(filter))
        {
            LstPlaylist.ItemsSource = _allItems;
            return;
        }

        var filtered = _allItems.Where(i => 
            i.Title.ToLower().Contains(filter) || 
            i.Artist.ToLower().Contains(filter)
        ).ToList();

        LstPlaylist.ItemsSource = filtered;
    }

    private void BtnDownload_Click(object sender, RoutedEventArgs e)
    {
        // Reads from the full list rather than the filtered view, so checked items hidden by the
        // search are still included.
        SelectedItems = _allItems.Where(i => i.IsSelected).ToList();

        if (SelectedItems.Count == 0)
        {
            MessageBox.Show("Selecciona al menos un elemento para descargar.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (_isAudioMode)
        {
            // The quality comes from the item's Tag, not its text; with no tagged selection the
            // earlier value, "320k" at first, is kept.
            if (CmbAudioQuality.SelectedItem is ComboBoxItem selectedQuality && selectedQuality.Tag != null)
            {
                SelectedAudioQuality = selectedQuality.Tag.ToString() ?? "320k";
            }

            if (CmbGenre.SelectedItem != null)
            {
                SelectedGenre = CmbGenre.SelectedItem.ToString() ?? "Pop";
            }
        }
        else
        {
            if (CmbVideoFormats.SelectedItem != null)
            {
                // The format key is the option's text exactly as it was passed to the constructor.
                SelectedVideoFormatKey = CmbVideoFormats.SelectedItem.ToString() ?? "Mejor Calidad";
            }

            if (CmbVideoContainer.SelectedItem is ComboBoxItem selectedContainer && selectedContainer.Tag != null)
            {
                SelectedVideoContainer = selectedContainer.Tag.ToString() ?? "mp4";
            }
        }

        this.Confirmed?.Invoke(this, System.EventArgs.Empty);
    }

    public event System.EventHandler? Confirmed;
    public event System.EventHandler? Cancelled;

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        Cancelled?.Invoke(this, System.EventArgs.Empty);
    }
}
