/*
 * Loads overlay config JSON through OverlayConfigFiles, rebuilds ViewManager's singleton views and
 * checks which pages each view shows in the sidebar. It covers the built-in Simple and Advanced
 * presets, the fallback to Advanced for an unknown CurrentViewId, custom views written by
 * MainApp's editor, a custom view that replaces a preset by sharing its Id, and saving a custom
 * view, which raises ViewsChanged and survives a config reload. The collection attribute joins the
 * CoreService file tests, and xUnit runs tests of one collection one at a time.
 */
using global::OverlayApp.Models;
using global::OverlayApp.Services;

namespace Suite.Tests.OverlayApp;

[Collection(global::Suite.Tests.CoreService.CoreServiceFiles.Name)]
public class ViewManagerTests : OverlayConfigTest
{
    /// <summary>
    /// Only visible pages count; GetSidebarId joins PageId and Variant, so Performance with Variant
    /// Simple becomes PerformanceSimple.
    /// </summary>
    private static List<string> SidebarIds(ViewConfiguration view) =>
        view.Pages.Where(p => p.IsVisible).Select(ViewManager.GetSidebarId).ToList();

    [Fact]
    public void Presets_SimpleAndAdvanced_AndUnknownFallsBackToAdvanced()
    {
        OverlayConfigFiles.WriteAndLoad("{ \"CurrentViewId\": \"Simple\", \"CustomViews\": [] }");
        // Views are rebuilt from the freshly loaded config only when RefreshViews runs.
        ViewManager.Instance.RefreshViews();

        var simple = ViewManager.Instance.GetCurrentView();
        Assert.Equal("Simple", simple.Id);
        Assert.Equal(new[] { "PerformanceSimple", "Display", "Setup", "Info" }, SidebarIds(simple));
        Assert.False(ViewManager.Instance.GetPageConfig("Voice").IsVisible);
        // A page the view does not list counts as visible.
        Assert.True(ViewManager.Instance.GetPageConfig("Unlisted").IsVisible);

        // Only the in-memory id changes, with no RefreshViews, so GetCurrentView reads
        // CurrentViewId on each call.
        ConfigService.Instance.Config.CurrentViewId = "NoSuchView";
        var advanced = ViewManager.Instance.GetCurrentView();
        Assert.Equal("Advanced", advanced.Id);
        Assert.Contains("Audio", SidebarIds(advanced));
        Assert.DoesNotContain("PerformanceSimple", SidebarIds(advanced));
    }

    [Fact]
    public void CustomViews_FromMainAppsEditor_AndSavedHere()
    {
        // MainApp's view editor names the simple page PageId "Performance" with Variant "Simple".
        OverlayConfigFiles.WriteAndLoad("""
            { "CurrentViewId": "Travel", "CustomViews": [
                { "Id": "Travel", "Name": "Travel", "Pages": [
                    { "PageId": "Performance", "IsVisible": false, "Variant": "Default" },
                    { "PageId": "Performance", "IsVisible": true, "Variant": "Simple" },
                    { "PageId": "Audio", "IsVisible": true, "Variant": "Default" } ] },
                { "Id": "Simple", "Name": "My Simple", "Pages": [ { "PageId": "Info", "IsVisible": true } ] } ] }
            """);
        ViewManager.Instance.RefreshViews();

        // The hidden Default entry for Performance is dropped and the visible Simple variant shows
        // as PerformanceSimple.
        Assert.Equal(new[] { "PerformanceSimple", "Audio" }, SidebarIds(ViewManager.Instance.GetCurrentView()));
        // A custom view with a preset's Id takes the preset's place.
        Assert.Equal("My Simple", ViewManager.Instance.GetView("Simple").Name);
        // Single confirms the preset is not kept beside the custom view with its Id.
        Assert.Single(ViewManager.Instance.AvailableViews, v => v.Id == "Simple");

        int changed = 0;
        ViewManager.Instance.ViewsChanged += () => changed++;
        ViewManager.Instance.SaveCustomView(new ViewConfiguration
        {
            Id = "Travel", Name = "Travel 2",
            Pages = new List<PageConfig> { new PageConfig { PageId = "Voice", IsVisible = true } }
        });
        // The check is greater than zero rather than exactly one, so it holds however many times a
        // save raises the event.
        Assert.True(changed > 0);

        // Reloading from disk shows SaveCustomView wrote the file; Travel is replaced rather than
        // duplicated, with the new name and only Voice.
        ConfigService.Instance.LoadConfig();
        ViewManager.Instance.RefreshViews();
        var travel = Assert.Single(ViewManager.Instance.AvailableViews, v => v.Id == "Travel");
        Assert.Equal("Travel 2", travel.Name);
        Assert.Equal(new[] { "Voice" }, SidebarIds(travel));
    }
}
