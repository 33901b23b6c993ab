/*
 * Plays short UI sound effects through the Windows MCI API from a Sounds folder beside the
 * executable. Each Play method reads a file name from ConfigService's SoundEvents settings and
 * hands it to PlaySound. PlaySound returns at once when playback is globally disabled or
 * suspended; otherwise it opens, plays, waits out and closes the file on a thread-pool task.
 * Volume writes go straight to the waveOut device volume.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System;
using System.Windows;

namespace OverlayApp.Services.Audio
{
    public class SoundManager
    {
        #region Win32 API
        [DllImport("winmm.dll")]
        private static extern int mciSendString(string command, StringBuilder? buffer, int bufferSize, IntPtr hwndCallback);
        
        [DllImport("winmm.dll")]
        private static extern int waveOutSetVolume(IntPtr hwo, uint dwVolume);
        #endregion

        private const string SOUNDS_FOLDER = "Sounds";
        private const string DEFAULT_SOUND = "default_action.wav";
        private readonly string _basePath;
        private bool _isSuspended = false;

        private static SoundManager? _instance;
        public static SoundManager Instance => _instance ??= new SoundManager();

        public SoundManager()
        {
            // Every construction overwrites the shared instance, so Instance returns the most
            // recently built manager, and it creates a new one only if none was built before.
            _instance = this;
            _basePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SOUNDS_FOLDER);
            if (!Directory.Exists(_basePath))
            {
                // A failure to create the folder is ignored; GetSoundPath then finds no files and
                // playback silently does nothing.
                try { Directory.CreateDirectory(_basePath); } catch { }
            }
        }

        private double _volume = 1.0;
        public double Volume 
        { 
            get => _volume; 
            set 
            { 
                // Clamped so out-of-range input such as 1.5 becomes 1.0 before it reaches the
                // device.
                _volume = Math.Clamp(value, 0.0, 1.0);
                UpdateSystemVolume();
            } 
        }

        private void UpdateSystemVolume()
        {
            try
            {
                // Scales 0..1 to 0..65535 and copies it into both 16-bit halves, the left channel
                // low and the right high, so 0.5 gives 32767 and 0x7FFF7FFF.
                uint newVolume = (uint)(_volume * 0xFFFF);
                uint vol = (newVolume & 0xFFFF) | ((newVolume & 0xFFFF) << 16);
                waveOutSetVolume(IntPtr.Zero, vol);
            }
            catch { }
        }

        private bool _globalEnabled = true;
        public bool GlobalEnabled 
        { 
            get => _globalEnabled; 
            set => _globalEnabled = value; 
        }

        /// <summary>
        /// Suspend and Resume form a gate separate from GlobalEnabled; PlaySound checks both, and
        /// neither stops a sound that is already playing.
        /// </summary>
        public void Suspend() => _isSuspended = true;
        public void Resume() => _isSuspended = false;

        public void PlayClick() => PlaySound(Services.ConfigService.Instance.Config.SoundEvents.ButtonClick);
        public void PlayToggle(bool state) => PlaySound(state ? Services.ConfigService.Instance.Config.SoundEvents.ToggleOn : Services.ConfigService.Instance.Config.SoundEvents.ToggleOff);
        public void PlaySlider(double oldValue, double newValue)
        {
            // Equal values play nothing; otherwise direction picks the sound, so moving from 30 to
            // 40 plays SliderUp.
            if (Math.Abs(newValue - oldValue) < double.Epsilon) return;
            PlaySound(newValue > oldValue ? Services.ConfigService.Instance.Config.SoundEvents.SliderUp : Services.ConfigService.Instance.Config.SoundEvents.SliderDown);
        }
        public void PlayNotification() => PlaySound(Services.ConfigService.Instance.Config.SoundEvents.Notification);
        public void PlayPanelShow() => PlaySound(Services.ConfigService.Instance.Config.SoundEvents.PanelShow);
        public void PlayPanelHide() => PlaySound(Services.ConfigService.Instance.Config.SoundEvents.PanelHide);
        public void PlayVoiceWake() => PlaySound(Services.ConfigService.Instance.Config.SoundEvents.VoiceWake);
        public void PlayVoiceCommandAck() => PlaySound(Services.ConfigService.Instance.Config.SoundEvents.VoiceCommandAck);
        public void PlaySwipe() => PlaySound(Services.ConfigService.Instance.Config.SoundEvents.Swipe);

        private void PlaySound(string resourceName)
        {
            if (!_globalEnabled || _isSuspended) return;

            Task.Run(async () => 
            {
                // A fresh alias for each call lets overlapping sounds each hold their own MCI
                // device without name clashes.
                string alias = "snd_" + Guid.NewGuid().ToString("N");
                try
                {
                    string? filePath = GetSoundPath(resourceName);
                    if (filePath == null) return;

                    int openResult = mciSendString($"open \"{filePath}\" type waveaudio alias {alias}", null, 0, IntPtr.Zero);
                    if (openResult != 0) return;

                    StringBuilder lengthBuf = new StringBuilder(128);
                    // The length comes back as text; if parsing fails or yields 0, a 500 ms wait
                    // is used instead, and the value is treated as milliseconds by the delay
                    // below.
                    mciSendString($"status {alias} length", lengthBuf, 128, IntPtr.Zero);
                    int length = 0;
                    int.TryParse(lengthBuf.ToString(), out length);
                    
                    if (length <= 0) length = 500;

                    mciSendString($"play {alias}", null, 0, IntPtr.Zero);

                    // Waits the length plus 50 ms so playback finishes before close; closing
                    // earlier would cut the sound off.
                    await Task.Delay(length + 50);

                    mciSendString($"close {alias}", null, 0, IntPtr.Zero);
                }
                catch (Exception)
                {
                    // Closes the alias if anything threw after the task started; the result of
                    // this close is not checked.
                    mciSendString($"close {alias}", null, 0, IntPtr.Zero);
                }
            });
        }

        private string? GetSoundPath(string resourceName)
        {
            // Prefers the configured file, falls back to default_action.wav in the same folder,
            // and returns null when neither exists, so the caller returns before opening any
            // device.
            string specificPath = Path.Combine(_basePath, resourceName);
            string fallbackPath = Path.Combine(_basePath, DEFAULT_SOUND);

            if (File.Exists(specificPath)) return specificPath;
            if (File.Exists(fallbackPath)) return fallbackPath;

            return null;
        }
    }
}
