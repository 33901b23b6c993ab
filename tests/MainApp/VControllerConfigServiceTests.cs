using MainApp.Services;

namespace Suite.Tests.MainApp;

public class VControllerConfigServiceTests
{
    [Fact]
    public void Without_a_file_the_default_config_lists_the_sources_the_service_checks()
    {
        var service = Isolated.Create<VControllerConfigService>("_configPath", Path.Combine(Isolated.NewFolder(), "vcontroller_config.json"));
        service.Load();
        var config = service.Config;

        var enabled = config.SourceGroups.Where(g => g.IsEnabled)
            .SelectMany(g => g.Sources).Where(s => s.IsEnabled).Select(s => s.Id).ToList();
        Assert.Equal(new[] { "Gamepad_Any", "Gyro_Any", "Accel_Any", "System Keyboard", "System Mouse" }, enabled);
    }
}
