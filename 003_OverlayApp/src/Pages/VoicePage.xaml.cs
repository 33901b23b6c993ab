/*
 * Runs the voice settings page. It loads the language list and the settings from a local HTTP
 * service into the controls, and writes each later control change back through the shared
 * VoiceStore. Voice commands are added, edited and deleted by REST calls, each followed by a full
 * reload. A 500 ms timer polls the service for listening status and the last recognized phrase. A
 * SignalR wake-word event starts a five-second countdown bar, which microphone input can cut
 * short. Input peaks from the visualizer service resize nineteen bars in a triangle shape. The
 * _isUpdating flag marks control changes made by code, so a UI refresh does not write back to the
 * store.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using OverlayApp.Dialogs;
using OverlayApp.Models;
using OverlayApp.Services;

namespace OverlayApp.Pages;

public partial class VoicePage : Page
{
    private readonly HttpClient _httpClient;
    private readonly AudioService _audioService;
    private readonly AudioVisualizerService _audioVisualizer;
    /// <summary>
    /// Set to true and straight back to false in LoadAudioSettings; nothing else in this class
    /// reads it.
    /// </summary>
    private bool _isAudioUpdating;
    private DispatcherTimer? _statusTimer;
    private DispatcherTimer? _saveTimer;
    /// <summary>
    /// True from a wake-word event until the countdown completes or loud enough input stops it.
    /// </summary>
    private bool _isWaitingForCommand = false;
    /// <summary>
    /// Peaks that arrive before this time cannot stop the countdown.
    /// </summary>
    private DateTime _ignoreAudioUntil = DateTime.MinValue;

    public VoicePage()
    {
        // All relative routes below, such as api/voice/status, resolve against this local base
        // address.
        _httpClient = new HttpClient { BaseAddress = new Uri("http://localhost:5000/") };
        _audioService = new AudioService();
        _audioVisualizer = new AudioVisualizerService();
        InitializeComponent();
        // Not awaited, so the constructor returns while languages and settings are still loading.
        // The key controls stay locked by _isUpdating until RefreshKeyUI runs.
        LoadSettings();
        // Polling starts here, before the page is shown. OnLoaded restarts the same timer after
        // each Unloaded/Loaded cycle.
        StartStatusPolling();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // OnLoaded and OnUnloaded are mirror images. Every subscription and start made here is
        // undone there, so a page that leaves the visual tree stops monitoring and polling.
        LoadAudioSettings();
        _audioVisualizer.InputPeakChanged += OnInputPeakChanged;
        _audioVisualizer.StartMonitoring();
        _statusTimer?.Start();
        
        // Suscribirse a eventos de SignalR para reacción instantánea
        if (App.SignalR != null)
        {
            App.SignalR.VoiceStatusReceived += OnVoiceStatusReceived;
        }
    }
    
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _audioVisualizer.InputPeakChanged -= OnInputPeakChanged;
        _audioVisualizer.StopMonitoring();
        _statusTimer?.Stop();
        
        if (App.SignalR != null)
        {
            App.SignalR.VoiceStatusReceived -= OnVoiceStatusReceived;
        }
    }

    /// <summary>
    /// Only the wake-word flag is used here. Dispatcher.Invoke moves the work onto the UI thread
    /// because the countdown touches controls.
    /// </summary>
    private void OnVoiceStatusReceived(Services.VoiceStatus status)
    {
        if (status.WakeWordDetected)
        {
            Dispatcher.Invoke(() => StartCountdownAnimation());
        }
    }
    
    private void StartCountdownAnimation()
    {
        _isWaitingForCommand = true; // Actualizar lógica local
        // Example: a wake word at 12:00:00.000 means peaks before 12:00:01.500 are ignored. Only
        // after that can speech stop the bar.
        _ignoreAudioUntil = DateTime.Now.AddMilliseconds(1500); // No reaccionar a ecos del sonido

        // Limpiar animaciones previas
        CountdownBar.BeginAnimation(WidthProperty, null);
        // Passing null removes any running animation. A second wake word therefore restarts the
        // bar from full width instead of stacking animations.
        CountdownBar.BeginAnimation(OpacityProperty, null);

        double maxWidth = ((FrameworkElement)CountdownBar.Parent).ActualWidth;
        // ActualWidth is 0 before the parent has been laid out, so a fixed 300 px is used instead.
        if (maxWidth <= 0) maxWidth = 300; // Fallback

        // This base value is what the bar shows again once its Width animation is removed. That is
        // why StopCountdownAnimation hides it with Opacity.
        CountdownBar.Width = maxWidth;
        CountdownBar.Opacity = 1;
        CountdownBar.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 255, 0)); // Verde

        var animation = new DoubleAnimation
        {
            From = maxWidth,
            To = 0,
            Duration = TimeSpan.FromSeconds(5), // Duración del proceso
        };

        // Cuando termina la animación
        animation.Completed += (s, e) => 
        {
            _isWaitingForCommand = false;
        };
        
        CountdownBar.BeginAnimation(WidthProperty, animation);
    }
    
    private void StopCountdownAnimation()
    {
        // Detener animación si el usuario habló
        CountdownBar.BeginAnimation(WidthProperty, null);
        // Removing the animation returns Width to the full base width set in
        // StartCountdownAnimation, so the bar is hidden by opacity instead.
        CountdownBar.Opacity = 0;
    }

    private async void LoadAudioSettings()
    {
        try
        {
            var audioSettings = await _audioService.GetAudioSettingsAsync();
            if (audioSettings != null)
            {
                _isAudioUpdating = true;
                _isAudioUpdating = false;
            }
        }
        catch
        {
        }
    }
    

    
    private void OnInputPeakChanged(float peak)
    {
        // The peak event is marshalled to the UI thread with a blocking Invoke before any bar is
        // resized.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // Detener completamente si el sonido está deshabilitado
            if (!(EnableCheckbox.IsChecked ?? false))
            {
                // Zeroing the peak flattens every bar to its minimum height. It also keeps the
                // countdown from being stopped while voice is disabled.
                peak = 0;
            }

            // Visualizer Logic
            double maxHeight = 24; // Ajustado a 24px
            double minHeight = 4;
            // The peak is doubled and capped at 100, so any peak of 50 or more gives full
            // intensity. Example: peak 30 gives 60/100 = 0.6.
            double intensity = Math.Min(peak * 2.0, 100) / 100.0; // 0.0 - 1.0

            // Actualizar todas las barras (19 barras para forma de triángulo)
            // Centro (9) - Multiplicador 1.0
            UpdateBar(VBar9, intensity, 1.0, maxHeight, minHeight);
            
            // Pares comunes (8, 10) - Multiplicador 0.9
            UpdateBar(VBar8, intensity, 0.9, maxHeight, minHeight);
            UpdateBar(VBar10, intensity, 0.9, maxHeight, minHeight);
            
            // Pares (7, 11) - Multiplicador 0.8
            UpdateBar(VBar7, intensity, 0.8, maxHeight, minHeight);
            UpdateBar(VBar11, intensity, 0.8, maxHeight, minHeight);

            // Pares (6, 12) - Multiplicador 0.7
            UpdateBar(VBar6, intensity, 0.7, maxHeight, minHeight);
            UpdateBar(VBar12, intensity, 0.7, maxHeight, minHeight);

            // Pares (5, 13) - Multiplicador 0.6
            UpdateBar(VBar5, intensity, 0.6, maxHeight, minHeight);
            UpdateBar(VBar13, intensity, 0.6, maxHeight, minHeight);

            // Pares (4, 14) - Multiplicador 0.5
            UpdateBar(VBar4, intensity, 0.5, maxHeight, minHeight);
            UpdateBar(VBar14, intensity, 0.5, maxHeight, minHeight);

            // Pares (3, 15) - Multiplicador 0.4
            UpdateBar(VBar3, intensity, 0.4, maxHeight, minHeight);
            UpdateBar(VBar15, intensity, 0.4, maxHeight, minHeight);

            // Pares (2, 16) - Multiplicador 0.3
            UpdateBar(VBar2, intensity, 0.3, maxHeight, minHeight);
            UpdateBar(VBar16, intensity, 0.3, maxHeight, minHeight);

            // Pares (1, 17) - Multiplicador 0.2
            UpdateBar(VBar1, intensity, 0.2, maxHeight, minHeight);
            UpdateBar(VBar17, intensity, 0.2, maxHeight, minHeight);

            // Pares Extremos (0, 18) - Multiplicador 0.1
            UpdateBar(VBar0, intensity, 0.1, maxHeight, minHeight);
            UpdateBar(VBar18, intensity, 0.1, maxHeight, minHeight);
            
            // Stop countdown animation if user speaks
            // Threshold chosen to ensure it's a clear voice input
            if (_isWaitingForCommand && DateTime.Now > _ignoreAudioUntil && peak > 15.0f)
            {
                _isWaitingForCommand = false;
                StopCountdownAnimation();
            }
        });
    }
    
    private void UpdateBar(System.Windows.Shapes.Rectangle? bar, double intensity, double sensitivity, double max, double min)
    {
        // Bars missing from the layout are skipped without error.
        if (bar == null) return;
        
        // Interpolación lineal entre min (4px) y max (24px)
        double h = min + (max - min) * intensity * sensitivity;
        bar.Height = h;
        
        // Opacidad reactiva
        bar.Opacity = 0.3 + (0.7 * intensity * sensitivity);
    }

    private async void OnAddCommand(object sender, RoutedEventArgs e)
    {
        var dialog = new AddCommandDialog();
        // ShowDialog returns true only when the dialog is accepted. Cancelling makes no request.
        if (dialog.ShowDialog() == true)
        {
            await AddCommandAsync(dialog.Command);
        }
    }

    private async Task AddCommandAsync(VoiceCommand command)
    {
        try
        {
            await _httpClient.PostAsJsonAsync("api/voice/commands", command);
            // The whole settings set is reloaded instead of patching the grid, so the command list
            // shows what the service and VoiceStore now hold.
            await LoadSettings();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"{TranslationManager.Instance.T("Error adding command")}: {ex.Message}",
                TranslationManager.Instance.T("Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    private async void OnEditCommand(object sender, RoutedEventArgs e)
    {
        // Each row button carries its VoiceCommand in Tag. Clicks from anything else are ignored.
        if (sender is System.Windows.Controls.Button button && button.Tag is VoiceCommand command)
        {
            var dialog = new AddCommandDialog(command);
            if (dialog.ShowDialog() == true)
            {
                await UpdateCommandAsync(dialog.Command);
            }
        }
    }

    private async Task UpdateCommandAsync(VoiceCommand command)
    {
        try
        {
            // The route uses the Id of the command returned by the dialog, so that object must
            // keep the Id of the command being edited.
            await _httpClient.PutAsJsonAsync($"api/voice/commands/{command.Id}", command);
            await LoadSettings();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"{TranslationManager.Instance.T("Error updating command")}: {ex.Message}",
                TranslationManager.Instance.T("Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    private async void OnDeleteCommand(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button button && button.Tag is VoiceCommand command)
        {
            // Deletion needs an explicit Yes. Any other answer leaves the command untouched.
            var result = System.Windows.MessageBox.Show(
                $"{TranslationManager.Instance.T("Delete command")} '{command.Phrase}'?",
                TranslationManager.Instance.T("Confirm Delete"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    await _httpClient.DeleteAsync($"api/voice/commands/{command.Id}");
                    await LoadSettings();
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(
                        $"{TranslationManager.Instance.T("Error deleting command")}: {ex.Message}",
                        TranslationManager.Instance.T("Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
        }
    }

    private async Task LoadSettings()
    {
        try
        {
            try 
            {
                // A missing, empty or failed language list falls back to en-US and es-ES, so the
                // combo is never left without items.
                var languages = await _httpClient.GetFromJsonAsync<List<string>>("api/voice/languages");
                if (languages != null && languages.Count > 0)
                    LanguageCombo.ItemsSource = languages;
                else
                    LanguageCombo.ItemsSource = new List<string> { "en-US", "es-ES" };
            }
            catch { LanguageCombo.ItemsSource = new List<string> { "en-US", "es-ES" }; }

            // Cargar configuración desde el VoiceStore (caché unificada)
            await VoiceStore.Instance.ReloadAsync();

            // Suscribirse para actualización UI
            VoiceStore.Instance.SettingsChanged -= OnStoreSettingsChanged;
            // LoadSettings runs after every command change. Removing the handler before adding it
            // keeps each reload from adding another subscription.
            VoiceStore.Instance.SettingsChanged += OnStoreSettingsChanged;
            RefreshKeyUI();
        }
        catch
        {
            // Fallback silencioso
            _isUpdating = false;
        }
    }
    
    private void OnStoreSettingsChanged(object? sender, EventArgs e)
    {
        // Dispatcher.Invoke runs the refresh on the UI thread, since the event may be raised
        // elsewhere.
        Dispatcher.Invoke(RefreshKeyUI);
    }

    private void RefreshKeyUI()
    {
        var settings = VoiceStore.Instance.CurrentSettings;
        if (settings == null) return;

        // While the flag is set, control events raised by the assignments below return early in
        // their handlers, so showing stored values does not save them back. The finally block
        // clears the flag even if an assignment throws.
        _isUpdating = true;
        try
        {
            EnableCheckbox.IsChecked = settings.IsEnabled;
            ProcessingCheckbox.IsChecked = settings.IsProcessingEnabled;

            var lang = settings.Language;
            
            foreach (var item in LanguageCombo.Items)
            {
                // The language match ignores case. If no item matches, the previous selection is
                // kept.
                if (item is string s && string.Equals(s, lang, StringComparison.OrdinalIgnoreCase))
                {
                    LanguageCombo.SelectedItem = s; 
                    break;
                }
            }
            
            ConfidenceSlider.Value = settings.Confidence;
            // Truncated, not rounded: 0.756 shows as 75%.
            ConfidenceText.Text = $"{(int)(settings.Confidence * 100)}%";

            UseWakeWordCheckbox.IsChecked = settings.UseWakeWord;
            // An empty stored wake word is shown as Jarvis, but the store keeps it empty until the
            // update button is clicked.
            WakeWordTextBox.Text = string.IsNullOrEmpty(settings.WakeWord) ? "Jarvis" : settings.WakeWord;
            WaitForReplyCheckbox.IsChecked = settings.WaitForSystemReply;
            WakeConfidenceSlider.Value = settings.WakeWordConfidence;
            WakeConfidenceText.Text = $"{(int)(settings.WakeWordConfidence * 100)}%";
            ToastToggle.IsChecked = settings.ShowToastNotification;

            // The commands are shown sorted by phrase, as a new list, so the grid does not hold
            // the store's own collection.
            CommandsGrid.ItemsSource = settings.Commands.OrderBy(c => c.Phrase).ToList();
        }
        finally
        {
            _isUpdating = false;
        }
    }

    private void StartStatusPolling()
    {
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // DispatcherTimer ticks on the UI thread, so UpdateStatus can set controls directly
        // without Invoke.
        _statusTimer.Tick += async (s, e) => await UpdateStatus();
        _statusTimer.Start();
    }

    private async Task UpdateStatus()
    {
        try
        {
            var status = await _httpClient.GetFromJsonAsync<Models.VoiceStatus>("api/voice/status");
            if (status != null)
            {
                LastRecognizedText.Text = string.IsNullOrEmpty(status.LastRecognized) ? TranslationManager.Instance.T("None") : status.LastRecognized;

                // Sincronizar IsProcessingEnabled desde backend si cambia externamente
                // (Esperar unos segundos desde el último save del usuario y sin guardado pendiente)
                bool isSavePending = VoiceStore.Instance.IsSavePending;
                double timeSinceSave = (DateTime.Now - VoiceStore.Instance.LastSaveRequestTime).TotalSeconds;
                
                // Backend changes to the processing flag are accepted only when no save is pending
                // and more than 2 seconds have passed since the last save request. Example: a
                // toggle at t=0 and a poll at t=1.5 still returning the old value is ignored, so
                // the user's change is not reverted.
                if (!isSavePending && timeSinceSave > 2.0 && status.IsProcessingEnabled != VoiceStore.Instance.CurrentSettings.IsProcessingEnabled)
                {
                    // Update silencioso para evitar bucles, manejado por VoiceStore
                    VoiceStore.Instance.UpdateSilent(s => s.IsProcessingEnabled = status.IsProcessingEnabled);
                }

                // The null check covers ticks that arrive before these named elements exist.
                if (StatusIndicator != null && StatusText != null)
                {
                    if (status.IsListening)
                    {
                        StatusIndicator.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(91, 79, 233));
                        StatusText.Text = TranslationManager.Instance.T("Listening");
                    }
                    else
                    {
                        StatusIndicator.Background = new SolidColorBrush(Colors.Gray);
                        StatusText.Text = TranslationManager.Instance.T("Idle");
                    }
                }
            }
        }
        catch { }
    }


    // Control de re-entrancia para evitar updates cascada
    private bool _isUpdating = true;

    // --- UI Event Handlers ---

    public void OnEnableToggle(object sender, RoutedEventArgs e)
    {
        // _isUpdating starts as true, so events raised while the page builds or refreshes are
        // dropped. Only real user toggles reach the store.
        if (_isUpdating) return;
        VoiceStore.Instance.Update(s => s.IsEnabled = EnableCheckbox.IsChecked ?? false);
    }

    public void OnProcessingToggle(object sender, RoutedEventArgs e)
    {
        if (_isUpdating) return;
        VoiceStore.Instance.Update(s => s.IsProcessingEnabled = ProcessingCheckbox.IsChecked ?? false);
    }

    private void OnUseWakeWordChanged(object sender, RoutedEventArgs e)
    {
        if (_isUpdating) return;
        VoiceStore.Instance.Update(s => s.UseWakeWord = UseWakeWordCheckbox.IsChecked ?? false);
    }

    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdating) return;
        // SelectedItem can be null while the ItemsSource is being replaced. That case writes
        // nothing.
        var selected = LanguageCombo.SelectedItem?.ToString();
        if (selected != null)
        {
            VoiceStore.Instance.Update(s => s.Language = selected);
        }
    }

    private void OnConfidenceChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isUpdating) return;
        
        // The percentage text is updated here because RefreshKeyUI is not run again after a user
        // drag. Example: 0.8 shows 80%.
        if (ConfidenceText != null)
            ConfidenceText.Text = $"{(int)(ConfidenceSlider.Value * 100)}%";

        VoiceStore.Instance.Update(s => s.Confidence = (float)ConfidenceSlider.Value);
    }

    private void OnWakeWordTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (UpdateWakeWordButton != null)
        {
            // Not guarded by _isUpdating: a refresh that sets the text also enables the button
            // whenever the text is not blank.
            UpdateWakeWordButton.IsEnabled = !string.IsNullOrWhiteSpace(WakeWordTextBox.Text);
        }
    }

    private void OnUpdateWakeWordClicked(object sender, RoutedEventArgs e)
    {
        if (_isUpdating) return;
        // Unlike the other settings, the wake word is saved only on this click, not on each
        // keystroke.
        VoiceStore.Instance.Update(s => s.WakeWord = WakeWordTextBox.Text);
        UpdateWakeWordButton.IsEnabled = false; // Deshabilitar hasta siguiente cambio
    }

    private void OnToastToggleChanged(object sender, RoutedEventArgs e)
    {
        if (_isUpdating) return;
        VoiceStore.Instance.Update(s => s.ShowToastNotification = ToastToggle.IsChecked ?? false);
    }

    private void OnWaitForReplyChanged(object sender, RoutedEventArgs e)
    {
        if (_isUpdating) return;
        VoiceStore.Instance.Update(s => s.WaitForSystemReply = WaitForReplyCheckbox.IsChecked ?? false);
    }

    private void OnWakeConfidenceChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isUpdating) return;
        if (WakeConfidenceText != null)
            WakeConfidenceText.Text = $"{(int)(WakeConfidenceSlider.Value * 100)}%";
            
        // The slider's double value is narrowed to float for the store, the same as the main
        // confidence slider.
        VoiceStore.Instance.Update(s => s.WakeWordConfidence = (float)WakeConfidenceSlider.Value);
    }
}
