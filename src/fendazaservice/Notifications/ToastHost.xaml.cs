using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace fendazaservice.Notifications;

// Stacked non-activating toast window. Docks top-right in the primary work area, shows the
// newest toast on top, and fades each out after a timeout. The window never takes keyboard
// focus, so popping a toast doesn't yank the user out of their work.
public partial class ToastHost : Window
{
    private static readonly TimeSpan InfoLifetime = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan AlertLifetime = TimeSpan.FromSeconds(15);

    // Gap between the visible card and the work area edges.
    private const double RightMargin = 20;
    private const double TopMargin = 20;

    // Transparent margin kept around the card so its shadow has room to render.
    private const double ShadowMargin = 24;

    private static ToastHost _instance;
    public static ToastHost Instance => _instance ??= new ToastHost();

    public ObservableCollection<ToastItemVM> Items { get; } = new ObservableCollection<ToastItemVM>();

    public ToastHost()
    {
        InitializeComponent();
        DataContext = this;
        SizeChanged += (_, _) => Reposition();
        Loaded += (_, _) => Reposition();
    }

    // Anchors the card's visible edge RightMargin in from the work area's right and TopMargin down
    // from its top, compensating for the ShadowMargin of transparent space around the card so
    // those margins describe the visible card rather than the invisible window edge. Re-run on
    // SizeChanged so the margins hold as toasts are added or removed.
    private void Reposition()
    {
        Rect workArea = SystemParameters.WorkArea;
        // Example: with a work area right edge of 1920 and a window 408 wide (360 card plus 24
        // shadow on each side), Left = 1920 - 408 - 20 + 24 = 1516, which puts the card's visible
        // right edge at 1900.
        Left = workArea.Right - ActualWidth - RightMargin + ShadowMargin;
        Top = workArea.Top + TopMargin - ShadowMargin;
    }

    // status: 0=None, 1=Info, 2=Alert, 3=Critical.
    public void Push(string title, string message, int status)
    {
        // Push may be called from any thread. Invoke re-runs it on the UI thread and blocks the
        // caller until it has run.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => Push(title, message, status));
            return;
        }

        ToastItemVM item = new ToastItemVM(title, message, status);
        // Index 0 puts the newest toast at the top of the stack.
        Items.Insert(0, item);
        if (!IsVisible) Show();

        Announce(item);

        // Alert and Critical, and any value above 3, stay 15 seconds. Everything else stays 10.
        TimeSpan lifetime = status >= 2 ? AlertLifetime : InfoLifetime;
        DispatcherTimer dt = new DispatcherTimer { Interval = lifetime };
        dt.Tick += (s, _) =>
        {
            ((DispatcherTimer)s).Stop();
            Dismiss(item);
        };
        dt.Start();
        item.LifetimeTimer = dt;
    }

    // Announce to Narrator etc. via the window's automation peer; creates one if WPF hasn't
    // built it yet.
    private void Announce(ToastItemVM item)
    {
        try
        {
            AutomationPeer peer = UIElementAutomationPeer.FromElement(this)
                ?? UIElementAutomationPeer.CreatePeerForElement(this);
            string announcement = item.HasTitle ? $"{item.Title}. {item.Message}" : item.Message;
            if (peer == null) return;

            peer.RaiseNotificationEvent(
                AutomationNotificationKind.Other,
                item.Status >= 2
                    ? AutomationNotificationProcessing.ImportantAll
                    : AutomationNotificationProcessing.All,
                announcement,
                "fps-toast");
        }
        catch (Exception) { /* assistive tech unavailable, don't surface as a toast error */ }
    }

    private void Dismiss(ToastItemVM item)
    {
        // Stopping first means a manual close leaves no auto-dismiss tick to fire later.
        item.LifetimeTimer?.Stop();
        if (!Items.Contains(item)) return;
        item.IsClosing = true;

        // Let the per-item opacity fade (200ms) play out before removing it from the collection
        // and, if that was the last toast, hiding the whole window.
        DispatcherTimer dt = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        dt.Tick += (s, _) =>
        {
            ((DispatcherTimer)s).Stop();
            // A second Dismiss during the fade schedules its own removal, so the item may already
            // be gone.
            if (Items.Contains(item)) Items.Remove(item);
            // A toast pushed during the fade keeps the count above zero, so the window stays
            // shown.
            if (Items.Count == 0) Hide();
        };
        dt.Start();
    }

    private void CloseToast_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is ToastItemVM item)
        {
            e.Handled = true; // don't also trigger the card's own MouseLeftButtonUp
            Dismiss(item);
        }
    }

    private void Toast_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is ToastItemVM item && item.OpensSupport)
            SupportLink.Open(null);
    }
}
