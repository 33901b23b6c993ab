/*
 * Gives SignalR clients access to the virtual controller configuration and the input providers.
 * Nearly every method is a one-line pass-through to VControllerConfigManager (config, sources,
 * gyro, output profiles) or to InputPipelineWorker (provider list, sensor mapping). The hub keeps
 * no state of its own, because SignalR creates a hub instance per call. Sensor streams depend on
 * group membership: a connection joins the group named after a provider's id.
 */
using System.Text.Json;
using CoreService.Models;
using CoreService.Services.Input;
using Microsoft.AspNetCore.SignalR;

namespace CoreService.Hubs
{
    /// <summary>
    /// The hub at /inputHub: the virtual controller's config, input sources and app commands.
    /// </summary>
    public class InputHub : Hub
    {
        private readonly VControllerConfigManager _configManager;
        private readonly InputPipelineWorker _pipeline;

        public InputHub(VControllerConfigManager configManager, InputPipelineWorker pipeline)
        {
            _configManager = configManager;
            _pipeline = pipeline;
        }

        // Virtual controller config and its sources
        public JsonElement GetVControllerConfig() => _configManager.ConfigJson;
        public void UpdateVControllerConfig(VControllerConfig config) => _configManager.UpdateConfig(config);
        public void SetActiveSources(List<string> sourceIds) => _configManager.SetActiveSources(sourceIds);
        public void SetGroupEnabled(string groupName, bool enabled) => _configManager.SetGroupEnabled(groupName, enabled);
        public void SetSourceEnabled(string sourceId, bool enabled) => _configManager.SetSourceEnabled(sourceId, enabled);

        // Gyro
        public void SetGyroEnabled(bool enabled) => _configManager.SetGyroGroupEnabled(enabled);
        /// <summary>
        /// The always-on switch is stored through the config manager's SetGyroToggled.
        /// </summary>
        public void SetGyroAlwaysOn(bool enabled) => _configManager.SetGyroToggled(enabled);
        /// <summary>
        /// The anonymous object reaches clients as two properties: IsEnabled, read from whether the
        /// "Gyroscope" source is active, and GyroAlwaysOn from the config.
        /// </summary>
        public object GetGyroStatus() => new { IsEnabled = _configManager.IsSourceActive("Gyroscope"), _configManager.Config.GyroAlwaysOn };
        public void SetActiveGyroProfile(string profileId) => _configManager.SetActiveGyroProfile(profileId);
        public List<OutputProfile> GetGyroReadyProfiles() => _configManager.GetGyroReadyProfiles();

        // Output profiles
        public List<OutputProfile> GetOutputProfiles() => _configManager.GetOutputProfiles();
        public void SaveOutputProfile(OutputProfile profile) => _configManager.SaveOutputProfile(profile);
        public void DeleteOutputProfile(string id) => _configManager.DeleteOutputProfile(id);
        public void SetActiveOutputProfile(string profileId) => _configManager.SetActiveOutputProfile(profileId);
        public void SetAccelQuickActions(string tapAction, string shakeAction) => _configManager.SetAccelQuickActions(tapAction, shakeAction);

        // Input providers and their sensor streams (ReceiveSensorData goes to the group named by
        // the provider's id)
        public List<InputSource> GetInputSources() => _pipeline.GetInputSources();
        /// <summary>
        /// Returns the same unfiltered list as GetInputSources.
        /// </summary>
        public List<InputSource> GetGamepads() => _pipeline.GetInputSources();
        /// <summary>
        /// Membership belongs to this connection only, so a client that reconnects must subscribe
        /// again.
        /// </summary>
        public Task SubscribeToSensor(string id) => Groups.AddToGroupAsync(Context.ConnectionId, id);
        public Task UnsubscribeFromSensor(string id) => Groups.RemoveFromGroupAsync(Context.ConnectionId, id);
        /// <summary>
        /// The mapping is set on the shared pipeline, so it affects every client and not just the
        /// caller.
        /// </summary>
        public void SetSensorMapping(GyroAxisMapping mapping) => _pipeline.SensorMapping = mapping;
    }
}
