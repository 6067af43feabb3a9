/*
 * Runs the WPF application's startup and language handling. Startup builds the shared FpsModule
 * from file, registry, logger and localizer objects, applies the saved or system language, and
 * then uses a named mutex to stop a second instance. A first instance force-kills any
 * fendazalocalserver.exe process tree before normal startup continues. Changing the language swaps
 * the string dictionary in the application and every open window, then raises LanguageChanged.
 */
using velrevia.Core;
using velrevia.Core.di;
using System.Diagnostics;
using System.Globalization;
using System.Windows;

namespace fendazaservice;

/// <summary>
/// Logika interakcji dla klasy App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Kept for the process lifetime and released in OnExit.
    /// </summary>
    private static Mutex _appMutex;
    public const string AutoLanguage = "auto";
    public const string DefaultLanguage = "en";

    public static readonly IReadOnlyDictionary<string, string> Languages =
        new Dictionary<string, string>
        {
            { "ru", "Resources/Strings.ru.xaml" },
            { "en", "Resources/Strings.xaml" },
            { "uk", "Resources/Strings.uk.xaml" },
            { "kk", "Resources/Strings.kk.xaml" },
            { "by", "Resources/Strings.by.xaml" },
            { "pl", "Resources/Strings.pl.xaml" },
            { "ka", "Resources/Strings.ka.xaml" },
            { "hi", "Resources/Strings.hi.xaml" },
            { "es", "Resources/Strings.es.xaml" }
        };

    /// <summary>
    /// Maps system ISO codes to keys used in Languages, so Belarusian "be" is looked up as "by".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SystemCodeAliases =
        new Dictionary<string, string> { { "be", "by" } };

    public static string CurrentLanguage { get; private set; } = DefaultLanguage;

    public static string SystemLanguage()
    {
        var iso = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return SystemCodeAliases.TryGetValue(iso, out var alias) ? alias : iso;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        var fileManager = new fendazaservice.Windows.WindowsFileManager();
        var localizer = new fendazaservice.Windows.Localizer();
        FpsComponent.FpsModule = new FpsModule(fileManager, new fendazaservice.Windows.RegistryManager(),
            new FileLogger(fileManager), localizer);
        // isAppCreated is false when a mutex with this name already exists, which marks a second
        // instance.
        _appMutex = new Mutex(true, "fendazaservice_AppMutex", out var isAppCreated);
        ChangeLanguage(LoadLanguageChoice());

        if (!isAppCreated)
        {
            MessageBox.Show(localizer.GetLocalizedString("AppAlreadyRunning"),
                localizer.GetLocalizedString("Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
            Environment.Exit(0);
            return;
        }
        try
        {
            // /f forces termination and /t includes child processes; if taskkill cannot be
            // started, the error is logged and startup continues.
            Process.Start(new ProcessStartInfo
            {
                FileName = "taskkill.exe",
                Arguments = "/f /t /im fendazalocalserver.exe",
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }
        catch (Exception ex)
        {
            new FileLogger(fileManager).LogError(ex);
        }

        base.OnStartup(e);
    }

    /// <summary>
    /// Null, empty or unknown codes become "auto": "de" gives "auto", "pl" stays "pl".
    /// </summary>
    public static string NormalizeChoice(string choice) =>
        string.IsNullOrEmpty(choice) || !Languages.ContainsKey(choice) ? AutoLanguage : choice;

    /// <summary>
    /// Always returns a key of Languages: with "auto" and system culture "be", the alias gives
    /// "by"; with system "fr", the result is "en".
    /// </summary>
    public static string EffectiveLanguage(string choice)
    {
        var normalized = NormalizeChoice(choice);
        if (normalized != AutoLanguage) return normalized;

        var system = SystemLanguage();
        return Languages.ContainsKey(system) ? system : DefaultLanguage;
    }

    private static string LoadLanguageChoice()
    {
        try
        {
            // Any failure while loading settings falls back to automatic detection.
            return Settings.Load().Language;
        }
        catch (Exception)
        {
            return AutoLanguage;
        }
    }

    public void ChangeLanguage(string choice)
    {
        var language = EffectiveLanguage(choice);
        // The indexer cannot miss because EffectiveLanguage only returns existing keys.
        var strings = new ResourceDictionary { Source = new Uri(Languages[language], UriKind.Relative) };

        ReplaceStrings(Resources, strings);
        foreach (Window window in Windows)
            ReplaceStrings(window.Resources, strings);

        CurrentLanguage = language;
        LanguageChanged?.Invoke();
    }

    private static void ReplaceStrings(ResourceDictionary target, ResourceDictionary strings)
    {
        // Walks backwards so RemoveAt does not shift entries not yet checked; every matching
        // dictionary is removed before the new one is added.
        for (var i = target.MergedDictionaries.Count - 1; i >= 0; i--)
        {
            if (IsStringsDictionary(target.MergedDictionaries[i]))
                target.MergedDictionaries.RemoveAt(i);
        }
        target.MergedDictionaries.Add(strings);
    }

    private static bool IsStringsDictionary(ResourceDictionary dictionary) =>
        dictionary.Source != null &&
        dictionary.Source.OriginalString.Contains("Resources/Strings", StringComparison.OrdinalIgnoreCase);

    public static event Action LanguageChanged;

    /// <summary>
    /// Returns the key itself when no string resource is found.
    /// </summary>
    public static string TrayString(string key) =>
        Current.TryFindResource(key) as string ?? key;

    protected override void OnExit(ExitEventArgs e)
    {
        base.OnExit(e);
        _appMutex?.ReleaseMutex();
    }
}
