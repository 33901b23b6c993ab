/*
 * Builds the list of selectable views from two built-in layouts ("Simple" and "Advanced") plus the
 * custom views stored in the config, where a custom view with a matching Id replaces the earlier
 * entry. The list is rebuilt at construction, whenever ConfigService raises ConfigChanged, and
 * after SaveCustomView or DeleteCustomView change and save the config; each refresh then raises
 * ViewsChanged. Lookups read the current view id from the config, fall back to "Advanced" for a
 * missing or unknown id, and give pages absent from a view a visible "Default" entry.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using OverlayApp.Models;

namespace OverlayApp.Services
{
    public class ViewManager
    {
        /// <summary>
        /// Created on first access of Instance; the constructor reads ConfigService and
        /// TranslationManager, so both must be usable by then.
        /// </summary>
        private static ViewManager _instance;
        public static ViewManager Instance => _instance ?? (_instance = new ViewManager());

        /// <summary>
        /// Rebuilt in place with Clear and Add rather than replaced, so a caller holding this list
        /// sees each refresh.
        /// </summary>
        public List<ViewConfiguration> AvailableViews { get; private set; } = new List<ViewConfiguration>();
        private readonly object _lock = new object();

        private ViewManager()
        {
            InitializeDefaults();
            // Subscribed after the first build, so a config change triggers a rebuild and a
            // ViewsChanged notification.
            ConfigService.Instance.ConfigChanged += RefreshViews;
        }

        private void InitializeDefaults()
        {
            // Only this rebuild takes the lock; the lookup methods read AvailableViews without it.
            lock (_lock)
            {
                // 1. Define Defaults
                // Simple Mode: Specific pages enabled
                var simpleView = new ViewConfiguration
                {
                    Id = "Simple",
                    Name = TranslationManager.Instance.T("Simple Mode"),
                    Description = TranslationManager.Instance.T("Simplified interface for essential controls"),
                    Pages = new List<PageConfig>
                    {
                        new PageConfig { PageId = "PerformanceSimple", IsVisible = true, Variant = "Default" },
                        new PageConfig { PageId = "Display", IsVisible = true, Variant = "Default" },
                        new PageConfig { PageId = "Setup", IsVisible = true, Variant = "Default" },
                        new PageConfig { PageId = "Info", IsVisible = true, Variant = "Default" },
                        new PageConfig { PageId = "Controller", IsVisible = false },
                        new PageConfig { PageId = "Audio", IsVisible = false },
                        new PageConfig { PageId = "Sensors", IsVisible = false },
                        new PageConfig { PageId = "Voice", IsVisible = false },
                        new PageConfig { PageId = "Statistics", IsVisible = false },
                        new PageConfig { PageId = "Notifications", IsVisible = false }
                    }
                };

                // Advanced Mode: All main pages enabled
                var advancedView = new ViewConfiguration
                {
                    Id = "Advanced",
                    Name = TranslationManager.Instance.T("Advanced Mode"),
                    Description = TranslationManager.Instance.T("Full control over all features"),
                    Pages = new List<PageConfig>
                    {
                        new PageConfig { PageId = "Performance", IsVisible = true, Variant = "Default" },
                        new PageConfig { PageId = "Display", IsVisible = true, Variant = "Default" },
                        new PageConfig { PageId = "Info", IsVisible = true, Variant = "Default" },
                        new PageConfig { PageId = "Controller", IsVisible = true, Variant = "Default" },
                        new PageConfig { PageId = "Audio", IsVisible = true, Variant = "Default" },
                        new PageConfig { PageId = "Sensors", IsVisible = true, Variant = "Default" },
                        new PageConfig { PageId = "Voice", IsVisible = true, Variant = "Default" },
                        new PageConfig { PageId = "Statistics", IsVisible = true, Variant = "Default" },
                        new PageConfig { PageId = "Setup", IsVisible = true, Variant = "Default" },
                        new PageConfig { PageId = "Notifications", IsVisible = true, Variant = "Default" }
                    }
                };

                // 2. Load Custom Views from Config
                AvailableViews.Clear();
                // Built-ins go in first so that custom views, added after them, can replace them
                // by Id.
                AvailableViews.Add(simpleView);
                AvailableViews.Add(advancedView);

                var config = ConfigService.Instance.Config;
                if (config.CustomViews != null)
                {
                    // Enumerates a snapshot, so the loop does not run over the config's own list.
                    foreach (var customView in config.CustomViews.ToList())
                    {
                        // A custom view with Id "Simple" removes the built-in Simple and is
                        // appended at the end, giving the order Advanced, Simple; when two custom
                        // views share an Id, the later one wins.
                        var existing = AvailableViews.FirstOrDefault(v => v.Id == customView.Id);
                        if (existing != null)
                        {
                            AvailableViews.Remove(existing);
                        }
                        AvailableViews.Add(customView);
                    }
                }
            }
        }

        public event Action ViewsChanged;

        /// <summary>
        /// Display names are fetched through T again on each rebuild, so they follow the current
        /// language.
        /// </summary>
        public void RefreshViews()
        {
            InitializeDefaults();
            ViewsChanged?.Invoke();
        }

        /// <summary>
        /// Views are matched by Id: saving a view whose Id already exists replaces the stored one
        /// instead of adding a duplicate.
        /// </summary>
        public void SaveCustomView(ViewConfiguration view)
        {
            var config = ConfigService.Instance.Config;
            // Creates the list on first save, so a config without custom views can still take one.
            if (config.CustomViews == null) config.CustomViews = new List<ViewConfiguration>();

            // Remove existing if overwriting
            var existing = config.CustomViews.FirstOrDefault(v => v.Id == view.Id);
            if (existing != null) config.CustomViews.Remove(existing);

            config.CustomViews.Add(view);
            ConfigService.Instance.SaveConfig();
            RefreshViews(); // Trigger update
        }

        public void DeleteCustomView(string viewId)
        {
            var config = ConfigService.Instance.Config;
            // With no custom list there is nothing to delete: no save and no ViewsChanged.
            if (config.CustomViews == null) return;

            var view = config.CustomViews.FirstOrDefault(v => v.Id == viewId);
            // An unknown id changes nothing, so the config is not saved and no refresh runs.
            if (view != null)
            {
                config.CustomViews.Remove(view);
                ConfigService.Instance.SaveConfig();
                RefreshViews();
            }
        }

        public ViewConfiguration GetView(string viewId)
        {
            var view = AvailableViews.FirstOrDefault(v => v.Id == viewId);
            // After any rebuild the list holds a view with Id "Advanced", either built-in or a
            // custom replacement, so this fallback finds one.
            if (view == null)
            {
                // Fallback to Advanced
                view = AvailableViews.FirstOrDefault(v => v.Id == "Advanced");
            }
            return view;
        }

        /// <summary>
        /// The sidebar and navigation id of a view's page. MainApp's view editor stores the simple
        /// Performance page as PageId "Performance" with Variant "Simple"; here it is
        /// "PerformanceSimple".
        /// </summary>
        public static string GetSidebarId(PageConfig page) =>
            page.PageId == "Performance" && page.Variant == "Simple" ? "PerformanceSimple" : page.PageId;

        public ViewConfiguration GetCurrentView()
        {
            var config = ConfigService.Instance.Config;
            // A null or empty CurrentViewId selects "Advanced"; an id that matches no view also
            // ends on Advanced through GetView.
            var viewId = string.IsNullOrEmpty(config.CurrentViewId) ? "Advanced" : config.CurrentViewId;
            return GetView(viewId);
        }

        public PageConfig GetPageConfig(string pageId)
        {
            var view = GetCurrentView();
            var pageConfig = view.Pages.FirstOrDefault(p => p.PageId == pageId);
            // A page the current view does not list is treated as visible with the Default
            // variant. The new entry is returned only and is not added to the view.
            if (pageConfig == null)
            {
                pageConfig = new PageConfig { PageId = pageId, IsVisible = true, Variant = "Default" };
            }
            return pageConfig;
        }
    }
}
