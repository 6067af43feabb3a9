/*
 * Settings dialog that copies stored Settings into its controls. While open, it hooks the logger
 * interceptor and the manager's connection listener, and it unhooks both when closing. Each
 * checkbox click reloads Settings, changes one field, notifies FendaZaManager or the system
 * settings manager, and saves straight away. The Save button validates the credentials link and
 * then writes every field back. A static instance allows only one dialog: ShowSettings shows it
 * modally and clears the instance afterwards.
 */
using System;
using System.Security.RightsManagement;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Diagnostics;
using Clipboard = System.Windows.Clipboard;
using System.Collections.Specialized;
using Application = System.Windows.Application;
using Path = System.IO.Path;
using System.IO;
using System.Windows.Shell;
using System.Text.RegularExpressions;
using velrevia.Core;
using velrevia.Core.di;


namespace fendazaservice;

public partial class SettingsForm : Window
{
    /// <summary>
    /// Non-null only while ShowDialog is running, so a second ShowSettings call during that time
    /// does nothing.
    /// </summary>
    static SettingsForm? instance;

    private string LogContent;
    private FendaZaManager fendazaManager;
    private ILogger logger;
    private ILocalizer Localizer;
    private ISystemSettingsManager systemSettingsManager;

    public Settings CurrentSettings { get; private set; }
    public string Version { get; private set; }

    private SettingsForm(FendaZaManager fendazaManager)
    {
        LogContent = "";
        logger = FpsComponent.FpsModule.Logger;
        Localizer = FpsComponent.FpsModule.Localizer;
        systemSettingsManager = FpsComponent.FpsModule.SystemSettingsManager;
        this.fendazaManager = fendazaManager;
        
        InitializeComponent();

        var uri = new Uri("pack://application:,,,/icons/fp_gear.png");
        this.TaskbarItemInfo = new TaskbarItemInfo
        {
            Description = "Settings",
            Overlay = new BitmapImage(uri)
        };
        CurrentSettings = Settings.Load();
        
        Version = $"{Localizer.GetLocalizedString("Version")} {velrevia.Core.Updater.CurrentBuildVersion}";
        DataContext = this;
        
        txtCredentialsUrl.Text = CurrentSettings.CredentialsLink;
        numericPort.Text = CurrentSettings.Port.ToString();
        cbUseAsSystem.IsChecked = CurrentSettings.SetSystemProxy;
        cbUsePac.IsChecked = CurrentSettings.SetPacProxy;
        cbAutostart.IsChecked = CurrentSettings.Autostart;
        cbAutoConnect.IsChecked = CurrentSettings.AutoConnect;

        // If the manager disallows the system proxy, both the checkbox and its StackPanel are
        // collapsed and the box is unchecked. The stored value changes only if Save is pressed
        // later.
        if (!fendazaManager.AllowSystemProxy)
        {
            cbUseAsSystem.Visibility = Visibility.Collapsed;
            if (cbUseAsSystem.Parent is StackPanel panel)
            {
                panel.Visibility = Visibility.Collapsed;
            }

            if (cbUseAsSystem.IsChecked.GetValueOrDefault())
            {
                cbUseAsSystem.IsChecked = false;
            }
        }
        
        // The log is loaded once now, and after that each time the logger calls the interceptor.
        // RefreshLog writes the text box through the Dispatcher because those calls may come from
        // other threads.
        RefreshLog();
        logger.SetInterceptor(RefreshLog);
        // The button state is set once from the current connection before the listener is
        // registered for later changes.
        OnConnection(fendazaManager.ProxyEnabled);
        fendazaManager.SetConnectionListener(OnConnection);
        Closing += OnWindowClosing;
    }

