/*
 * Runs the startup or on-demand update check in a splash window, acting as the IUpdaterCallback
 * that Updater reports back to. The constructor starts the check. Updater then calls
 * OnUpdateRequired, OnUpdateNotRequired or OnUpdateFailed. A required update is downloaded with
 * progress reports, and OnUpdateSuccess writes and runs a batch script that stops the app,
 * extracts the zip over the application directory and starts it again. The static UpdateCallback
 * separates the two entry points: when it is null at startup, finishing opens MainWindow; when
 * ShowUpdateCheck has set it, the user is asked before downloading and no main window is opened.
 */
using System.Windows;
using System.Windows.Threading;
using System.IO;
using System.Diagnostics;
using System.Windows.Controls;
using Label = System.Windows.Controls.Label;
using Application = System.Windows.Application;
using ProgressBar = System.Windows.Controls.ProgressBar;
using System.Net.NetworkInformation;
using System.Text;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using TextBox = System.Windows.Controls.TextBox;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using System.Net.Http;
using System.Windows.Forms;
using System.Diagnostics.Metrics;
using System.Threading.Tasks;
using velrevia.Core.di;
using velrevia.Core;

namespace fendazaservice;

public partial class SplashScreen : Window, IUpdaterCallback
{
    private readonly Updater _updater;
    public string Version { get; private set; }
    /// <summary>
    /// Static, so it is shared by every splash instance; a non-null value changes both the prompt
    /// in OnUpdateRequired and whether GoToMain opens MainWindow.
    /// </summary>
    public static Action? UpdateCallback { get; set; }

    /// <summary>
    /// The download target is resolved by the injected file manager, and the same path is later
    /// handed to the batch script for extraction.
    /// </summary>
    private readonly string tempFilePath = FpsComponent.FpsModule.FileManager.ProvidePath("fendazaservice_update.zip");
    private ILogger logger = FpsComponent.FpsModule.Logger;
    private ILocalizer Localizer = FpsComponent.FpsModule.Localizer;

    // Opened from the settings window's version link; onExit runs before a downloaded update installs.
    public static void ShowUpdateCheck(Action onExit)
    {
        UpdateCallback = onExit;
        new SplashScreen().Show();
    }

    public SplashScreen()
    {
        InitializeComponent();
        Version = Localizer.GetLocalizedString("Version") + " " + velrevia.Core.Updater.CurrentBuildVersion;
        ProgressText.Text = Localizer.GetLocalizedString("CheckingUpdates");
        DataContext = this;
        
        // The updater gets this window as its callback, so all results arrive through the
        // IUpdaterCallback methods below.
        _updater = new Updater(this);
        _updater.CheckForUpdatesAsync().ContinueWith(t =>
        {
            logger.LogMessage("Update check finished");
        });
    }

    /// <summary>
    /// At startup (no callback) the download begins without asking. Otherwise Yes runs the callback
    /// before the download starts, while No or a dismissed box closes only this window and leaves
    /// the app running.
    /// </summary>
    public void OnUpdateRequired()
    {
        if (UpdateCallback != null)
        {
            var message = Localizer.GetLocalizedString("UpdatePrompt");
            var caption = Localizer.GetLocalizedString("LoadingUpdate");
            MessageBoxResult messageBoxResult = MessageBox.Show(message, caption, MessageBoxButton.YesNo, MessageBoxImage.Question);
            
            if (messageBoxResult == MessageBoxResult.Yes)
            {
                UpdateCallback?.Invoke();
                _updater.DownloadUpdateAsync(tempFilePath).ContinueWith(t =>
                {
                });
            }
            else if (messageBoxResult == MessageBoxResult.No || messageBoxResult == MessageBoxResult.None)
            {
                this.Close();
            }
        }
        else
        {
            _updater.DownloadUpdateAsync(tempFilePath).ContinueWith(t =>
            {
            });
        }
    }

    /// <summary>
    /// The script waits two seconds, force-kills any process with this executable's file name,
    /// expands the zip over the base directory with PowerShell and relaunches the executable.
    /// Process.Start comes before Shutdown so the script is already running when the app exits.
    /// </summary>
    private void StartUpdateProcess(string zipFilePath)
    {
        string batchFilePath = Path.Combine(Path.GetTempPath(), "fendazaservice_update.bat");

        // Code page 866 is not available in .NET Core unless the code-pages provider is
        // registered, so GetEncoding would fail without this line; the script also switches the
        // console to the same page with chcp.
        System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var encoding = System.Text.Encoding.GetEncoding(866);

        // Single quotes in both paths are doubled so they stay valid inside PowerShell's
        // single-quoted strings.
        string batchContent = string.Join(Environment.NewLine, new[]
        {
            "@echo off",
            "chcp 866 > nul",
            "echo Updating fendazaservice...",
            "timeout /t 2 /nobreak > nul",
            $"taskkill /F /IM \"{Path.GetFileName(System.Windows.Forms.Application.ExecutablePath)}\"",
            $"timeout /t 1 /nobreak > nul",
            $"powershell -Command \"Expand-Archive -Path '{zipFilePath.Replace("'", "''")}' -DestinationPath '{AppDomain.CurrentDomain.BaseDirectory.Replace("'", "''")}' -Force\"",
            $"start \"\" \"{System.Windows.Forms.Application.ExecutablePath}\"",
            "exit"
        });

        File.WriteAllText(batchFilePath, batchContent, encoding);

        var processStartInfo = new ProcessStartInfo
        {
            FileName = batchFilePath,
            UseShellExecute = true
        };
        Process.Start(processStartInfo);
        Application.Current.Shutdown();
    }

    /// <summary>
    /// With total 12,000 and 3,000 downloaded, the bar shows 3000*100/12000 = 25 (integer division
    /// truncates). An unknown total (0) shows a fixed 50, and a count past the total shows 90 so
    /// the bar never exceeds 100.
    /// </summary>
    void IUpdaterCallback.OnDownloadProgress(long downloadedBytes, long totalBytes)
    {
        if (totalBytes == 0)
        {
            LoadingBar.Value = 50;
        }
        else if (totalBytes < downloadedBytes)
        {
            LoadingBar.Value = 90;
        }
        else
            LoadingBar.Value = downloadedBytes * 100 / totalBytes;
        ProgressText.Text = $"{Localizer.GetLocalizedString("LoadingUpdate")}  {LoadingBar.Value}%";
    }

    void IUpdaterCallback.OnUpdateSuccess()
    {
        StartUpdateProcess(tempFilePath);
    }

    void IUpdaterCallback.OnUpdateNotRequired()
    {
        GoToMain(Localizer.GetLocalizedString("VersionUpToDate"));
    }
    
    /// <summary>
    /// Marshals to the UI thread because updater callbacks may come from a background task. It then
    /// keeps the message visible for one second before closing, and opens MainWindow only on the
    /// startup path.
    /// </summary>
    private async void GoToMain(string message)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            LoadingBar.Value = 100;
            ProgressText.Text = message;
        });
        await Task.Delay(1000);

        if (UpdateCallback == null)
        {
            MainWindow mainWindow = new MainWindow();
            mainWindow.Show();
        }

        this.Close();
    }

    void IUpdaterCallback.OnUpdateFailed()
    {
        GoToMain(Localizer.GetLocalizedString("UpdateError"));
    }

    /// <summary>
    /// 90 marks the file as downloaded but not yet installed; OnUpdateSuccess completes the
    /// process.
    /// </summary>
    public void OnUpdateDownloaded()
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            ProgressText.Text = Localizer.GetLocalizedString("LoadingUpdate");
            LoadingBar.Value = 90;
        });
    }
}
