/*
 * Fills this WPF page with machine details fetched asynchronously from DeviceService as soon as
 * the page is built, showing "--" for memory totals that are not positive and writing failure or
 * exception text into the model field.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MainApp.Services;

namespace MainApp.Pages;

public partial class InfoPage : Page
{
    private readonly DeviceService _deviceService;

    public InfoPage()
    {
        InitializeComponent();
        _deviceService = new DeviceService();
        // LoadInfo is async void and not awaited, so the constructor returns before the fields are
        // filled; its own catch handles errors.
        LoadInfo();
    }

    private async void LoadInfo()
    {
        try
        {
            var info = await _deviceService.GetMachineInfoAsync();
            if (info != null)
            {
                ManufacturerText.Text = info.Manufacturer;
                ModelText.Text = info.Model;
                CpuText.Text = info.CpuModel;
                // When VRAM is zero or negative, the title is left unchanged and only the GPU name
                // is shown.
                if (info.GpuMemoryGB > 0)
                {
                    // F1 rounds to one decimal, so 7.96 GB displays as 8.0.
                    GpuText.Text = $"{info.GpuModel} ({info.GpuMemoryGB:F1} {TranslationManager.Instance.T("GB VRAM")})";
                    VramTitle.Text = TranslationManager.Instance.T("VRAM (Total)");
                    VramValue.Text = $"{info.GpuMemoryGB:F1} GB";
                }
                else
                {
                    GpuText.Text = info.GpuModel;
                    VramValue.Text = "--";
                }

                if (info.MemoryGB > 0)
                {
                    RamTitle.Text = TranslationManager.Instance.T("RAM (Total)");
                    RamValue.Text = $"{info.MemoryGB:F1} GB";
                }
                else
                {
                    RamValue.Text = "--";
                }
            }
            else
            {
                // A null result leaves every other field untouched.
                ModelText.Text = TranslationManager.Instance.T("Failed to load info from CoreService");
            }
        }
        catch (Exception ex)
        {
            ModelText.Text = $"{TranslationManager.Instance.T("Error")}: {ex.Message}";
        }
    }
}
