using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace fendazaservice.Notifications
{
    /// <summary>
    /// Topmost, borderless toast window.
    /// Each toast is a card with a coloured left rail; severity decides the accent
    /// (info=cyan, warning=amber, critical=red). Cards auto-dismiss after 9 s
    /// (14 s for warning and critical) and can also be closed with the inline X.
    /// </summary>
    public partial class ToastHost : Window
    {
        public static ToastHost Instance
        {
            get
            {
                // The window belongs to the thread that first reads Instance, and Push marshals
                // onto that thread's dispatcher.
                if (_instance == null) _instance = new ToastHost();
                return _instance;
            }
        }
        private static ToastHost? _instance;

        public ObservableCollection<ToastItemVM> Items { get; } = new();

        private const double RightMargin = 20;
        private const double TopMargin = 20;

        public ToastHost()
        {
            InitializeComponent();

            // Data context is the window itself so XAML can bind { Binding Items }
            DataContext = this;

            // Reposition when the stack grows or shrinks so the window hugs the top-right.
            SizeChanged += (_, _) => Reposition();
            Loaded += (_, _) => Reposition();
        }

        /// <summary>Move the window so its right edge sits RightMargin from the work area's right edge, TopMargin from the top.</summary>
        private void Reposition()
        {
            var area = SystemParameters.WorkArea;
            // ActualWidth is 0 before layout, which is why this also runs on Loaded and
            // SizeChanged. For example, with a work area right edge of 1920 and a width of 360,
            // Left is 1540.
            Left = area.Right - ActualWidth - RightMargin;
            Top = area.Top + TopMargin;
        }

        #region Public API

        /// <summary>
        /// Show a toast. status: 1=info, 2=warning, 3=critical; any other value is shown as info.
        /// Safe to call from any thread; UI is marshalled onto the dispatcher.
        /// </summary>
        public void Push(string title, string message, int status)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => Push(title, message, status));
                return;
            }

            var item = new ToastItemVM(title, message, status);
            // Newest card goes on top.
            Items.Insert(0, item);

            if (!IsVisible) Show();

            // Warning and critical toasts stay a bit longer so the user has time to react
            var lifetime = status >= 2 ? TimeSpan.FromSeconds(14) : TimeSpan.FromSeconds(9);
            var t = new System.Windows.Threading.DispatcherTimer { Interval = lifetime };
            // The timer stops itself so each card is dismissed only once by its lifetime.
            t.Tick += (s, _) => { ((System.Windows.Threading.DispatcherTimer)s!).Stop(); Dismiss(item); };
            t.Start();
            item.LifetimeTimer = t;
        }

        /// <summary>Remove a toast after a short fade. Also invoked by auto-dismiss timer and the inline X button.</summary>
        private void Dismiss(ToastItemVM item)
        {
            item.LifetimeTimer?.Stop();

            // The X button and the lifetime timer can both reach here, and a card that is already
            // gone is ignored.
            if (!Items.Contains(item)) return;

            // Setting this starts the fade through the DataTrigger. The setter skips unchanged
            // values, so the trigger enters only once.
            item.IsClosing = true;

            // The 200 ms delay matches the 0.2 s fade storyboard in the XAML, so the card is only
            // removed once it is fully transparent. Change both together.
            var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            t.Tick += (s, _) =>
            {
                ((System.Windows.Threading.DispatcherTimer)s!).Stop();
                // Two clicks on the X within the fade start two removal timers for the same item,
                // so this check keeps the second one harmless.
                if (Items.Contains(item)) Items.Remove(item);
                // The window is hidden, not closed, so Instance can show it again.
                if (Items.Count == 0) Hide();
            };
            t.Start();
        }

        #endregion

        #region Handlers

        private void CloseToast_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is ToastItemVM item)
                Dismiss(item);
        }

        #endregion
    }

    /// <summary>
    /// View-model for a single toast card. Holds the severity-driven accent colour and
    /// the auto-dismiss timer so each card carries its own lifetime.
    /// </summary>
    public class ToastItemVM : INotifyPropertyChanged
    {
        public string Title { get; }
        public string Message { get; }
        public int    Status { get; }
        public Brush AccentBrush { get; }

        /// <summary>True when the toast has a title to show.</summary>
        public bool HasTitle => !string.IsNullOrWhiteSpace(Title);

        public bool IsClosing
        {
            get => _isClosing;
            set { if (_isClosing == value) return; _isClosing = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsClosing))); }
        }
        private bool _isClosing;

        internal System.Windows.Threading.DispatcherTimer? LifetimeTimer { get; set; }

        public ToastItemVM(string title, string message, int status)
        {
            Title = title;
            Message = message;
            Status = status;

            AccentBrush = status switch
            {
                1 => new SolidColorBrush(Color.FromRgb(0x60, 0xCD, 0xFF)),  // Info — informational blue
                2 => new SolidColorBrush(Color.FromRgb(0xFF, 0xC4, 0x4D)),  // Warning — amber
                3 => new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x6B)),  // Critical — red
                _ => new SolidColorBrush(Color.FromRgb(0x60, 0xCD, 0xFF)),  // Default to info
            };
            AccentBrush.Freeze();
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
