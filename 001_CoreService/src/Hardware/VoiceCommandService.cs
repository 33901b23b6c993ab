/*
 * Turns speech from the default audio device into configured commands, using a System.Speech
 * recognizer whose grammars come from the enabled phrases in persisted voice settings. Each
 * settings or command edit saves the settings and then rebuilds the recognizer through
 * RestartRecognition. In two-stage mode an accepted wake word enables the command grammar, and the
 * state switch waits for the engine's update point, after which a five-second timer falls back to
 * wake-word listening. Single-stage mode matches phrases with an optional wake-word prefix.
 * Matched commands run on a background task, and the shared CurrentStatus object is pushed through
 * StatusChanged after each change.
 */
using System.Speech.Recognition;
using System.Globalization;
using CoreService.Models;
using Microsoft.Extensions.Logging;

namespace CoreService.Hardware;

/// <summary>
/// Voice command recognition and execution service
/// </summary>
public class VoiceCommandService : IDisposable
{
    private readonly ILogger<VoiceCommandService> _logger;
    private readonly VoiceSettingsManager _settingsManager;
    private readonly CommandExecutor _commandExecutor;
    /// <summary>
    /// Recreated by every StartRecognition and set to null by StopRecognition, so the handlers
    /// check for null before touching its grammars.
    /// </summary>
    private SpeechRecognitionEngine? _recognizer;
    /// <summary>
    /// Replaced wholesale by UpdateSettings, while the command add, remove and update methods
    /// change its Commands list in place.
    /// </summary>
    private VoiceSettings _settings;
    /// <summary>
    /// Used only in two-stage mode, where speech events and the timer callback read and write it
    /// under _stateLock.
    /// </summary>
    private VoiceRecognitionState _currentState = VoiceRecognitionState.ListeningForWakeWord;
    /// <summary>
    /// Created on the first start and reused across restarts; with AutoReset off it fires once per
    /// Start.
    /// </summary>
    private System.Timers.Timer? _commandTimeoutTimer;
    /// <summary>
    /// Set when a wake word is accepted and cleared by OnRecognizerUpdateReached, so the state
    /// flips to command listening only once the engine has applied the grammar change.
    /// </summary>
    private bool _pendingCommandSwitch = false;
    private readonly object _stateLock = new();
    
    // Event to broadcast status changes
    public event EventHandler<VoiceStatus>? StatusChanged;
    
    // Current status accessor
    public VoiceStatus CurrentStatus { get; private set; } = new VoiceStatus();

    /// <summary>
    /// Loads the persisted settings and starts listening at once if they are enabled, so
    /// constructing the service can already open the microphone.
    /// </summary>
    public VoiceCommandService(
        ILogger<VoiceCommandService> logger,
        ILogger<VoiceSettingsManager> settingsLogger,
        ILogger<CommandExecutor> executorLogger,
        CoreService.VirtualInput.InputInjector inputInjector,
        CoreService.Services.ConfigService configService) 
    {
        _logger = logger;
        // Each service instance builds and owns its own settings manager and executor from the
        // injected loggers and services.
        _settingsManager = new VoiceSettingsManager(settingsLogger);
        _commandExecutor = new CommandExecutor(executorLogger, inputInjector, configService);
        _settings = _settingsManager.LoadSettings();
        
        if (_settings.IsEnabled)
        {
            StartRecognition();
        }
    }
    
