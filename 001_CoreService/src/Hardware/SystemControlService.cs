/*
 * Reads and changes Windows audio and display settings: the default playback and recording
 * endpoints and per-application audio sessions through NAudio's Core Audio wrapper, and monitor
 * brightness through WMI. Almost every method looks up the current default endpoint on each call,
 * so results follow whichever device is default at that moment. Only StartMonitoring keeps an
 * endpoint, in _monitoringDevice, and turns its volume notifications into percent values raised
 * through VolumeChanged. Playback uses the Render/Multimedia endpoint and recording uses the
 * Capture/Communications endpoint. On failure, most getters return fixed fallback values and most
 * setters log the exception.
 */
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using System;
using System.Collections.Generic;
using System.Management;

namespace CoreService.Hardware;

public class SystemControlService
{
    private readonly ILogger<SystemControlService> _logger;
    private readonly MMDeviceEnumerator _deviceEnumerator;
    /// <summary>
    /// Holds the endpoint that the notification handler is attached to; it stays null until
    /// StartMonitoring succeeds.
    /// </summary>
    private MMDevice? _monitoringDevice;

    /// <summary>
    /// Raised from the endpoint's notification callback with the master volume as a whole percent,
    /// 0 to 100.
    /// </summary>
    public event System.EventHandler<int>? VolumeChanged;

    public SystemControlService(ILogger<SystemControlService> logger)
    {
        _logger = logger;
        // One enumerator is shared by every method and is used to fetch endpoints on demand.
        _deviceEnumerator = new MMDeviceEnumerator();
    }

    public void StartMonitoring()
    {
        try
        {
            // The endpoint is fixed at this call, so a later change of default playback device is
            // not followed by these notifications.
            _monitoringDevice = _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            _monitoringDevice.AudioEndpointVolume.OnVolumeNotification += OnVolumeNotification;
        }
        catch (System.Exception ex)
        {
            // If the lookup throws, no handler is attached and VolumeChanged is never raised.
            _logger.LogError(ex, "Failed to start audio monitoring");
        }
    }

    private void OnVolumeNotification(AudioVolumeNotificationData data)
    {
        // The scalar 0.0–1.0 is rounded to a whole percent, so a level set as 53 (0.53f, a
        // little under 0.53) is reported as 53.
        VolumeChanged?.Invoke(this, (int)System.Math.Round(data.MasterVolume * 100));
    }

    /// <summary>
    /// Each property comes from its own getter, and each getter has its own fallback. If the
    /// endpoints can't be reached, the result carries Volume 0, MicrophoneVolume 80, both mute
    /// flags false and both names "Unknown".
    /// </summary>
    public CoreService.Models.AudioSettings GetAudioSettings() => new()
    {
        Volume = GetVolume(),
        MicrophoneVolume = GetMicrophoneVolume(),
        IsMuted = GetMuteState(),
        IsMicrophoneMuted = GetMicrophoneMuteState(),
        OutputDevice = GetOutputDeviceName(),
        InputDevice = GetInputDeviceName()
    };

    public void SetVolume(int volume)
    {
        try
        {
            var device = _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            // NAudio expects 0.0 to 1.0
            device.AudioEndpointVolume.MasterVolumeLevelScalar = volume / 100.0f;
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Error setting volume");
        }
    }

    public List<string> GetOutputDevices()
    {
        List<string> devices = new();
        try
        {
            // Only active playback endpoints are listed. If enumeration throws partway, the names
            // gathered so far are still returned after the error is logged.
            foreach (var device in _deviceEnumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                devices.Add(device.FriendlyName);
            }
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Failed to enumerate audio devices");
        }
        return devices;
    }

    public void SetOutputDevice(string deviceName)
    {
        // NOTE: Changing the default audio endpoint isn't exposed by NAudio's high-level API
        // and usually requires the `IPolicyConfig` COM interface, so this only logs a warning.
        _logger.LogWarning("Switching audio device to {Name} is not fully implemented yet (requires IPolicyConfig).", deviceName);
    }

