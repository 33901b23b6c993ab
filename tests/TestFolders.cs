using System.Runtime.CompilerServices;

namespace Suite.Tests;

/// <summary>
/// The apps keep their files under ApplicationData and LocalApplicationData (XDG_CONFIG_HOME and
/// XDG_DATA_HOME here). Before any test runs, both point at a fresh temporary folder, so no test
/// reaches the user's own settings, however the tests are started.
/// </summary>
internal static class TestFolders
{
    [ModuleInitializer]
    internal static void UseTemporaryFolders()
    {
        var root = Directory.CreateTempSubdirectory("handheld-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        };
    }
}
