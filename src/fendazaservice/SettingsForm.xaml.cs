/*
 * A single WPF settings window loads the stored settings into its controls and writes them back,
 * either at once for each toggle or through the Save button for the link and port. ShowSettings
 * builds one modal instance, copies the application's merged resource dictionaries into it and
 * blocks in ShowDialog until it closes; a call made while it is open restores and activates it
 * instead. The constructor registers a logger interceptor and a connection listener, and
 * OnWindowClosing clears both. The interceptor only sets a dirty flag, which a dispatcher timer
 * checks before reloading the log text on the UI thread. The language picker builds one button per
 * language, and a click saves the choice, switches the app's language and restyles the list.
 */
using velrevia.Core;
using velrevia.Core.di;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;
using Clipboard = System.Windows.Clipboard;
using FpPath = System.Windows.Shapes.Path;

namespace fendazaservice
{
    /// <summary>
    /// Interaction logic for SettingsForm.xaml
    /// </summary>
    public partial class SettingsForm : Window
    {

        /// <summary>
        /// The open window, or null; ShowSettings sets it before ShowDialog and clears it
        /// afterwards, so it is non-null only while the dialog is up.
        /// </summary>
        private static SettingsForm instance = null;
        private DispatcherTimer logRefreshTimer;
        /// <summary>
        /// Written by RequestLogRefresh and read and cleared only by the timer's Tick on the UI
        /// thread.
        /// </summary>
        private bool logRefreshPending = false;
        private readonly FendaZaManager fendazaManager;

        private readonly ILogger logger;
        private readonly ILocalizer Localizer;
        private readonly ISystemSettingsManager systemSettingsManager;

        /// <summary>
        /// Working copy of the settings: toggles write into it immediately, while the link and port
        /// reach it only in btnSave_Click, after validation.
        /// </summary>
        public Settings CurrentSettings { get; private set; }

        public string Version { get; private set; }

        private SettingsForm(FendaZaManager fendazaManager)
        {
            logger = FpsComponent.FpsModule.Logger;
            Localizer = FpsComponent.FpsModule.Localizer;
            systemSettingsManager = FpsComponent.FpsModule.SystemSettingsManager;
            this.fendazaManager = fendazaManager;
            InitializeComponent();
            var appIcon = new Uri("pack://application:,,,/icons/fp_gear.png");
            TaskbarItemInfo = new() { Description = Localizer.GetLocalizedString("SettingsTitle"), Overlay = new BitmapImage(appIcon) };
            // Settings and Version are assigned before DataContext = this, so bindings that read
            // them when the context attaches find them already set.
            CurrentSettings = Settings.Load();
            Version = VersionText();
            DataContext = this;

            // Must follow Settings.Load: BuildLanguageList ends in RefreshLanguageUi, which reads
            // CurrentSettings.Language and rewrites runVersion.
            BuildLanguageList();
            runVersion.Text = Version;
            txtCredentialsUrl.Text = CurrentSettings.CredentialsLink;
            numericPort.Text = CurrentSettings.Port.ToString();
            cbUseAsSystem.IsChecked = CurrentSettings.SetSystemProxy;
            cbUsePac.IsChecked = CurrentSettings.SetPacProxy;
            cbAutostart.IsChecked = CurrentSettings.Autostart;
            cbAutoConnect.IsChecked = CurrentSettings.AutoConnect;
            // Only the box is unchecked here; CurrentSettings.SetSystemProxy keeps its stored
            // value until btnSave_Click copies the box state back.
            if (!fendazaManager.AllowSystemProxy)
            {
                cbUseAsSystem.Visibility = Visibility.Collapsed;
                if (cbUseAsSystem.Parent is StackPanel helpRow)
                    helpRow.Visibility = Visibility.Collapsed;
                if (cbUseAsSystem.IsChecked == true)
                {
                    cbUseAsSystem.IsChecked = false;
                }
            }
            // The log is loaded once before the interceptor is set, so the view starts filled, and
            // later writes only mark it dirty.
            StartLogRefresh();
            logger.SetInterceptor(RequestLogRefresh);
            // Applies the current connection state to the button layout first; the listener then
            // reports later changes through the same method.
            OnConnection(fendazaManager.ProxyEnabled);
            fendazaManager.SetConnectionListener(OnConnection);
            Closing += OnWindowClosing;
        }