    public int GetVolume()
    {
        try
        {
            var device = _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            // Rounded, so a level set as 0.29f reads back as 29.
            return (int)System.Math.Round(device.AudioEndpointVolume.MasterVolumeLevelScalar * 100);
        }
        catch 
        { 
            // Returning 0 on failure makes a failed read look the same as a muted-level volume.
            return 0; 
        }
    }

    public void SetBrightness(int brightness)
    {
        try
        {
            // Out-of-range input is pinned to the ends, so 130 becomes 100 and -5 becomes 0.
            brightness = System.Math.Clamp(brightness, 0, 100);
            // WMI Level
            var searcher = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM WmiMonitorBrightnessMethods");
            var collection = searcher.Get();
            // Every monitor instance the query returns gets the same level. If none are returned,
            // nothing changes but the information message is still logged.
            foreach (ManagementObject mo in collection)
            {
                mo.InvokeMethod("WmiSetBrightness", new object[] { uint.MaxValue, brightness });
            }
            _logger.LogInformation($"Set brightness to {brightness}%");
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Failed to set brightness");
        }
    }

    public int GetBrightness()
    {
        try
        {
            var searcher = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM WmiMonitorBrightness");
            var collection = searcher.Get();
            foreach (ManagementObject mo in collection)
            {
                // Only the first instance is read, and the loop returns on it.
                return System.Convert.ToInt32(mo["CurrentBrightness"]);
            }
        }
        catch {}
        // 50 is also returned when the query yields no instances, for example on a machine whose
        // display exposes no WMI brightness class.
        return 50; // Default fallback
    }

    public int GetMicrophoneVolume()
    {
        try
        {
            // The communications capture endpoint can differ from the multimedia one. If it can't
            // be reached, 80 is returned.
            var device = _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            return (int)System.Math.Round(device.AudioEndpointVolume.MasterVolumeLevelScalar * 100);
        }
        catch { return 80; }
    }

    public void SetMicrophoneVolume(int volume)
    {
        try
        {
            var device = _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            // Same scale as playback, so 45 becomes 0.45f.
            device.AudioEndpointVolume.MasterVolumeLevelScalar = volume / 100.0f;
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Error setting microphone volume");
        }
    }

    public bool GetMuteState()
    {
        try
        {
            var device = _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
             // False is returned both for an unmuted endpoint and for a failed lookup.
             return device.AudioEndpointVolume.Mute;
        }
        catch { return false; }
    }

    public void SetMuteState(bool mute)
    {
        try
        {
            var device = _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            // This flips the endpoint's mute flag without touching the stored volume level, so
            // unmuting restores the previous level.
            device.AudioEndpointVolume.Mute = mute;
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Error setting mute state");
        }
    }

    public bool GetMicrophoneMuteState()
    {
        try
        {
            var device = _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
             return device.AudioEndpointVolume.Mute;
        }
        catch { return false; }
    }

    public void SetMicrophoneMuteState(bool mute)
    {
        try
        {
            var device = _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            // Only the communications capture endpoint is affected, matching the device the
            // microphone getters read.
            device.AudioEndpointVolume.Mute = mute;
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Error setting microphone mute state");
        }
    }

    public string GetOutputDeviceName()
    {
        try
        {
            var device = _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            // "Unknown" on failure comes from the catch, not from the device.
            return device.FriendlyName;
        }
        catch { return "Unknown"; }
    }

    public string GetInputDeviceName()
    {
        try
        {
            var device = _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            return device.FriendlyName;
        }
        catch { return "Unknown"; }
    }

    #region Per-App Volume

