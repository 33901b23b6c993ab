/*
 * Manages two SignalR hub connections to a local service, both with automatic reconnect: one for
 * telemetry, audio, gamepad, voice, game status, log and profile messages, and one for input
 * state, sensor data and virtual-controller messages. The constructor wires each incoming hub
 * message to a matching C# event, so consumers subscribe to events instead of hub method names.
 * Outgoing calls pass through InvokeAsync, which picks a connection by method name and skips the
 * call when that connection is not connected. ConnectAsync starts the main connection before the
 * input connection, and DisposeAsync releases both.
 */
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using OverlayApp.Models;

namespace OverlayApp.Services
{
    public class SignalRService
    {
        /// <summary>
        /// Main hub connection, created in the constructor and started first by ConnectAsync.
        /// </summary>
        private HubConnection _connection;
        private HubConnection _inputConnection; // New Connection for InputHub
        
        /// <summary>
        /// Raised once per ReceiveTelemetry message; subscribers receive the untyped payload and
        /// must interpret it themselves.
        /// </summary>
        public event Action<object> TelemetryReceived;
        public event Action<object> GamepadStateReceived;
        public event Action<AudioSettings> AudioSettingsReceived;
        public event Action<VoiceStatus> VoiceStatusReceived;
        public event Action<object> GameStatusReceived;
        
        // New InputStateReceived Event
        public event Action<object> InputStateReceived;
        public event Action<object> VControllerStateReceived;
        /// <summary>
        /// Carries the sensor id together with its data, so one handler can serve several
        /// subscribed sensors.
        /// </summary>
        public event Action<string, object> SensorDataReceived;
        public event Action<object> ConfigUpdated; // For VControllerConfigUpdated

        public SignalRService()
        {
            _connection = new HubConnectionBuilder()
                .WithUrl("http://localhost:5000/telemetryHub")
                .WithAutomaticReconnect()
                .Build();

            // These handlers do nothing, so automatic reconnect proceeds without notifying
            // consumers of state changes.
            _connection.Reconnecting += error => Task.CompletedTask;
            _connection.Reconnected += connectionId => Task.CompletedTask;
            _connection.Closed += error => Task.CompletedTask;

            // Telemetry
            _connection.On<object>("ReceiveTelemetry", (telemetry) =>
            {
                // The null-conditional call drops messages that arrive while no subscriber is
                // attached.
                TelemetryReceived?.Invoke(telemetry);
            });

            // Audio
            _connection.On<AudioSettings>("ReceiveAudioSettings", (settings) =>
            {
                 AudioSettingsReceived?.Invoke(settings);
            });

            // Input/Gamepad
            _connection.On<object>("ReceiveGamepadState", (state) =>
            {
                GamepadStateReceived?.Invoke(state);
            });

            // Voice
            _connection.On<VoiceStatus>("ReceiveVoiceStatus", (status) =>
            {
                VoiceStatusReceived?.Invoke(status);
            });
            
            // Game Status
            _connection.On<object>("ReceiveGameStatus", (status) =>
            {
                GameStatusReceived?.Invoke(status);
            });
            
            // Log
            _connection.On<string>("ReceiveLog", (message) =>
            {
                // Log lines go straight to AppLogger rather than through an event.
                AppLogger.Log(message);
            });
            
            // Profile Loaded
            _connection.On<object>("ProfileLoaded", (data) =>
            {
                try {
                    var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
                } catch (Exception) {
                }
            });

            // Initialize Input Connection
            _inputConnection = new HubConnectionBuilder()
                .WithUrl("http://localhost:5000/inputHub")
                .WithAutomaticReconnect()
                .Build();

            // Listen for InputState on this connection
            _inputConnection.On<object>("ReceiveInputState", (state) =>
            {
                InputStateReceived?.Invoke(state);
            });
            
            // Listen for Sensor Data chunks
            _inputConnection.On<string, object>("ReceiveSensorData", (id, data) =>
            {
                SensorDataReceived?.Invoke(id, data);
            });
            
            // V-Controller Config Updated
            _inputConnection.On<object>("VControllerConfigUpdated", (config) =>
            {
                ConfigUpdated?.Invoke(config);
            });
            
            // V-Controller State
            _inputConnection.On<object>("ReceiveVControllerState", (state) =>
            {
                VControllerStateReceived?.Invoke(state);
            });
        }



