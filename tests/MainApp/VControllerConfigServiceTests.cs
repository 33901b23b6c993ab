/*
 * Checks MainApp's VControllerConfigService defaults when no file exists, and that
 * GyroProfileManager reads its list from vcontroller_config.json. Both services are built through
 * Isolated.Create with a path in a fresh folder.
 */
using MainApp.Services;

namespace Suite.Tests.MainApp;

public class VControllerConfigServiceTests
{
    [Fact]
    public void Without_a_file_the_default_config_lists_the_sources_the_service_checks()
    {
        // The folder is new, so Load finds no file.
        var service = Isolated.Create<VControllerConfigService>("_configPath", Path.Combine(Isolated.NewFolder(), "vcontroller_config.json"));
        service.Load();
        var config = service.Config;

        // Only enabled sources inside enabled groups count, in their listed order.
        var enabled = config.SourceGroups.Where(g => g.IsEnabled)
            .SelectMany(g => g.Sources).Where(s => s.IsEnabled).Select(s => s.Id).ToList();
        Assert.Equal(new[] { "Gamepad_Any", "Gyro_Any", "Accel_Any", "System Keyboard", "System Mouse" }, enabled);
    }

    [Fact]
    public void The_gyro_profiles_are_read_from_the_config_the_service_keeps_them_in()
    {
        // Load hands these on to the service with the rest of the config, so a list read from
        // elsewhere would replace the service's own.
        var file = Path.Combine(Isolated.NewFolder(), "vcontroller_config.json");
        File.WriteAllText(file, """{ "GyroProfiles": [ { "Id": "aim", "Mappings": { "Gyro_Yaw+": "MouseRight" } } ] }""");

        // The manager is pointed at the same vcontroller_config.json, and LoadProfiles must read
        // its GyroProfiles list.
        var profiles = Isolated.Create<GyroProfileManager>("_profilesPath", file).LoadProfiles();

        Assert.Equal("MouseRight", Assert.Single(profiles, p => p.Id == "aim").Mappings["Gyro_Yaw+"]);
    }
}
