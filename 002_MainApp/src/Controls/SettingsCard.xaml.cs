/*
 * A card with a title, a description, a bindable IsChecked flag and an optional profile badge, all
 * exposed as dependency properties. Changing EnableProfile shows or collapses ProfileBadge. Each
 * change of IsChecked raises the bubbling IsCheckedChanged routed event, so a container can handle
 * toggles from any card inside it with one handler.
 */
using System.Windows;
using System.Windows.Controls;

namespace MainApp.Controls;

public partial class SettingsCard : UserControl
{
    public SettingsCard()
    {
        InitializeComponent();
    }

    public string Title
    {
        get { return (string)GetValue(TitleProperty); }
        set { SetValue(TitleProperty, value); }
    }

    public string Description
    {
        get { return (string)GetValue(DescriptionProperty); }
        set { SetValue(DescriptionProperty, value); }
    }

    public bool IsChecked
    {
        get { return (bool)GetValue(IsCheckedProperty); }
        set { SetValue(IsCheckedProperty, value); }
    }

    public bool EnableProfile
    {
        get { return (bool)GetValue(EnableProfileProperty); }
        set { SetValue(EnableProfileProperty, value); }
    }

    /// <summary>
    /// Collapsed rather than hidden, so the badge takes no layout space when the profile is off.
    /// </summary>
    private static void OnEnableProfileChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SettingsCard card)
        {
            card.ProfileBadge.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(SettingsCard), new PropertyMetadata(""));

    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(string), typeof(SettingsCard), new PropertyMetadata(""));

    /// <summary>
    /// BindsTwoWayByDefault lets a plain binding on IsChecked write the user's toggle back to its
    /// source without Mode=TwoWay.
    /// </summary>
    public static readonly DependencyProperty IsCheckedProperty =
        DependencyProperty.Register(nameof(IsChecked), typeof(bool), typeof(SettingsCard),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsCheckedChanged));

    public static readonly DependencyProperty EnableProfileProperty =
        DependencyProperty.Register(nameof(EnableProfile), typeof(bool), typeof(SettingsCard),
            new PropertyMetadata(false, OnEnableProfileChanged));

    // Routed Event
    public static readonly RoutedEvent IsCheckedChangedEvent = EventManager.RegisterRoutedEvent(
        nameof(IsCheckedChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SettingsCard));

    // CLR Event Wrapper
    public event RoutedEventHandler IsCheckedChanged
    {
        add { AddHandler(IsCheckedChangedEvent, value); }
        remove { RemoveHandler(IsCheckedChangedEvent, value); }
    }

    // Handler สำหรับ Dependency Property Changed
    private static void OnIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // WPF calls this only when the value actually changes, whether through the UI, code or a
        // binding, so handlers see programmatic changes too.
        if (d is SettingsCard card)
        {
            card.RaiseEvent(new RoutedEventArgs(IsCheckedChangedEvent));
        }
    }
}