        /// <summary>
        /// Sends only while the input connection is connected; otherwise it returns without error
        /// and the request is not queued, so callers that subscribe before ConnectAsync completes
        /// get no sensor data.
        /// </summary>
        public async Task SubscribeToSensor(string id)
        {
            if (_inputConnection.State == HubConnectionState.Connected)
            {
                await _inputConnection.InvokeAsync("SubscribeToSensor", id);
            }
        }

        public async Task UnsubscribeFromSensor(string id)
        {
            if (_inputConnection.State == HubConnectionState.Connected)
            {
                await _inputConnection.InvokeAsync("UnsubscribeFromSensor", id);
            }
        }

        /// <summary>
        /// Both starts share one try block: if the main connection fails to start, the input
        /// connection is not started and the exception is discarded, so callers cannot tell from
        /// the task whether either connection came up.
        /// </summary>
        public async Task ConnectAsync()
        {
            try
            {
                await _connection.StartAsync();
                await _inputConnection.StartAsync();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stops the connections one after the other, main first.
        /// </summary>
        public async Task DisconnectAsync()
        {
            if (_connection != null)
                await _connection.StopAsync();
            if (_inputConnection != null)
                await _inputConnection.StopAsync();
        }

        /// <summary>
        /// Registers an extra handler by hub method name: the four names listed are sent by the
        /// input hub and bind to the input connection, and every other name binds to the main
        /// connection. A new input-hub event must be added to this list or its handler will listen
        /// on the wrong hub. Disposing the returned object removes the handler.
        /// </summary>
        public IDisposable On(string methodName, Action<object> handler)
        {
            // Route input hub events to the input connection
            if (methodName == "AppCommand" || methodName == "VControllerConfigUpdated" || methodName == "ReceiveInputState" || methodName == "ReceiveVControllerState")
                return _inputConnection.On(methodName, handler);
            
            // Default to main connection for others
            return _connection.On(methodName, handler);
        }

        /// <summary>
        /// For example, GetGamepads matches IsInputHubMethod and goes to the input connection,
        /// while any name outside that list goes to the main one. When the chosen connection is not
        /// connected, the call is skipped and the task completes normally.
        /// </summary>
        public async Task InvokeAsync(string methodName, params object[] args)
        {
            // Routing for V-Controller
            if (IsInputHubMethod(methodName))
            {
                if (_inputConnection.State == HubConnectionState.Connected)
                    await _inputConnection.InvokeCoreAsync(methodName, args);
            }
            else
            {
                if (_connection.State == HubConnectionState.Connected)
                    await _connection.InvokeCoreAsync(methodName, args);
            }
        }
        
        // Helper to distinguish input hub methods by name
        private bool IsInputHubMethod(string methodName)
        {
             // Names are compared exactly and case-sensitively; a new input-hub method missing
             // from this list is invoked on the main connection instead.
             return methodName == "SetActiveGyroProfile" || 
                    methodName == "GetVControllerConfig" ||
                    methodName == "SetAccelQuickActions" ||
                    methodName == "GetGamepads" ||
                    methodName == "GetInputSources" ||
                    methodName == "SetGroupEnabled" ||
                    methodName == "SetGyroEnabled" ||
                    methodName == "SetGyroAlwaysOn" ||
                    methodName == "GetGyroStatus" ||
                    methodName == "GetOutputProfiles" ||
                    methodName == "GetGyroReadyProfiles" ||
                    methodName == "SetActiveOutputProfile";
        }

        public async Task<T> InvokeAsync<T>(string methodName, params object[] args)
        {
            if (IsInputHubMethod(methodName))
            {
                if (_inputConnection.State == HubConnectionState.Connected)
                    return await _inputConnection.InvokeCoreAsync<T>(methodName, args);
            }
            else
            {
                if (_connection.State == HubConnectionState.Connected)
                    return await _connection.InvokeCoreAsync<T>(methodName, args);
            }
            // Reached when the chosen connection is not connected: callers get default(T), which
            // is null for reference types such as the list returned by GetInputSources.
            return default;
        }
        
        public async Task DisposeAsync()
        {
            if (_connection != null)
                await _connection.DisposeAsync();
            if (_inputConnection != null)
                await _inputConnection.DisposeAsync();
        }

        // Input Sources
        public async Task<System.Collections.Generic.List<OverlayApp.Models.InputSource>> GetInputSources()
        {
            return await InvokeAsync<System.Collections.Generic.List<OverlayApp.Models.InputSource>>("GetInputSources");
        }
    }
}