    /// <summary>
    /// Get list of available speech recognition languages
    /// </summary>
    public List<string> GetAvailableLanguages()
    {
        // Errors are logged and swallowed, so callers always get a list, even on failure.
        var languages = new List<string>();
        try
        {
            // Get installed recognizers
            var recognizers = SpeechRecognitionEngine.InstalledRecognizers();
            foreach (var recognizer in recognizers)
            {
                languages.Add(recognizer.Culture.Name);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting available languages");
        }
        
        // Fallback to common languages if none found (unlikely in Windows)
        if (languages.Count == 0)
        {
            // These names are not checked against installed recognizers. If one is chosen without
            // a matching engine, StartRecognition's catch logs the failure and reports that it is
            // not listening.
            languages.AddRange(new[] { "en-US", "es-ES", "fr-FR", "de-DE" });
        }
        
        // Distinct collapses recognizers that share a culture; for example, two en-US engines give
        // one entry.
        return languages.Distinct().ToList();
    }
    
    /// <summary>
    /// Get current voice settings
    /// </summary>
    public VoiceSettings GetSettings()
    {
        // Returns the live settings object. A caller that changes it alters the running settings
        // without saving them or rebuilding the grammar.
        return _settings;
    }
    
    /// <summary>
    /// Update voice settings
    /// </summary>
    public void UpdateSettings(VoiceSettings settings)
    {
        _settings = settings;
        _settingsManager.SaveSettings(_settings);
        
        // Update status
        CurrentStatus.IsProcessingEnabled = _settings.IsProcessingEnabled;
        // The status event fires before the restart, so listeners see the new processing flag even
        // if restarting fails.
        StatusChanged?.Invoke(this, CurrentStatus);
        
        // Restart recognition with new settings
        if (_settings.IsEnabled)
        {
            // A full rebuild is needed because language, wake word and mode are only read when the
            // grammars are built.
            RestartRecognition();
        }
        else
        {
            StopRecognition();
        }
    }
    
    /// <summary>
    /// Add a custom command
    /// </summary>
    public void AddCommand(VoiceCommand command)
    {
        // Neither duplicate IDs nor duplicate phrases are checked here. Every change saves and
        // rebuilds the grammar.
        _settings.Commands.Add(command);
        _settingsManager.SaveSettings(_settings);
        RestartRecognition();
    }
    
    /// <summary>
    /// Remove a command by ID
    /// </summary>
    public void RemoveCommand(string commandId)
    {
        // Removes every command with that ID. An unknown ID removes nothing but still saves and
        // restarts.
        _settings.Commands.RemoveAll(c => c.Id == commandId);
        _settingsManager.SaveSettings(_settings);
        RestartRecognition();
    }
    
    /// <summary>
    /// Update a command
    /// </summary>
    public void UpdateCommand(VoiceCommand command)
    {
        // An unknown ID does nothing at all, with no save and no restart. A match is replaced by
        // moving the new command to the end of the list.
        var existing = _settings.Commands.FirstOrDefault(c => c.Id == command.Id);
        if (existing != null)
        {
            _settings.Commands.Remove(existing);
            _settings.Commands.Add(command);
            _settingsManager.SaveSettings(_settings);
            RestartRecognition();
        }
    }
    
    private void StartRecognition()
    {
        try
        {
            // Engine handlers are attached to each new engine, so the old one must be disposed
            // before its replacement is built.
            _recognizer?.Dispose();
            
            // An unknown culture name or a missing recognizer throws here. The catch below then
            // reports that it is not listening.
            var culture = new CultureInfo(_settings.Language);
            _recognizer = new SpeechRecognitionEngine(culture);
            
            // Initialize command timeout timer for two-stage recognition
            if (_commandTimeoutTimer == null)
            {
                // Gives 5000 ms after the wake-word switch for a command to be spoken.
                _commandTimeoutTimer = new System.Timers.Timer(5000);
                _commandTimeoutTimer.AutoReset = false;
                _commandTimeoutTimer.Elapsed += OnCommandTimeout;
            }
            
            _logger.LogInformation($"[VoiceService] Starting Recognition. Settings: Enabled={_settings.IsEnabled}, Processing={_settings.IsProcessingEnabled}, WaitReply={_settings.WaitForSystemReply}, UseWake={_settings.UseWakeWord}, WakeWord='{_settings.WakeWord}'");

            // Check if we should use two-stage recognition (wake word + commands)
            if (_settings.WaitForSystemReply && 
                _settings.UseWakeWord && 
                !string.IsNullOrWhiteSpace(_settings.WakeWord))
            {
                // Two-stage recognition: First listen for wake word, then for commands
                _logger.LogInformation("[VoiceService] Mode: TWO-STAGE (Wake Word -> Command)");
                // Every start begins in wake-word state, whatever state the previous engine was
                // left in.
                _currentState = VoiceRecognitionState.ListeningForWakeWord;
                
                // Build wake word grammar
                var wakeWordChoices = new Choices();
                wakeWordChoices.Add(_settings.WakeWord);
                
                var wakeWordGrammar = new Grammar(new GrammarBuilder(wakeWordChoices));
                wakeWordGrammar.Name = "WakeWord";
                _recognizer.LoadGrammar(wakeWordGrammar);
                
                // Build command grammar (disabled initially)
                var commandChoices = new Choices();
                
                // The command grammar is loaded only when at least one command is enabled. With
                // none enabled, the wake word can still be accepted, but the switch enables
                // nothing.
                if (_settings.Commands.Any(c => c.IsEnabled))
                {
                    foreach (var command in _settings.Commands.Where(c => c.IsEnabled))
                    {
                        commandChoices.Add(command.Phrase);
                    }
                    
                    var commandGrammar = new Grammar(new GrammarBuilder(commandChoices));
                    commandGrammar.Name = "Commands";
                    // Kept off so that only the wake word can match until the switch in
                    // OnSpeechRecognized enables it.
                    commandGrammar.Enabled = false; // Disabled initially
                    _recognizer.LoadGrammar(commandGrammar);
                }

                _logger.LogInformation("Two-Stage Recognition started. Waiting for Wake Word: '" + _settings.WakeWord + "'");
            }
            else
            {
                // Single-stage recognition: All commands can use wake word prefix or be standalone
                _logger.LogInformation("[VoiceService] Mode: STANDARD (One-Stage)");
                var choices = new Choices();
                
                if (_settings.UseWakeWord && !string.IsNullOrWhiteSpace(_settings.WakeWord))
                {
                    // Build grammar with wake word prefix only
                    foreach (var command in _settings.Commands.Where(c => c.IsEnabled))
                    {
                        // Both forms are added so that a pause or no pause both match. For
                        // example, wake word "computer" with phrase "open mail" gives "computer,
                        // open mail" and "computer open mail".
                        choices.Add($"{_settings.WakeWord}, {command.Phrase}");
                        choices.Add($"{_settings.WakeWord} {command.Phrase}");
                    }
                    _logger.LogInformation($"Grammar built with wake word '{_settings.WakeWord}' - {_settings.Commands.Count(c => c.IsEnabled)} commands");
                }
                else
                {
                    // Build standard grammar without wake word
                    foreach (var command in _settings.Commands.Where(c => c.IsEnabled))
                    {
                        choices.Add(command.Phrase);
                    }
                    _logger.LogInformation($"Grammar built without wake word - {_settings.Commands.Count(c => c.IsEnabled)} commands");
                }

                // Choices are built above even when empty, but a grammar is loaded only when there
                // is at least one enabled command.
                if (_settings.Commands.Any(c => c.IsEnabled))
                {
                    var grammar = new Grammar(new GrammarBuilder(choices));
                    grammar.Name = "Standard";
                    _recognizer.LoadGrammar(grammar);
                }
            }
            
            // Set up event handlers
            _recognizer.SpeechRecognized += OnSpeechRecognized;
            // Fires after RequestRecognizerUpdate and is used to finish the two-stage switch to
            // commands.
            _recognizer.RecognizerUpdateReached += OnRecognizerUpdateReached;
            
            // Set input to default audio device
            _recognizer.SetInputToDefaultAudioDevice();
            
            // Start listening
            _recognizer.RecognizeAsync(RecognizeMode.Multiple);
            
            // Update status
            CurrentStatus.IsListening = true;
            CurrentStatus.CurrentLanguage = _settings.Language;
            StatusChanged?.Invoke(this, CurrentStatus);
            
            _logger.LogInformation($"Voice recognition started with language {_settings.Language}, Wake Word: {(_settings.UseWakeWord ? _settings.WakeWord : "disabled")}");
        }
        catch (Exception ex)
        {
            // Any failure, including culture, audio device or grammar errors, ends here. The
            // service does not retry and stays not listening until the next restart.
            _logger.LogError(ex, "Failed to start voice recognition");
            CurrentStatus.IsListening = false;
            StatusChanged?.Invoke(this, CurrentStatus);
        }
    }
    
    /// <summary>
    /// Acts only when a wake-word switch is pending. Updates requested by ResetToWakeWordListener
    /// therefore pass through without changing state.
    /// </summary>
    private void OnRecognizerUpdateReached(object? sender, RecognizerUpdateReachedEventArgs e)
    {
        if (_pendingCommandSwitch)
        {
            _logger.LogInformation("[VoiceService] Grammar Update Reached. Switching to Command Mode.");
            _pendingCommandSwitch = false;
            _currentState = VoiceRecognitionState.ListeningForCommand;
            CurrentStatus.WakeWordDetected = true;
            StatusChanged?.Invoke(this, CurrentStatus);
            
            // Start timeout timer (restart it to give full 5s for command)
            _commandTimeoutTimer?.Stop();
            // Stop followed by Start restarts the countdown from the full 5000 ms.
            _commandTimeoutTimer?.Start();
        }
    }
    
    private void OnCommandTimeout(object? sender, System.Timers.ElapsedEventArgs e)
    {
        _logger.LogInformation("Command timeout. Resetting to Wake Word listener.");
        // The timer fires on a thread-pool thread, so the reset relies on _stateLock to avoid
        // racing a speech event.
        ResetToWakeWordListener();
    }
    
    /// <summary>
    /// Sets the state back at once, unlike the forward switch, which waits for the update point.
    /// Monitor locks are re-entrant, so calls from OnSpeechRecognized that already hold _stateLock
    /// do not block.
    /// </summary>
    private void ResetToWakeWordListener()
    {
        // In single-stage mode no grammar is named WakeWord or Commands, so the loop below changes
        // nothing.
        if (_recognizer == null) return;
        
        lock (_stateLock)
        {
            try
            {
                // Re-enable wake word grammar
                foreach (var grammar in _recognizer.Grammars)
                {
                    if (grammar.Name == "WakeWord")
                        grammar.Enabled = true;
                    if (grammar.Name == "Commands")
                        grammar.Enabled = false;
                }
                _recognizer.RequestRecognizerUpdate();
                
                _currentState = VoiceRecognitionState.ListeningForWakeWord;
                CurrentStatus.WakeWordDetected = false;
                StatusChanged?.Invoke(this, CurrentStatus);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error resetting to Wake Word listener");
            }
        }
    }
    
    private void StopRecognition()
    {
        // When already stopped this does nothing and raises no event.
        if (_recognizer != null)
        {
            _recognizer.RecognizeAsyncStop();
            _recognizer.Dispose();
            _recognizer = null;
            
            CurrentStatus.IsListening = false;
            StatusChanged?.Invoke(this, CurrentStatus);
            
            _logger.LogInformation("Voice recognition stopped");
        }
    }
    
    private void RestartRecognition()
    {
        StopRecognition();
        // Stops unconditionally, so disabling voice through any edit leaves recognition off.
        if (_settings.IsEnabled)
        {
            StartRecognition();
        }
    }
    
    private void OnSpeechRecognized(object? sender, SpeechRecognizedEventArgs e)
    {
        _logger.LogDebug($"RAW Recognition: '{e.Result.Text}' (confidence: {e.Result.Confidence})");

        // Two-stage recognition handling
        if (_settings.WaitForSystemReply && 
            _settings.UseWakeWord && 
            !string.IsNullOrWhiteSpace(_settings.WakeWord))
        {
            lock (_stateLock)
            {
                if (_currentState == VoiceRecognitionState.ListeningForWakeWord)
                {
                    // In wake word state, wait for wake word
                     _logger.LogDebug($"[TwoStage] Listening for Wake Word. Recognized: '{e.Result.Text}' ({e.Result.Confidence:F2})");

                    // Confidence check
                    if (e.Result.Confidence >= _settings.WakeWordConfidence)
                    {
                        _logger.LogInformation($"[TwoStage] Wake Word ACCEPTED: '{e.Result.Text}' - Requesting Grammar Switch...");
                        // Set before the update request, so OnRecognizerUpdateReached finds it
                        // when the engine reaches its update point.
                        _pendingCommandSwitch = true;
                        
                        // Disable wake word grammar and request update to enable commands
                        if (_recognizer != null)
                        {
                            foreach (var grammar in _recognizer.Grammars)
                            {
                                if (grammar.Name == "WakeWord")
                                    grammar.Enabled = false;
                                if (grammar.Name == "Commands")
                                    grammar.Enabled = true;
                            }
                            _recognizer.RequestRecognizerUpdate();
                        }
                    }
                    else
                    {
                        _logger.LogDebug($"[TwoStage] Wake Word Rejected. Confidence {e.Result.Confidence:F2} < Threshold {_settings.WakeWordConfidence:F2}");
                    }
                }
                else // ListeningForCommand
                {
                    // Check confidence against COMMAND threshold
                    if (e.Result.Confidence >= _settings.Confidence)
                    {
                        // Stopping the timer first keeps it from firing a second reset while the
                        // command runs.
                        _commandTimeoutTimer?.Stop();
                        
                        _logger.LogInformation($"Command Recognized: '{e.Result.Text}'");
                        // In two-stage mode the command grammar holds bare phrases, so the text
                        // needs no wake-word stripping.
                        ExecuteCommand(e.Result.Text, e.Result.Confidence);
                        
                        ResetToWakeWordListener();
                    }
                    else
                    {
                         _logger.LogDebug($"[TwoStage] Command Rejected. Confidence {e.Result.Confidence:F2} < Threshold {_settings.Confidence:F2}. Resetting to Wake Word.");
                         // A low-confidence command ends the window at once instead of waiting for
                         // the timeout.
                         ResetToWakeWordListener();
                    }
                }
            }
        }
        else
        {
            // Single-stage recognition (original behavior)
            
            // Check confidence against COMMAND threshold
            if (e.Result.Confidence < _settings.Confidence)
            {
                _logger.LogDebug($"Rejected: '{e.Result.Text}' (confidence: {e.Result.Confidence})");
                return;
            }

            var commandText = e.Result.Text;
            
            // Remove wake word prefix if present
            if (_settings.UseWakeWord && !string.IsNullOrWhiteSpace(_settings.WakeWord))
            {
                // For example, "computer, open mail" with wake word "computer" keeps ", open mail"
                // after the 8-character cut, and TrimStart leaves "open mail".
                var wakeWord = _settings.WakeWord.Trim();
                if (commandText.StartsWith(wakeWord, StringComparison.OrdinalIgnoreCase))
                {
                    commandText = commandText.Substring(wakeWord.Length).TrimStart(',', ' ');
                    _logger.LogDebug($"Wake word '{wakeWord}' detected, command: '{commandText}'");
                }
                else
                {
                    // Not preceded by wake word, ignore
                    _logger.LogDebug($"Rejected: '{commandText}' (missing wake word '{wakeWord}')");
                    // The grammar holds only prefixed forms here, so this drops anything
                    // recognized without the wake word.
                    return;
                }
            }
            
            ExecuteCommand(commandText, e.Result.Confidence);
        }
    }
    
    private void ExecuteCommand(string commandText, float confidence)
    {
        _logger.LogInformation($"Processing Command: '{commandText}' (Confidence: {confidence:F2})");
        
        // The case-insensitive match takes the first enabled command, so the first of any
        // duplicate phrases wins.
        var command = _settings.Commands.FirstOrDefault(c => 
            c.IsEnabled && c.Phrase.Equals(commandText, StringComparison.OrdinalIgnoreCase));
        
        if (command == null)
        {
             _logger.LogWarning("ExecuteCommand: No matching command found in settings for phrase '" + commandText + "'");
        }

        // While processing is off, only an AppCommand whose parameter is EnableVoiceCommands gets
        // through, so voice can turn processing back on.
        if (!_settings.IsProcessingEnabled)
        {
            // Exception: Allow EnableVoiceCommands to trigger this state
            bool isEnablingCommand = command != null && 
                                     string.Equals(command.ActionType, "AppCommand", StringComparison.OrdinalIgnoreCase) && 
                                     string.Equals(command.ActionParameter, "EnableVoiceCommands", StringComparison.OrdinalIgnoreCase);
            
            if (!isEnablingCommand)
            {
                _logger.LogDebug($"Ignored: '{commandText}' (Processing disabled)");
                return;
            }
        }
        
        if (command != null)
        {
             // Update status for UI
            CurrentStatus.LastRecognized = commandText;
            CurrentStatus.LastConfidence = confidence;
            CurrentStatus.LastRecognizedTime = DateTime.Now;
            // Clears the last app command before execution so the executor can set a fresh value.
            CurrentStatus.LastAppCommand = string.Empty; // Reset
            CurrentStatus.WakeWordDetected = false; // Reset on command execution

            StatusChanged?.Invoke(this, CurrentStatus);

            // Execute in background to avoid blocking speech engine
            Task.Run(() => 
            {
                // Runs on a pool thread and gets the shared settings and status objects, plus
                // callbacks to save the settings and broadcast status.
                _commandExecutor.Execute(command, _settings, CurrentStatus, 
                    () => _settingsManager.SaveSettings(_settings), 
                    (status) => StatusChanged?.Invoke(this, status));
            });
        }
        else
        {
            _logger.LogWarning($"No matching command found for: '{commandText}'");
        }
    }
    
    public void Dispose()
    {
        // A second call finds the recognizer null and does nothing.
        StopRecognition();
    }
    
    private enum VoiceRecognitionState
    {
        ListeningForWakeWord,
        ListeningForCommand
    }
}
