/*
 * Polls Windows Core Audio meters on a background task and reports peak levels on a 0–100 scale.
 * It covers the default playback device, the default capture device and each active audio session,
 * named by its process. StartMonitoring launches the loop, StopMonitoring cancels it and waits
 * briefly, and Dispose calls StopMonitoring. The events are raised from the polling thread roughly
 * every 33 ms, so handlers run off the caller's thread.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;

namespace OverlayApp.Services
{
    public class AudioVisualizerService : IDisposable
    {
        private CancellationTokenSource? _cts;
        private Task? _monitoringTask;
        
        // Events for audio levels (0-100)
        public event Action<float>? OutputPeakChanged;
        public event Action<float>? InputPeakChanged;
        public event Action<string, float>? AppPeakChanged;

        public void StartMonitoring()
        {
            // Calling start again while a task exists does nothing; StopMonitoring clears the task
            // so monitoring can be started again.
            if (_monitoringTask != null) return;
            
            _cts = new CancellationTokenSource();
            _monitoringTask = Task.Run(() => MonitoringLoop(_cts.Token));
        }

        public void StopMonitoring()
        {
            _cts?.Cancel();
            // Waits up to one second for the loop to finish; a timeout or fault is ignored, and
            // the state is cleared either way.
            try { _monitoringTask?.Wait(1000); } catch { }
            _cts?.Dispose();
            _cts = null;
            _monitoringTask = null;
        }

        private void MonitoringLoop(CancellationToken token)
        {
            MMDeviceEnumerator? enumerator = null;
            MMDevice? defaultOutput = null;
            MMDevice? defaultInput = null;
            AudioSessionManager? sessionManager = null;

            try
            {
                enumerator = new MMDeviceEnumerator();
                
                // Initialize Default Output
                try { 
                    defaultOutput = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    // Per-app meters come from the playback device's sessions, so if no playback
                    // device is found, no app peaks are reported.
                    sessionManager = defaultOutput.AudioSessionManager;
                } catch { }

                // Initialize Default Input
                try { 
                    // Tries the communications capture device first, then multimedia, then
                    // console; if none resolves, input peaks are never raised.
                    defaultInput = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
                } catch { 
                    try { defaultInput = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia); }
                    catch
                    {
                        try { defaultInput = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console); } catch {}
                    }
                }

                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // 1. Output Meter
                        if (defaultOutput != null)
                        {
                            float masterPeak = defaultOutput.AudioMeterInformation.MasterPeakValue;
                            OutputPeakChanged?.Invoke(masterPeak * 100f);
                        }

                        // 2. Input Meter
                        if (defaultInput != null)
                        {
                            float masterPeak = defaultInput.AudioMeterInformation.MasterPeakValue;
                            InputPeakChanged?.Invoke(masterPeak * 100f);
                        }

                        // 3. App Meters
                        if (sessionManager != null)
                        {
                            // Refreshed on each pass so that sessions started after monitoring
                            // began are picked up.
                            sessionManager.RefreshSessions();
                            for (int i = 0; i < sessionManager.Sessions.Count; i++)
                            {
                                var session = sessionManager.Sessions[i];
                                if (session.State == NAudio.CoreAudioApi.Interfaces.AudioSessionState.AudioSessionStateActive)
                                {
                                    uint pid = session.GetProcessID;
                                    if (pid > 0)
                                    {
                                        try
                                        {
                                            // The lookup can fail if the process has exited; the
                                            // catch skips only that session.
                                            var proc = Process.GetProcessById((int)pid);
                                            string name = proc.ProcessName;
                                            
                                            float peak = session.AudioMeterInformation.MasterPeakValue;
                                            // MasterPeakValue runs from 0 to 1, so a peak of 0.42
                                            // is reported as 42.
                                            AppPeakChanged?.Invoke(name, peak * 100f);
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                    }
                    catch { }

                    // Gives about 30 passes per second; an exception in one pass is swallowed and
                    // polling continues.
                    Thread.Sleep(33);
                }
            }
            catch (Exception) { }
            finally
            {
                // Devices are released on the polling thread when the loop ends, including after
                // cancellation.
                defaultOutput?.Dispose();
                defaultInput?.Dispose();
                enumerator?.Dispose();
            }
        }

        public void Dispose()
        {
            StopMonitoring();
        }
    }
}
