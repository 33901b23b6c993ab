/*
 * Tracks microphone loudness by recording 8 kHz mono 16-bit audio from WaveInEvent in buffers of
 * about 50 ms. Each buffer updates a peak level between 0 and 1 and an active flag, and
 * GetCurrentReading copies these into VoiceData. InitializeAsync must run first. Before it runs,
 * or when no device exists or startup fails, readings stay at zero and inactive.
 */
using NAudio.Wave;
using System.Text.Json;
using CoreService.Models;
using Microsoft.Extensions.Logging;

namespace CoreService.Hardware;

/// <summary>
/// Monitors microphone voice levels
/// </summary>
public class VoiceMonitor : IDisposable
{
    private readonly ILogger<VoiceMonitor> _logger;
    private WaveInEvent? _waveIn;
    private float _currentLevel;
    private bool _isActive;
    
    public bool IsAvailable { get; private set; }
    
    public VoiceMonitor(ILogger<VoiceMonitor> logger)
    {
        _logger = logger;
    }
    
    public Task InitializeAsync()
    {
        try
        {
            // Check if any recording devices are available
            if (WaveInEvent.DeviceCount == 0)
            {
                _logger.LogWarning("No microphone devices found");
                IsAvailable = false;
                return Task.CompletedTask;
            }
            
            // Initialize microphone capture
            _waveIn = new WaveInEvent
            {
                WaveFormat = new WaveFormat(8000, 1),
                BufferMilliseconds = 50
            };
            
            _waveIn.DataAvailable += OnDataAvailable;
            _waveIn.StartRecording();
            
            IsAvailable = true;
            _logger.LogInformation("Voice monitor initialized");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize voice monitor");
            IsAvailable = false;
        }
        
        return Task.CompletedTask;
    }
    
    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        float maxLevel = 0;
        
        for (int i = 0; i < e.BytesRecorded; i += 2)
        {
            // Rebuilds each little-endian 16-bit sample. For example, the bytes 0x00 then 0x80
            // give -32768, which scales to -1.0.
            short sample = (short)((e.Buffer[i + 1] << 8) | e.Buffer[i]);
            float level = sample / 32768f;
            
            if (Math.Abs(level) > maxLevel)
                maxLevel = Math.Abs(level);
        }
        
        _currentLevel = maxLevel;
        // A peak above 0.05 is about 1638 in raw sample units.
        _isActive = maxLevel > 0.05f; // 5% threshold
    }
    
    public VoiceData GetCurrentReading()
    {
        return new VoiceData
        {
            Level = _currentLevel,
            IsActive = _isActive
        };
    }
    
    public void Dispose()
    {
        // Null-conditional calls let Dispose run even when initialization found no device.
        _waveIn?.StopRecording();
        _waveIn?.Dispose();
    }
}
