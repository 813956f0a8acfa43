/*
 * Shows an ad link and, once the user opens it, counts down the seconds given to the constructor
 * before raising AdCompleted with true.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace AlveRa
{
    public partial class AdView : UserControl
    {
        private readonly string _adUrl;
        private int _secondsLeft;

        public event EventHandler<bool>? AdCompleted;

        public AdView(string adUrl, int seconds)
        {
            InitializeComponent();
            _adUrl = adUrl;
            _secondsLeft = seconds;
        }

        private async void BtnOpenAd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The link is opened through the shell so its default handler launches it; a
                // launch failure is swallowed, so the countdown still runs.
                Process.Start(new ProcessStartInfo { FileName = _adUrl, UseShellExecute = true });
            }
            catch { }

            BtnOpenAd.IsEnabled = false;
            TxtTimer.Visibility = Visibility.Visible;

            // With a count of zero or below, the loop is skipped and AdCompleted fires at once.
            while (_secondsLeft > 0)
            {
                TxtTimer.Text = $"Descarga habilitada en: {_secondsLeft} segundos...";
                await Task.Delay(1000);
                _secondsLeft--;
            }

            AdCompleted?.Invoke(this, true);
        }
    }
}