    /// <summary>
    /// Sets volume for a specific application by process name.
    /// </summary>
    public void SetAppVolume(string processName, int volume)
    {
        try
        {
            // Normalize process name (remove .exe if present)
            string targetName = processName;
            // Both "Chrome.EXE" and "chrome" end up as a name that compares equal to "chrome".
            // GetFileNameWithoutExtension also drops a directory, so "C:\\apps\\tool.exe" becomes
            // "tool". A path without ".exe" is left untouched and won't match.
            if (targetName.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase))
            {
                targetName = System.IO.Path.GetFileNameWithoutExtension(targetName);
            }

            var device = _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var sessionManager = device.AudioSessionManager;
            
            // Only sessions on the default playback endpoint are searched. Every matching session
            // is set, not just the first, so an app with several sessions has all of them changed.
            for (int i = 0; i < sessionManager.Sessions.Count; i++)
            {
                var session = sessionManager.Sessions[i];
                try
                {
                    // Get the process for this session
                    uint pid = session.GetProcessID;
                    if (pid == 0)
                    {
                        // System sound session, skip
                        continue;
                    }

                    var process = System.Diagnostics.Process.GetProcessById((int)pid);
                    // ProcessName carries no extension, which is why the target had ".exe"
                    // stripped. The comparison ignores case.
                    if (process.ProcessName.Equals(targetName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        // Found the target application
                        session.SimpleAudioVolume.Volume = volume / 100.0f;
                    }
                }
                catch
                {
                    // Process may have exited, continue with other sessions
                }
            }
        }
        catch (System.Exception ex)
        {
            // This catch is reached only by failures outside the per-session block, such as the
            // endpoint lookup.
            _logger.LogError(ex, "Error setting volume for app {Process}", processName);
        }
    }

    /// <summary>
    /// Gets the current volume for a specific application.
    /// </summary>
    public int GetAppVolume(string processName)
    {
        try
        {
            string targetName = processName;
            if (targetName.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase))
            {
                targetName = System.IO.Path.GetFileNameWithoutExtension(targetName);
            }

            var device = _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var sessionManager = device.AudioSessionManager;
            
            // Unlike SetAppVolume, the search stops at the first matching session.
            for (int i = 0; i < sessionManager.Sessions.Count; i++)
            {
                var session = sessionManager.Sessions[i];
                try
                {
                    uint pid = session.GetProcessID;
                    if (pid == 0) continue;

                    var process = System.Diagnostics.Process.GetProcessById((int)pid);
                    if (process.ProcessName.Equals(targetName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        // The session scalar is converted like the master volume, so 0.6f reads
                        // back as 60.
                        return (int)System.Math.Round(session.SimpleAudioVolume.Volume * 100);
                    }
                }
                catch { }
            }
        }
        catch { }
        // 100 is also returned when lookup fails or the app has no session, so an app that isn't
        // running reads as full volume.
        return 100; // Default full volume if not found
    }

    /// <summary>
    /// Sets mute state for a specific application by process name.
    /// </summary>
    public void SetAppMute(string processName, bool mute)
    {
        try
        {
            string targetName = processName;
            if (targetName.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase))
            {
                targetName = System.IO.Path.GetFileNameWithoutExtension(targetName);
            }

            var device = _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var sessionManager = device.AudioSessionManager;
            
            for (int i = 0; i < sessionManager.Sessions.Count; i++)
            {
                var session = sessionManager.Sessions[i];
                try
                {
                    uint pid = session.GetProcessID;
                    if (pid == 0) continue;

                    var process = System.Diagnostics.Process.GetProcessById((int)pid);
                    if (process.ProcessName.Equals(targetName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        // As with SetAppVolume, every session owned by a matching process is muted
                        // or unmuted. Failures on a single session are skipped silently.
                        session.SimpleAudioVolume.Mute = mute;
                    }
                }
                catch { }
            }
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Error setting mute for app {Process}", processName);
        }
    }

    /// <summary>
    /// Gets the current mute state for a specific application.
    /// </summary>
    public bool GetAppMute(string processName)
    {
        try
        {
            string targetName = processName;
            if (targetName.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase))
            {
                targetName = System.IO.Path.GetFileNameWithoutExtension(targetName);
            }

            var device = _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var sessionManager = device.AudioSessionManager;
            
            for (int i = 0; i < sessionManager.Sessions.Count; i++)
            {
                var session = sessionManager.Sessions[i];
                try
                {
                    uint pid = session.GetProcessID;
                    if (pid == 0) continue;

                    var process = System.Diagnostics.Process.GetProcessById((int)pid);
                    if (process.ProcessName.Equals(targetName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        // The first matching session decides the answer, even if other sessions of
                        // the same app differ.
                        return session.SimpleAudioVolume.Mute;
                    }
                }
                catch { }
            }
        }
        catch { }
        // False covers not found and failure as well as unmuted.
        return false;
    }

    #endregion
}
