using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MainApp.Models;

namespace MainApp.Services
{
    /// <summary>
    /// Holds two hub connections to the local service: telemetry and logs on one, input, sensors and
    /// the virtual controller on the other. Calls are routed to one or the other by method name.
    /// Events are raised from SignalR callbacks, off the WPF dispatcher; payloads typed as object
    /// arrive as JsonElement.
    /// </summary>
    public class SignalRService
    {
        private readonly HubConnection _connection;
        private readonly HubConnection _inputConnection;

        public event Action<object>? InputStateReceived;
        public event Action<string, object>? SensorDataReceived;
        public event Action<object>? VControllerStateReceived;
        /// <summary>The vController frame before the output mappings.</summary>
        public event Action<object>? VControllerInputReceived;
        public event Action<VControllerConfig>? ConfigUpdated;
        public event Action? InputSourcesChanged;
        /// <summary>Raised once the input hub is up, after the first start and after each reconnect.</summary>
        public event Action? Connected;

        public bool IsConnected => _inputConnection.State == HubConnectionState.Connected;

        public SignalRService()
        {
            _connection = new HubConnectionBuilder()
                .WithUrl("http://localhost:5000/telemetryHub")
                .WithAutomaticReconnect()
                .Build();

            _connection.On<string>("ReceiveLog", message => AppLogger.Log(message));

            _inputConnection = new HubConnectionBuilder()
                .WithUrl("http://localhost:5000/inputHub")
                .WithAutomaticReconnect()
                .Build();

            _inputConnection.Reconnected += connectionId =>
            {
                Connected?.Invoke();
                return Task.CompletedTask;
            };

            _inputConnection.On<object>("ReceiveInputState", state => InputStateReceived?.Invoke(state));
            _inputConnection.On<string, object>("ReceiveSensorData", (id, data) => SensorDataReceived?.Invoke(id, data));
            _inputConnection.On<VControllerConfig>("VControllerConfigUpdated", config => ConfigUpdated?.Invoke(config));
            _inputConnection.On<object>("ReceiveVControllerState", state => VControllerStateReceived?.Invoke(state));
            _inputConnection.On<object>("ReceiveVControllerInput", state => VControllerInputReceived?.Invoke(state));
            _inputConnection.On("InputSourcesChanged", () => InputSourcesChanged?.Invoke());
        }

        /// <summary>
        /// The hubs start in sequence. A failure is logged and swallowed, so callers check
        /// IsConnected; automatic reconnect only covers connections that were up once.
        /// </summary>
        public async Task ConnectAsync()
        {
            try
            {
                await _connection.StartAsync();
                await _inputConnection.StartAsync();
                Connected?.Invoke();
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[SignalR] Connection failed: {ex.Message}");
            }
        }

        public async Task DisposeAsync()
        {
            await _connection.DisposeAsync();
            await _inputConnection.DisposeAsync();
        }

        public Task SubscribeToSensor(string id) => InvokeAsync("SubscribeToSensor", id);
        public Task UnsubscribeFromSensor(string id) => InvokeAsync("UnsubscribeFromSensor", id);
        public Task UpdateVControllerConfig(VControllerConfig config) => InvokeAsync("UpdateVControllerConfig", config);
        public Task SetActiveSources(List<string> sourceIds) => InvokeAsync("SetActiveSources", sourceIds);
        public Task SetGroupEnabled(string groupName, bool enabled) => InvokeAsync("SetGroupEnabled", groupName, enabled);
        public Task SetSourceEnabled(string sourceId, bool enabled) => InvokeAsync("SetSourceEnabled", sourceId, enabled);
        public Task SetSensorMapping(GyroAxisMapping mapping) => InvokeAsync("SetSensorMapping", mapping);

        /// <summary>Gamepads as the service lists them: JsonElements with id, displayName and type.</summary>
        public async Task<IEnumerable<object>> GetGamepads()
            => await InvokeAsync<List<object>>("GetGamepads") ?? new List<object>();

        /// <summary>Never null: an empty list while the service is unreachable.</summary>
        public async Task<List<InputSource>> GetInputSources()
            => await InvokeAsync<List<InputSource>>("GetInputSources") ?? new List<InputSource>();

        /// <summary>
        /// If the target hub is not connected, the call is skipped and the task completes normally.
        /// </summary>
        public async Task InvokeAsync(string methodName, params object[] args)
        {
            var connection = IsInputHubMethod(methodName) ? _inputConnection : _connection;
            if (connection.State == HubConnectionState.Connected)
                await connection.InvokeCoreAsync(methodName, args);
        }

        /// <summary>
        /// Returns default when the target hub is not connected.
        /// </summary>
        public async Task<T?> InvokeAsync<T>(string methodName, params object[] args)
        {
            var connection = IsInputHubMethod(methodName) ? _inputConnection : _connection;
            if (connection.State == HubConnectionState.Connected)
                return await connection.InvokeCoreAsync<T>(methodName, args);
            return default;
        }

        /// <summary>
        /// Any name not listed here goes to the telemetry hub, so a new input-hub method must be
        /// added here.
        /// </summary>
        private static bool IsInputHubMethod(string methodName) => methodName switch
        {
            "SubscribeToSensor" or "UnsubscribeFromSensor" or "GetGamepads" or "GetInputSources" or
            "UpdateVControllerConfig" or "SetActiveSources" or "SetGroupEnabled" or "SetSourceEnabled" or
            "SetSensorMapping" or "GetVControllerConfig" or "SetActiveGyroProfile" or
            "GetOutputProfiles" or "SetActiveOutputProfile" or "SaveOutputProfile" or "DeleteOutputProfile" => true,
            _ => false
        };
    }
}