        public void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Unregistering stops the logger and the manager from calling into a closed window;
            // the null-conditional stop lets a repeated Closing pass harmlessly.
            logger.SetInterceptor(null);
            fendazaManager.SetConnectionListener(null);
            logRefreshTimer?.Stop();
            logRefreshTimer = null;
        }

        // Posted from the logger's background thread to mark the log viewer dirty; the timer does the actual load.
        private void RequestLogRefresh()
        {
            logRefreshPending = true;
        }

        // Log viewer: re-reads the log at most twice a second, and only when something was logged since the previous pass.
        private static readonly TimeSpan LogRefreshGap = TimeSpan.FromMilliseconds(500);

        private void StartLogRefresh()
        {
            RefreshLogNow();
            // The timer is bound to this window's Dispatcher, so Tick runs on the UI thread where
            // logTextBox may be set; Background priority keeps it below input and rendering.
            logRefreshTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = LogRefreshGap };
            logRefreshTimer.Tick += (_, _) =>
            {
                if (!logRefreshPending) return;
                // The flag is cleared before the reload, so a write that lands during the reload
                // sets it again and is picked up on the next tick.
                logRefreshPending = false;
                RefreshLogNow();
            };
            logRefreshTimer.Start();
        }

        private void RefreshLogNow()
        {
            // Replaces the whole text on each pass rather than appending to it.
            logTextBox.Text = logger.LoadLogFile(1000);
        }

        private void OnDiagnosticsCompleted()
        {
            // Given to TraceRoute as its completion callback; Invoke marshals the re-enable to the
            // UI thread, and on the UI thread it simply runs inline.
            Dispatcher.Invoke(() =>
            {
                btnDiagnostics.IsEnabled = true;
            });
        }

        private void OnConnection(bool connected)
        {
            Dispatcher.Invoke(() =>
            {
                // Connected: Apply and Diagnostics each take one star share with a 10-unit gap and
                // a zero filler, giving two equal buttons. Disconnected: Apply sizes to its
                // content, the gap is 0, the filler takes all remaining width and Diagnostics is
                // collapsed.
                var buttonWidth = connected ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
                colApply.Width = buttonWidth;
                colDiagnostics.Width = buttonWidth;
                colButtonsGap.Width = new GridLength(connected ? 10 : 0);
                colButtonsFiller.Width = connected ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
                btnDiagnostics.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        private string VersionText()
        {
            // Called again after a language change, so the localized "Version" prefix follows the
            // new language.
            return $"{Localizer.GetLocalizedString("Version")} {Updater.CurrentBuildVersion}";
        }

        private static BitmapSource FlagImage(string code, double width, double height)
        {
            var flag = new BitmapImage(new Uri($"pack://application:,,,/flags/{code}.png"));
            // Only the height is cropped, centred vertically. For a 24x17 target and a 640x480
            // flag: 640*17/24 = 453.3, rounded to 453, and min(480, 453) = 453, so the crop is
            // 640x453 starting at y = (480-453)/2 = 13. A flag already wider than the target keeps
            // its full height, and Stretch.Fill then squeezes it.
            int cropHeight = Math.Min(flag.PixelHeight, (int)Math.Round(flag.PixelWidth * height / width));
            return new CroppedBitmap(flag, new Int32Rect(0, (flag.PixelHeight - cropHeight) / 2, flag.PixelWidth, cropHeight));
        }

        // Centered, smooth-scaled flag cut to the target aspect ratio, with rounded corners.
        private static Image CreateFlag(string code, double width, double height)
        {
            var flag = new Image
            {
                Source = FlagImage(code, width, height),
                Width = width,
                Height = height,
                Stretch = Stretch.Fill,
                Clip = new RectangleGeometry(new Rect(0, 0, width, height), 2, 2)
            };
            // The bitmap is scaled down to a few pixels, so high-quality sampling is set
            // explicitly.
            RenderOptions.SetBitmapScalingMode(flag, BitmapScalingMode.HighQuality);
            return flag;
        }

        // Globe icon: outline, equator and a meridian, stroked in white.
        private static FrameworkElement CreateGlobe()
        {
            // The 24x24 canvas matches the path coordinates (a radius-10 circle centred at 12,12);
            // the Viewbox then scales the whole drawing to 20x20.
            var canvas = new Canvas { Width = 24, Height = 24 };
            // Geometry.Parse throws FormatException on malformed data; clearing removes any
            // contours added before the failing one, so the icon is either complete or empty.
            try
            {
                AddGlobeContours(canvas);
            }
            catch (FormatException)
            {
                //invalid geometry — leave the canvas empty
                canvas.Children.Clear();
            }
            return new Viewbox { Width = 20, Height = 20, Child = canvas };
        }

        private static void AddGlobeContours(Canvas canvas)
        {
            foreach (var data in new[]
            {
                "M2,12 A10,10 0 1 0 22,12 A10,10 0 1 0 2,12 Z",
                "M2,12 H22",
                "M12,2 A15.3,15.3 0 0 1 16,12 A15.3,15.3 0 0 1 12,22 A15.3,15.3 0 0 1 8,12 A15.3,15.3 0 0 1 12,2 Z"
            })
            {
                // FpPath is the shapes Path, aliased because Path here means System.IO.Path.
                canvas.Children.Add(new FpPath
                {
                    Data = Geometry.Parse(data),
                    Stroke = Brushes.White,
                    StrokeThickness = 2
                });
            }
        }

        // Supported languages in the picker.
        private static readonly (string Code, string Name)[] LanguageOptions =
        {
            ("ru", "Русский"), ("en", "English"), ("uk", "Українська"), ("kk", "Қазақша"),
            ("by", "Беларуская"), ("pl", "Polski"), ("ka", "ქართული"), ("hi", "हिन्दी"), ("es", "Español")
        };

        private void BuildLanguageList()
        {
            langList.Children.Clear();
            // "auto" comes first with rounded top corners and the last language gets rounded
            // bottom corners; with the nine entries, i = 8 takes (0,0,4,4). Each radius is stored
            // in the button's Tag.
            langList.Children.Add(CreateLanguageOption("auto", null, new CornerRadius(4, 4, 0, 0)));
            for (int i = 0; i < LanguageOptions.Length; i++)
            {
                bool last = i == LanguageOptions.Length - 1;
                langList.Children.Add(CreateLanguageOption(LanguageOptions[i].Code, LanguageOptions[i].Name,
                    last ? new CornerRadius(0, 0, 4, 4) : new CornerRadius(0)));
            }
            // Applies the selected or unselected style to the freshly built buttons and sets the
            // flag and accessible name.
            RefreshLanguageUi();
        }

        private Button CreateLanguageOption(string code, string? name, CornerRadius corners)
        {
            // "auto" is drawn with the globe, and its label and accessible name are resource
            // references, so they follow a language switch without rebuilding the list.
            bool auto = code == "auto";
            FrameworkElement icon = auto ? CreateGlobe() : CreateFlag(code, 24, 17);
            // Gives the globe 2 left and 12 right, and each flag 0 and 10.
            icon.Margin = new Thickness(auto ? 2 : 0, 0, auto ? 12 : 10, 0);
            icon.VerticalAlignment = VerticalAlignment.Center;
            var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.White };
            if (auto)
                label.SetResourceReference(TextBlock.TextProperty, "LanguageAuto");
            else
                label.Text = name;
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(icon);
            content.Children.Add(label);
            // The language code travels in DataContext; LanguageOption_Click, RefreshLanguageUi
            // and langPopup_Opened read it back with a string cast.
            var option = new Button { Content = content, Tag = corners, DataContext = code };
            if (auto)
                option.SetResourceReference(AutomationProperties.NameProperty, "LanguageAuto");
            else
                AutomationProperties.SetName(option, name!);
            option.Click += LanguageOption_Click;
            return option;
        }

        // Updates the language button (flag and accessible name) and highlights the selected option in the list.
        private void RefreshLanguageUi()
        {
            // The normalized choice is compared with the button codes, while the flag comes from
            // EffectiveLanguage(choice), so for "auto" the flag shows whatever App resolves it to.
            string choice = App.NormalizeChoice(CurrentSettings.Language);
            imgLanguageFlag.Source = FlagImage(App.EffectiveLanguage(choice), imgLanguageFlag.Width, imgLanguageFlag.Height);
            // The cast holds because BuildLanguageList puts only Buttons into langList.
            foreach (Button option in langList.Children)
            {
                bool selected = (string)option.DataContext == choice;
                option.Style = (Style)FindResource(selected ? "LangOptionSelected" : "LangOption");
            }
            // First throws InvalidOperationException when a choice other than "auto" matches no
            // entry in LanguageOptions.
            string currentName = choice == "auto" ? Localizer.GetLocalizedString("LanguageAuto")
                : LanguageOptions.First(o => o.Code == choice).Name;
            AutomationProperties.SetName(btnLanguage, $"{Localizer.GetLocalizedString("Language")}: {currentName}");
            runVersion.Text = VersionText();
            // Localized text that lives outside the XAML bindings (taskbar description).
            if (TaskbarItemInfo != null)
                TaskbarItemInfo.Description = Localizer.GetLocalizedString("SettingsTitle");
        }

        private void LanguageOption_Click(object sender, RoutedEventArgs e)
        {
            string code = (string)((Button)sender).DataContext;
            // Reloads the file and changes only Language, so unsaved link or port edits in the
            // window are not written; CurrentSettings is updated separately for the UI.
            Settings current = Settings.Load();
            current.Language = code;
            current.Save();
            CurrentSettings.Language = code;
            ((App)System.Windows.Application.Current).ChangeLanguage(code);
            // Runs after ChangeLanguage, so the localized strings it reads are fetched afresh.
            RefreshLanguageUi();
            langPopup.IsOpen = false;
        }

        // Moves keyboard focus to the selected option when the list opens.
        private void langPopup_Opened(object sender, EventArgs e)
        {
            string choice = App.NormalizeChoice(CurrentSettings.Language);
            foreach (Button option in langList.Children)
            {
                if ((string)option.DataContext == choice)
                {
                    option.Focus();
                    break;
                }
            }
        }

        // Escape inside the option list closes the popup and hands focus back to the button.
        private void langPopup_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marked handled so the Escape does not go on to other handlers.
            if (e.Key == Key.Escape)
            {
                langPopup.IsOpen = false;
                btnLanguage.Focus();
                e.Handled = true;
            }
        }

        public static void ShowSettings(FendaZaManager fendazaManager)
        {
            // ShowDialog blocks, so the else branch is reached only by a call made while the
            // dialog is still open.
            if (instance == null)
            {
                instance = new SettingsForm(fendazaManager);
                // Propagate the application's merged dictionaries, so localized resources apply to this window too.
                foreach (var dictionary in Application.Current.Resources.MergedDictionaries)
                    instance.Resources.MergedDictionaries.Add(dictionary);
                instance.ShowDialog();
                // Cleared once the dialog closes, so the next call builds a fresh window that
                // reloads the settings.
                instance = null;
            }
            else
            {
                if (instance.WindowState == WindowState.Minimized)
                {
                    instance.WindowState = WindowState.Normal;
                }
                instance.Activate();
            }
        }

        private void btnDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            // Stays disabled until OnDiagnosticsCompleted re-enables it, so this window starts
            // only one TraceRoute at a time.
            btnDiagnostics.IsEnabled = false;
            fendazaManager.TraceRoute(OnDiagnosticsCompleted);
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // The validator receives UiCallbacks; when it returns false nothing is changed or
            // saved.
            if (LinkValidator.ValidateCredentialsLink(txtCredentialsUrl.Text, fendazaManager.UiCallbacks))
            {
                if (CurrentSettings.CredentialsLink != txtCredentialsUrl.Text && fendazaManager.ProxyEnabled)
                {
                    // A changed link disconnects a live connection; an unchanged link or a
                    // disconnected state leaves it alone.
                    fendazaManager.Disconnect(true);
                }
                // Text that fails TryReadPort keeps the stored port: "70000" keeps the old value,
                // "8080" replaces it.
                int port = CurrentSettings.Port;
                if (TryReadPort(numericPort.Text, out int typed))
                    port = typed;
                // A live connection is not restarted on a port change; the toast then uses the
                // "SettingsSavedPortLater" message.
                bool portNeedsRestart = port != CurrentSettings.Port && fendazaManager.ProxyEnabled;
                CurrentSettings.CredentialsLink = txtCredentialsUrl.Text;
                CurrentSettings.Port = port;
                CurrentSettings.SetSystemProxy = cbUseAsSystem.IsChecked == true;
                CurrentSettings.SetPacProxy = cbUsePac.IsChecked == true;
                CurrentSettings.Autostart = cbAutostart.IsChecked == true;
                CurrentSettings.AutoConnect = cbAutoConnect.IsChecked == true;
                // Writes the whole object, including the toggles already applied.
                CurrentSettings.Save();
                fendazaManager.UiCallbacks.OnSettingsSaved();
                ShowToast(portNeedsRestart ? "SettingsSavedPortLater" : "SettingsSaved", 1);
            }
        }

        private void ShowToast(string messageKey, int status)
        {
            fendazaManager.UiCallbacks.ShowToast(Localizer.GetLocalizedString(messageKey), status);
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                // Any maximize, however triggered, is reverted to Normal.
                WindowState = WindowState.Normal;
            }
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Rejects typed text that contains any non-digit; other text is checked later by
            // TryReadPort in RestorePortIfInvalid.
            var regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While the language list is open, Escape is left to langPopup_PreviewKeyDown, which
            // closes only the list.
            if (e.Key == Key.Escape && !langPopup.IsOpen)
            {
                Close();
                e.Handled = true;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void btnOpenLogs_Click(object sender, RoutedEventArgs e)
        {
            // The callback shows a message by resource key through ShowMessageBox.
            logger.OpenLogFile(s => ShowMessageBox(s));
        }

        private void lnkSupport_Click(object sender, RoutedEventArgs e)
        {
            SupportLink.Open(logger);
        }

        //Opens the update check splash screen
        private void lnkVersion_Click(object sender, RoutedEventArgs e)
        {
            // Passes the manager's OnExit as the callback handed to the splash screen.
            SplashScreen.ShowUpdateCheck(() => fendazaManager.OnExit());
        }

        // Reveals the log file in Explorer; if it doesn't exist yet, its folder is opened instead.
        private void btnLogFile_Click(object sender, RoutedEventArgs e)
        {
            string path = logger.LogFilePath;
            if (File.Exists(path))
            {
                ShowInExplorer(path);
                return;
            }
            // GetDirectoryName can return null, for example for a root path; the app's base
            // directory is opened then.
            string? folder = Path.GetDirectoryName(path);
            System.Diagnostics.Process.Start("explorer.exe", folder ?? AppDomain.CurrentDomain.BaseDirectory);
        }

        private static void ShowInExplorer(string path)
        {
            // The /select switch opens the folder with the file highlighted; the quotes keep paths
            // with spaces whole.
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\"");
        }

        // Puts the log file itself on the clipboard, ready to paste into a request.
        private void btnShareLog_Click(object sender, RoutedEventArgs e)
        {
            string path = logger.LogFilePath;
            if (File.Exists(path))
            {
                // The path is the single entry of the file drop list, so pasting yields the file
                // itself, not its text.
                if (TryCopyToClipboard(new StringCollection { path }))
                    ShowMessageBox("LogCopiedToClipboard");
                else
                    ShowInExplorer(path); //the clipboard is busy — select the file, it can be dragged in as is
                return;
            }
            ShowMessageBox("LogNotFound");
        }

        // Another process may hold the clipboard open for a moment; a few short retries cover that.
        private static bool TryCopyToClipboard(StringCollection files)
        {
            // Up to five attempts 100 ms apart, which blocks the UI thread for about half a second
            // at most; ExternalException is what the clipboard raises when it cannot be opened.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    Clipboard.SetFileDropList(files);
                    return true;
                }
                catch (System.Runtime.InteropServices.ExternalException)
                {
                    Thread.Sleep(100);
                }
            }
            return false;
        }

        private void ShowMessageBox(string key)
        {
            // A missing key or a non-string resource shows the key text itself.
            System.Windows.MessageBox.Show(System.Windows.Application.Current.TryFindResource(key) as string ?? key);
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            //Clicking outside a text field takes focus away from it, which commits what was typed
            if (Keyboard.FocusedElement is TextBox)
            {
                // Clearing both the focus scope and keyboard focus makes numericPort lose focus,
                // which runs RestorePortIfInvalid.
                FocusManager.SetFocusedElement(this, null);
                Keyboard.ClearFocus();
            }
            if (e.ChangedButton == MouseButton.Left)
            {
                // DragMove requires the left button to be down, hence the check.
                this.DragMove();
            }
        }

        private void LogMode(string mode, bool enabled)
        {
            // Writes for example "System proxy: on".
            logger.LogMessage($"{mode}: {(enabled ? "on" : "off")}");
        }

        private void cbUseAsSystem_Click(object sender, RoutedEventArgs e)
        {
            CurrentSettings.SetSystemProxy = cbUseAsSystem.IsChecked == true;
            LogMode("System proxy", CurrentSettings.SetSystemProxy);
            // System proxy and PAC exclude each other: enabling this one turns PAC off, logging
            // "PAC file: off" only if PAC was on.
            if (CurrentSettings.SetSystemProxy)
            {
                if (CurrentSettings.SetPacProxy)
                    LogMode("PAC file", false);
                CurrentSettings.SetPacProxy = false;
                cbUsePac.IsChecked = false;
            }
            // The manager is notified before the settings are written.
            fendazaManager.OnSystemProxySettingChanged(CurrentSettings);
            SaveToggleOnly();
        }

        private void cbUsePac_Click(object sender, RoutedEventArgs e)
        {
            CurrentSettings.SetPacProxy = cbUsePac.IsChecked == true;
            LogMode("PAC file", CurrentSettings.SetPacProxy);
            // Same exclusion the other way round: enabling PAC clears the system proxy.
            if (CurrentSettings.SetPacProxy)
            {
                if (CurrentSettings.SetSystemProxy)
                    LogMode("System proxy", false);
                CurrentSettings.SetSystemProxy = false;
                cbUseAsSystem.IsChecked = false;
            }
            fendazaManager.OnPacProxySettingChanged(CurrentSettings);
            SaveToggleOnly();
        }

        private void cbAutostart_Click(object sender, RoutedEventArgs e)
        {
            CurrentSettings.Autostart = cbAutostart.IsChecked == true;
            // The startup registration is changed before the settings are written.
            systemSettingsManager.SetStartup(CurrentSettings.Autostart);
            SaveToggleOnly();
        }

        private void cbAutoConnect_Click(object sender, RoutedEventArgs e)
        {
            CurrentSettings.AutoConnect = cbAutoConnect.IsChecked == true;
            SaveToggleOnly();
        }

        // A toggle is applied on its own state, but the window may also hold an unsaved link/port edit —
        // write only the toggles and keep the link already in the file until the link has been validated and saved.
        private void SaveToggleOnly()
        {
            // If the file holds link A and the box shows an unsaved B, the object is set to A,
            // saved, then set back to B, so the file gets the new toggles with A.
            string savedLink = Settings.Load().CredentialsLink;
            string screenLink = CurrentSettings.CredentialsLink;
            CurrentSettings.CredentialsLink = savedLink;
            CurrentSettings.Save();
            CurrentSettings.CredentialsLink = screenLink;
        }

        private static bool TryReadPort(string text, out int port)
        {
            // Accepts 1 to 65535: "0" and "99999" fail the range, and "9999999999" fails
            // int.TryParse itself.
            return int.TryParse(text, out port) && port >= 1 && port <= 65535;
        }

        // Opens the toggle's hint when it gets focus from the keyboard.
        private void Toggle_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Focus gained by a mouse click does not open the hint.
            if (InputManager.Current.MostRecentInputDevice is not KeyboardDevice)
                return;
            if (InfoTipOf(sender) is { } tip) tip.IsOpen = true;
        }

        private void Toggle_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (InfoTipOf(sender) is { } tip) tip.IsOpen = false;
        }

        // Finds the tooltip in the toggle's row and places it against the element it belongs to.
        private static ToolTip? InfoTipOf(object toggle)
        {
            // Returns the first child in the row whose ToolTip is a ToolTip object, or null when
            // the parent is not a Panel or no child has one.
            if (((FrameworkElement)toggle).Parent is not Panel row)
                return null;
            foreach (UIElement child in row.Children)
            {
                if (child is FrameworkElement element && element.ToolTip is ToolTip tip)
                {
                    tip.PlacementTarget = element;
                    return tip;
                }
            }
            return null;
        }

        private void numericPort_LostFocus(object sender, RoutedEventArgs e)
        {
            RestorePortIfInvalid();
        }

        // Enter commits the typed value; an invalid one is put back to the stored port.
        private void numericPort_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            RestorePortIfInvalid();
            // The caret goes to the end, since the text may just have been replaced.
            numericPort.CaretIndex = numericPort.Text.Length;
            e.Handled = true;
        }

        private void RestorePortIfInvalid()
        {
            // Restores CurrentSettings.Port, the last saved port, not the last valid value typed.
            if (!TryReadPort(numericPort.Text, out _))
                numericPort.Text = CurrentSettings.Port.ToString();
        }

        // Scrolls a long link horizontally with the mouse wheel; when the text fits, the wheel passes on.
        private void txtCredentialsUrl_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            var box = (TextBox)sender;
            // PART_ContentHost is the TextBox template part; if it is missing or is not a
            // ScrollViewer, the wheel keeps its default behaviour.
            if (box.Template.FindName("PART_ContentHost", box) is not ScrollViewer host)
                return;
            if (host.ExtentWidth <= host.ViewportWidth)
                return;
            // The raw delta is taken from the offset: one notch away (+120) moves the view 120 units
            // toward the start, as the wheel scrolls up.
            host.ScrollToHorizontalOffset(host.HorizontalOffset - e.Delta);
            e.Handled = true;
        }

        private void btnClearUrl_Click(object sender, RoutedEventArgs e)
        {
            // Clearing raises TextChanged, which hides this button.
            txtCredentialsUrl.Text = "";
        }

        private void txtCredentialsUrl_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Hidden, not Collapsed, so the button keeps its space and the layout does not shift.
            btnClearUrl.Visibility = txtCredentialsUrl.Text.Length > 0 ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
