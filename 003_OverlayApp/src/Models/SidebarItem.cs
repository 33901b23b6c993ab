/*
 * Holds the display state of one sidebar entry and raises PropertyChanged from each of the seven
 * notifying setters, so bound WPF views refresh when ToolTip, visibility, selection, colours or
 * badges change. Id, Icon, TranslationKey and FontSize are plain auto-properties that raise
 * nothing, so changing them after binding will not update the view. Setters notify even when the
 * value is unchanged.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace OverlayApp.Models;

public class SidebarItem : INotifyPropertyChanged
{
    public string? Id { get; set; }
    public string? Icon { get; set; }
    public string? TranslationKey { get; set; }
    public double FontSize { get; set; } = 40;
    
    private string? _toolTip;
    public string? ToolTip 
    { 
        get => _toolTip; 
        set { _toolTip = value; OnPropertyChanged(nameof(ToolTip)); }
    }

    private bool _isVisible;
    public bool IsVisible 
    { 
        get => _isVisible; 
        set { _isVisible = value; OnPropertyChanged(nameof(IsVisible)); }
    }

    private bool _isSelected;
    public bool IsSelected 
    { 
        get => _isSelected; 
        set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
    }

    private Brush? _foreground;
    public Brush? Foreground 
    { 
        get => _foreground; 
        // HasCustomForeground is computed from _foreground, so this setter also announces it;
        // without the second notification, bindings to it would stay stale.
        set { _foreground = value; OnPropertyChanged(nameof(Foreground)); OnPropertyChanged(nameof(HasCustomForeground)); }
    }

    public bool HasCustomForeground => _foreground != null;

    private bool _showBadge;
    public bool ShowBadge 
    { 
        get => _showBadge; 
        set { _showBadge = value; OnPropertyChanged(nameof(ShowBadge)); }
    }

    private bool _showVoiceActive;
    public bool ShowVoiceActive 
    { 
        get => _showVoiceActive; 
        set { _showVoiceActive = value; OnPropertyChanged(nameof(ShowVoiceActive)); }
    }

    /// <summary>
    /// Defaults to gray, so the property has a brush before anything assigns one.
    /// </summary>
    private Brush _voiceActiveColor = Brushes.Gray;
    public Brush VoiceActiveColor 
    { 
        get => _voiceActiveColor; 
        set { _voiceActiveColor = value; OnPropertyChanged(nameof(VoiceActiveColor)); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills name only when the argument is omitted; every setter here passes an
    /// explicit nameof, which is what lets Foreground notify a second property.
    /// </summary>
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
