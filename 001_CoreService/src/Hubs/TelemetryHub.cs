using CoreService.Hardware;
using CoreService.Models;
using CoreService.Services;
using Microsoft.AspNetCore.SignalR;

namespace CoreService.Hubs
{
    /// <summary>
    /// The hub at /telemetryHub: telemetry, TDP, profiles and voice status reach the apps here.
    /// </summary>
    public class TelemetryHub : Hub
    {
        private readonly SettingsService _settings;
        private readonly GameProfileManager _profiles;
        private readonly GameDetectionService _gameDetection;
        private readonly MachineInfoService _machineInfo;
        private readonly IHardwareController _hardware;
        private readonly ExternalToolsManager _externalTools;
        private readonly IHostApplicationLifetime _lifetime;

        public TelemetryHub(
            SettingsService settings,
            GameProfileManager profiles,
            GameDetectionService gameDetection,
            MachineInfoService machineInfo,
            IHardwareController hardware,
            ExternalToolsManager externalTools,
            IHostApplicationLifetime lifetime)
        {
            _settings = settings;
            _profiles = profiles;
            _gameDetection = gameDetection;
            _machineInfo = machineInfo;
            _hardware = hardware;
            _externalTools = externalTools;
            _lifetime = lifetime;
        }

        /// <summary>
        /// Answers with ProfileLoaded, the message the pages already listen for.
        /// </summary>
        public Task RequestActiveProfile()
        {
            var profile = _profiles.GetActiveProfile() ?? _profiles.GetGlobalProfile();
            return Clients.Caller.SendAsync("ProfileLoaded", profile);
        }

        /// <summary>
        /// The overlay sends milliwatts; SettingsService keeps watts in the profile.
        /// </summary>
        public void SetTdpValue(int milliwatts) => _settings.SetTdp(milliwatts / 1000);

        public Task SetTdpMode(string mode) => _settings.SetTdpMode(mode);

        public void SetTdpProfile(string profileName) => _settings.SetBenefitProfile(profileName);

        /// <summary>
        /// The STAPM limit the hardware holds now, in milliwatts (0 when it can't be read).
        /// </summary>
        public Task<int> GetHardwareTdpLimit() => _hardware.ReadTdpLimitAsync();

        public MachineInfo GetMachineInfo() => _machineInfo.GetMachineInfo();

        /// <summary>
        /// Sends the last detected game to the caller; nothing when no game was seen yet.
        /// </summary>
        public async Task RequestGameStatus()
        {
            var status = _gameDetection.LastValidGameStatus;
            if (status != null) await Clients.Caller.SendAsync("ReceiveGameStatus", status);
        }

        /// <summary>
        /// Identifies the device again; the dictionary reports each step through ReceiveLog.
        /// </summary>
        public void TestIdentification() => _machineInfo.GetMachineInfo(forceRefresh: true);

        public void EnableGameProfile(string processName) => _profiles.EnableGameProfile(processName);

        public void DisableGameProfile(string processName) => _profiles.DisableGameProfile(processName);

        public void LaunchMagpie() => _externalTools.LaunchMagpie();

        public void RequestShutdown() => _lifetime.StopApplication();
    }
}
