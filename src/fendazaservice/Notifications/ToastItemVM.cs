using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Threading;

namespace fendazaservice.Notifications;

// One toast entry in the stacked notification host. INotifyPropertyChanged so the view's
// opacity style trigger can play the dismissal fade-out.
public class ToastItemVM : INotifyPropertyChanged
{
    // Null or blank hides the header.
    public string Title { get; }
    public string Message { get; }
    // 0=None, 1=Info, 2=Alert, 3=Critical; picks the accent colour.
    public int Status { get; }
    public Brush AccentBrush { get; }
    public bool HasTitle => !string.IsNullOrWhiteSpace(Title);
    // Whether the click handler routes the operator to support instead of doing nothing.
    public bool OpensSupport { get; }

    private bool _isClosing;
    public bool IsClosing
    {
        get => _isClosing;
        set
        {
            // Setting the same value raises nothing, so repeated Dismiss calls don't re-notify the
            // fade trigger.
            if (_isClosing == value) return;
            _isClosing = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsClosing)));
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    // Held so a manual close can stop the auto-dismiss timer.
    internal DispatcherTimer LifetimeTimer { get; set; }

    public ToastItemVM(string title, string message, int status)
    {
        Title = title;
        Message = message;
        Status = status;
        // Fixed from the message at construction and never changes afterwards.
        OpensSupport = SupportMessages.CallsSupport(message);
        // Status 0 and any unknown value share the Info colour.
        AccentBrush = status switch
        {
            1 => new SolidColorBrush(Color.FromRgb(0x60, 0xCD, 0xFF)),
            2 => new SolidColorBrush(Color.FromRgb(0xFF, 0xC4, 0x4D)),
            3 => new SolidColorBrush(Color.FromRgb(0xFF, 0x40, 0x40)),
            _ => new SolidColorBrush(Color.FromRgb(0x60, 0xCD, 0xFF)),
        };
        // A frozen brush can't be changed and can be read from any thread.
        AccentBrush.Freeze();
    }
}
