/*
 * Holds a snapshot of voice-recognition state as delivered by the ReceiveVoiceStatus hub message;
 * the string properties start empty rather than null.
 */
using System;

namespace OverlayApp.Services
{
    public class VoiceStatus
    {
        public bool IsListening { get; set; }
        public bool IsProcessingEnabled { get; set; }
        public float LastConfidence { get; set; }
        public string LastRecognized { get; set; } = "";
        public string LastAppCommand { get; set; } = "";
        public bool WakeWordDetected { get; set; }
        public DateTime LastRecognizedTime { get; set; }
        public string CurrentLanguage { get; set; } = "";
    }
}
