namespace CoreService.Models;

public class VoiceSettings
{
    public bool IsEnabled { get; set; } = true;
    public bool IsProcessingEnabled { get; set; } = true;
    public string Language { get; set; } = ""; // Empty = System Default
    public List<VoiceCommand> Commands { get; set; } = new();
    public float Confidence { get; set; } // 0.0 to 1.0
    public bool WaitForSystemReply { get; set; } = false;
    public bool UseWakeWord { get; set; } = true;
    public string WakeWord { get; set; } = "Jarvis";
    public float WakeWordConfidence { get; set; } = 0.75f;
    public bool ShowToastNotification { get; set; } = true;
}

public class VoiceCommand
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Phrase { get; set; } = "";
    public string ActionType { get; set; } = ""; // Launch, Hotkey, SendKeys, MediaControl, AppCommand
    public string ActionParameter { get; set; } = "";
    public bool IsEnabled { get; set; } = true;
}

public class VoiceStatus
{
    public bool IsListening { get; set; }
    public bool IsProcessingEnabled { get; set; }
    public float LastConfidence { get; set; }
    public string LastRecognized { get; set; } = "";
    /// <summary>
    /// The app command the last voice command asked the overlay to carry out (ShowPanel, ...).
    /// </summary>
    public string LastAppCommand { get; set; } = "";
    public bool WakeWordDetected { get; set; }
    public DateTime LastRecognizedTime { get; set; }
    public string CurrentLanguage { get; set; } = "";
}

/// <summary>
/// One microphone reading: the peak level, 0 to 1, and whether it passed the speech threshold.
/// </summary>
public class VoiceData
{
    public float Level { get; set; }
    public bool IsActive { get; set; }
}
