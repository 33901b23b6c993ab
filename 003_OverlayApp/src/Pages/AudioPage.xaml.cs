using System.Windows;
using System.Windows.Controls;
using OverlayApp.Services;

namespace OverlayApp.Pages;

/// <summary>
/// System audio through CoreService's api/audio: output and microphone volume and mute, media
/// keys and the Windows sound dialogs.
/// </summary>
public partial class AudioPage : Page
{
    private readonly AudioService _audioService = new AudioService();
    // Set while the controls are filled from the service, so their handlers do not post back.
    private bool _isUpdating = true;

    public AudioPage()
    {
        InitializeComponent();
        var t = TranslationManager.Instance;
        MuteCheck.Content = t.T("Mute");
        MicMuteCheck.Content = t.T("Mute");
        SettingsButton.Content = t.T("Sound settings");
        MixerButton.Content = t.T("Volume mixer");
        ControlPanelButton.Content = t.T("Sound control panel");
        Loaded += async (s, e) => await LoadSettingsAsync();
    }

    private async Task LoadSettingsAsync()
    {
        _isUpdating = true;
        var settings = await _audioService.GetAudioSettingsAsync();
        if (settings != null)
        {
            OutputDeviceText.Text = "🔊 " + settings.OutputDevice;
            InputDeviceText.Text = "🎤 " + settings.InputDevice;
            VolumeSlider.Value = settings.Volume;
            MuteCheck.IsChecked = settings.IsMuted;
            MicVolumeSlider.Value = settings.MicrophoneVolume;
            MicMuteCheck.IsChecked = settings.IsMicrophoneMuted;
        }
        else
        {
            OutputDeviceText.Text = TranslationManager.Instance.T("Audio service unavailable");
        }
        VolumeText.Text = $"{VolumeSlider.Value:F0}%";
        MicVolumeText.Text = $"{MicVolumeSlider.Value:F0}%";
        _isUpdating = false;
    }

    private async void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (VolumeText == null) return;
        VolumeText.Text = $"{e.NewValue:F0}%";
        if (_isUpdating) return;
        await _audioService.SetAudioVolumeAsync((int)e.NewValue);
    }

    private async void OnMicVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (MicVolumeText == null) return;
        MicVolumeText.Text = $"{e.NewValue:F0}%";
        if (_isUpdating) return;
        await _audioService.SetMicVolumeAsync((int)e.NewValue);
    }

    private async void OnMuteChanged(object sender, RoutedEventArgs e)
    {
        if (_isUpdating) return;
        await _audioService.SetMuteAsync(MuteCheck.IsChecked == true);
    }

    private async void OnMicMuteChanged(object sender, RoutedEventArgs e)
    {
        if (_isUpdating) return;
        await _audioService.SetMicMuteAsync(MicMuteCheck.IsChecked == true);
    }

    private async void OnMediaClick(object sender, RoutedEventArgs e)
    {
        try
        {
            switch ((sender as Button)?.Tag as string)
            {
                case "Previous": await _audioService.MediaPreviousAsync(); break;
                case "PlayPause": await _audioService.MediaPlayPauseAsync(); break;
                case "Stop": await _audioService.MediaStopAsync(); break;
                case "Next": await _audioService.MediaNextAsync(); break;
            }
        }
        catch { } // The media calls do not catch; an unreachable service changes nothing.
    }

    private async void OnLaunchClick(object sender, RoutedEventArgs e)
    {
        try
        {
            switch ((sender as Button)?.Tag as string)
            {
                case "Settings": await _audioService.LaunchAudioSettingsAsync(); break;
                case "Mixer": await _audioService.LaunchAudioMixerAsync(); break;
                case "ControlPanel": await _audioService.LaunchAudioControlPanelAsync(); break;
            }
            ActionDispatcher.Instance.Execute("HidePanel");
        }
        catch { }
    }
}