    /// <summary>
    /// Passing null removes this window's handlers, so neither the logger nor the manager calls
    /// back into a closed window.
    /// </summary>
    public void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        logger.SetInterceptor(null);
        fendazaManager.SetConnectionListener(null);
    }

    private void RefreshLog()
    {
        LogContent = logger.LoadLogFile(1000);
        Dispatcher.Invoke(() =>
        {
            logTextBox.Text = LogContent;
        });
    }
    
    private void OnDiagnisticsCompleted()
    {
        Dispatcher.Invoke(() =>
        {
            btnDiagnostics.IsEnabled = true;
        });
    }

    private void OnConnection(bool connected)
    {
        // Hidden, unlike Collapsed, keeps the button's space in the layout.
        btnDiagnostics.Visibility = connected ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>
    /// The window's merged dictionaries are filled from the application's, and ShowDialog then
    /// blocks until the window closes, after which the instance slot is freed.
    /// </summary>
    public static void ShowSettings(FendaZaManager fendazaManager)
    {
        var settings = Settings.Load();
        if (instance == null)
        {
            instance = new SettingsForm(fendazaManager);
            foreach (var dict in Application.Current.Resources.MergedDictionaries)
            {
                instance.Resources.MergedDictionaries.Add(dict);
            }

            var result = instance.ShowDialog();
            if (result == true)
            {
                var storedSettings = instance.CurrentSettings;
            }
            instance = null;
        }
    }
    

    /// <summary>
    /// The button stays disabled until TraceRoute reports completion through
    /// OnDiagnisticsCompleted, which re-enables it on the UI thread.
    /// </summary>
    private async void btnDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        btnDiagnostics.IsEnabled = false;
        fendazaManager.TraceRoute(OnDiagnisticsCompleted);
    }

    private void btnSave_Click(object sender, RoutedEventArgs e)
    {
        // If validation fails, the dialog stays open. Settings are reloaded here so that values
        // saved by the checkbox handlers are kept. Changing the link while connected disconnects
        // first.
        if (LinkValidator.ValidateCredentialsLink(txtCredentialsUrl.Text, fendazaManager.UiCallbacks))
        {
            CurrentSettings = Settings.Load();
            if (CurrentSettings.CredentialsLink != txtCredentialsUrl.Text && fendazaManager.ProxyEnabled)
            {
                fendazaManager.Disconnect(true);
            }
            
            // Text that cannot be parsed, such as an empty box, keeps the stored port; "8081"
            // replaces it.
            int port = CurrentSettings.Port;
            if (int.TryParse(numericPort.Text, out var parsedPort))
            {
                port = parsedPort;
            }
            
            CurrentSettings.CredentialsLink = txtCredentialsUrl.Text;
            CurrentSettings.Port = port;
            CurrentSettings.SetSystemProxy = cbUseAsSystem.IsChecked.GetValueOrDefault();
            CurrentSettings.SetPacProxy = cbUsePac.IsChecked.GetValueOrDefault();
            CurrentSettings.Autostart = cbAutostart.IsChecked.GetValueOrDefault();
            CurrentSettings.AutoConnect = cbAutoConnect.IsChecked.GetValueOrDefault();
            CurrentSettings.Save();
            
            DialogResult = true;
            Close();
        }
    }

    /// <summary>
    /// Maximizing is undone at once, so the window only ever switches between normal and minimized.
    /// </summary>
    private void Window_StateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Maximized)
        {
            WindowState = WindowState.Normal;
        }
    }

    /// <summary>
    /// Blocks any typed input containing a non-digit: "7" passes, while "a" or "-" sets Handled and
    /// is discarded.
    /// </summary>
    private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
    {
        var regex = new Regex("[^0-9]+");
        e.Handled = regex.IsMatch(e.Text);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void btnOpenLogs_Click(object sender, RoutedEventArgs e)
    {
        logger.OpenLogFile(ShowMessageBox);
    }
    
    /// <summary>
    /// If the log file exists, Explorer opens with it selected; otherwise Explorer opens the
    /// application folder.
    /// </summary>
    private void btnLogFile_Click(object sender, RoutedEventArgs e)
    {
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string logDir = Path.Combine(baseDir, "fendazaservice.log");

        if (File.Exists(logDir))
        {
            Process.Start("explorer.exe", $"/select,\"{logDir}\"");
        }
        else
        {
            Process.Start("explorer.exe", baseDir);
        }
    }

    /// <summary>
    /// The log is put on the clipboard as a file drop list, so it is pasted as a file rather than
    /// as text.
    /// </summary>
    private void btnShareLog_Click(object sender, RoutedEventArgs e)
    {
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string logFilePath = Path.Combine(baseDir, "fendazaservice.log");

        if (File.Exists(logFilePath))
        {
            Clipboard.SetFileDropList(new StringCollection() { logFilePath });
            ShowMessageBox("LogCopiedToClipboard");
        }
        else
        {
            ShowMessageBox("LogNotFound");
        }
    }

    /// <summary>
    /// The key is shown as it is when no matching string resource exists.
    /// </summary>
    private void ShowMessageBox(string key)
    {
        System.Windows.MessageBox.Show(
            Application.Current.TryFindResource(key) as string
            ?? key);
    }
    
    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }
    
    /// <summary>
    /// Turning the system proxy on also turns PAC off, in both the stored settings and the UI
    /// (cbUsePac_Click does the reverse). The manager receives the new settings before they are
    /// saved.
    /// </summary>
    private void cbUseAsSystem_Click(object sender, RoutedEventArgs e)
    {
        var settings = Settings.Load();
        settings.SetSystemProxy = cbUseAsSystem.IsChecked.GetValueOrDefault();
        if (settings.SetSystemProxy)
        {
            settings.SetPacProxy = false;
            cbUsePac.IsChecked = false;
        }
        fendazaManager.OnSystemProxySettingChanged(settings);
        settings.Save();
    }
    
    private void cbUsePac_Click(object sender, RoutedEventArgs e)
    {
        var settings = Settings.Load();
        settings.SetPacProxy = cbUsePac.IsChecked.GetValueOrDefault();
        if (settings.SetPacProxy)
        {
            settings.SetSystemProxy = false;
            cbUseAsSystem.IsChecked = false;
        }
        fendazaManager.OnPacProxySettingChanged(settings);
        settings.Save();
    }
    
    private void cbAutostart_Click(object sender, RoutedEventArgs e)
    {
        var settings = Settings.Load();
        settings.Autostart = cbAutostart.IsChecked.GetValueOrDefault();
        systemSettingsManager.SetStartup(settings.Autostart);
        settings.Save();
    }
    
    private void cbAutoConnect_Click(object sender, RoutedEventArgs e)
    {
        var settings = Settings.Load();
        settings.AutoConnect = cbAutoConnect.IsChecked.GetValueOrDefault();
        systemSettingsManager.SetStartup(settings.Autostart);
        settings.Save();
    }

    private void btnClearUrl_Click(object sender, RoutedEventArgs e)
    {
        txtCredentialsUrl.Text = "";
    }

    /// <summary>
    /// The clear button is shown only when there is text to clear; Hidden keeps its layout space.
    /// </summary>
    private void txtCredentialsUrl_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (txtCredentialsUrl.Text.Length > 0)
        {
            btnClearUrl.Visibility = Visibility.Visible;
        }
        else
        {
            btnClearUrl.Visibility = Visibility.Hidden;
        }
    }
}
