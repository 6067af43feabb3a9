using System.Windows;
using fendazaservice.Notifications;
using velrevia.Core;
using Application = System.Windows.Application;
using Forms = System.Windows.Forms;

namespace fendazaservice;

/// <summary>
/// The tray host, with no visible window of its own: a tray icon whose menu connects or
/// disconnects, opens the settings and exits. Holds the app's one FendaZaManager.
/// </summary>
public partial class MainWindow : Window, IUiCallbacks
{
    private readonly FendaZaManager fendazaManager;
    private readonly Forms.NotifyIcon trayIcon;
    private readonly Forms.ToolStripMenuItem connectItem;
    private readonly Forms.ToolStripMenuItem settingsItem;
    private readonly Forms.ToolStripMenuItem exitItem;

    public MainWindow()
    {
        InitializeComponent();
        // The toast window belongs to the thread that first reads Instance, so that is this UI thread.
        _ = ToastHost.Instance;
        fendazaManager = new FendaZaManager(this);

        connectItem = new Forms.ToolStripMenuItem("", null, ConnectItem_Click);
        settingsItem = new Forms.ToolStripMenuItem("", null, (_, _) => SettingsForm.ShowSettings(fendazaManager));
        exitItem = new Forms.ToolStripMenuItem("", null, (_, _) => Exit());
        var menu = new Forms.ContextMenuStrip();
        menu.Items.AddRange(new Forms.ToolStripItem[] { connectItem, settingsItem, exitItem });
        // Connect or Disconnect follows the state each time the menu opens.
        menu.Opening += (_, _) => UpdateTrayTexts();

        using var icon = Application.GetResourceStream(new Uri("pack://application:,,,/icons/fendazaservice.ico")).Stream;
        trayIcon = new Forms.NotifyIcon { Icon = new System.Drawing.Icon(icon), ContextMenuStrip = menu, Visible = true };
        trayIcon.DoubleClick += (_, _) => SettingsForm.ShowSettings(fendazaManager);
        App.LanguageChanged += UpdateTrayTexts;
        UpdateTrayTexts();

        ConnectIfAutoConnect();
    }

    private void UpdateTrayTexts()
    {
        trayIcon.Text = Title;
        connectItem.Text = App.TrayString(fendazaManager.ProxyEnabled ? "TrayDisconnect" : "TrayConnect");
        settingsItem.Text = App.TrayString("TraySettings");
        exitItem.Text = App.TrayString("TrayExit");
    }

    private async void ConnectItem_Click(object? sender, EventArgs e)
    {
        if (fendazaManager.ProxyEnabled)
            fendazaManager.Disconnect(true);
        else
            await fendazaManager.Connect();
    }

    // Connect does nothing when already connected.
    private async void ConnectIfAutoConnect()
    {
        if (Settings.Load().AutoConnect)
            await fendazaManager.Connect();
    }

    private void Exit()
    {
        fendazaManager.OnExit();
        trayIcon.Visible = false;
        trayIcon.Dispose();
        Application.Current.Shutdown();
    }

    public void ShowToast(string message, int status)
    {
        ToastHost.Instance.Push("", message, status);
    }

    public void OnSettingsSaved()
    {
        ConnectIfAutoConnect();
    }
}
