using System.Reflection;
using System.Runtime.CompilerServices;

namespace Suite.Tests.MainApp;

/// <summary>
/// A MainApp settings service whose files live in a folder of the test's own, under the test
/// config home. The constructors would use the folder the other parts' tests share, and
/// ConfigService's would also watch it (its watcher reaches for WPF, which is not here), so the
/// instance is made without its constructor and given the path the constructor would set.
/// </summary>
internal static class Isolated
{
    public static string NewFolder()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        Assert.False(string.IsNullOrEmpty(home), "Run the tests with XDG_CONFIG_HOME set to an existing temporary folder.");
        var folder = Path.Combine(home, "mainapp-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static T Create<T>(string pathField, string path) where T : class
    {
        var service = (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
        typeof(T).GetField(pathField, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(service, path);
        return service;
    }
}
