/*
 * Sends command strings to the ActionDispatcher singleton and records which are raised on
 * OnAction. Dispatch subscribes, runs the commands and unsubscribes in finally, so the singleton
 * does not keep a handler after the test. The launch test also checks that a Launch: command
 * starts a real process.
 */
using global::OverlayApp.Services;

namespace Suite.Tests.OverlayApp;

// Key: macros read SendKeysDelayMs from the shared config.
[Collection(global::Suite.Tests.CoreService.CoreServiceFiles.Name)]
public class ActionDispatcherTests
{
    private static List<string> Dispatch(params string[] commands)
    {
        var seen = new List<string>();
        Action<string> handler = seen.Add;
        ActionDispatcher.Instance.OnAction += handler;
        try
        {
            // Commands run in order, so seen keeps the order in which actions were raised.
            foreach (var c in commands) ActionDispatcher.Instance.Execute(c);
        }
        finally
        {
            ActionDispatcher.Instance.OnAction -= handler;
        }
        return seen;
    }

    [Fact]
    public void PanelActions_GoToTheWindow_KeyMacrosAndEmptySlotsDoNot()
    {
        // The key presses themselves need user32 and fail quietly here.
        var seen = Dispatch("ShowPanelRight", "Key:(Win+E)", "Key:Win", "None", "", "TogglePanel");
        // Only the two panel commands are raised; Key: macros, "None" and "" are not.
        Assert.Equal(new[] { "ShowPanelRight", "TogglePanel" }, seen);
    }

    [Fact]
    public void LaunchPrefix_StartsTheProgram()
    {
        string dir = Path.Combine(Path.GetTempPath(), "overlay-launch-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            string marker = Path.Combine(dir, "ran");
            string script = Path.Combine(dir, "tool.sh");
            // The script creates a marker file, which shows that the program really ran.
            File.WriteAllText(script, $"#!/bin/sh\ntouch '{marker}'\n");
            // Without the execute bit the script could not be started directly.
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            // A Launch: command starts the program instead of being raised on OnAction.
            Assert.Empty(Dispatch("Launch:" + script));

            // The process starts asynchronously, so the test polls for the marker up to 10 seconds
            // in 50 ms steps.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!File.Exists(marker) && DateTime.UtcNow < deadline) Thread.Sleep(50);
            Assert.True(File.Exists(marker));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
