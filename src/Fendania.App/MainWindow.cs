/*
 * Builds the app's only window. It creates each service once and hands the same instances to the
 * coordinator and the views. The onboarding view and the main shell view sit on top of each other
 * in one grid, and the code switches between them by changing their visibility. A custom title bar
 * takes its colors from the resolved theme. The splash plays first, and the shell appears only
 * when the splash finds a current personal binding or when onboarding finishes. The first time the
 * shell appears, a delayed background update check is also scheduled. Closing the window only
 * hides it unless AllowCloseExit has been set, which happens on tray Quit or on the updater's
 * restart callback.
 */
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Fendania.App.Onboarding;
using Fendania.App.Pages;
using Fendania.App.Shell;
using Fendania.Core.Audio;
using Fendania.Core.Auth;
using Fendania.Core.Billing;
using Fendania.Core.Diagnostics;
using Fendania.Core.Localization;
using Fendania.Core.Net;
using Fendania.Core.Privacy;
using Fendania.Core.Session;
using Fendania.Core.Storage;
using Fendania.Core.Sync;
using Fendania.Core.Text;
using Fendania.Core.Uploads;
using Fendania.Core.Updates;
using WinRT.Interop;
using Windows.Graphics;

namespace Fendania.App;

/// <summary>Main window: custom title bar, onboarding and control center pages.</summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// While this is false, the Closing handler cancels the close and hides the window, so the app
    /// keeps running in the tray. Set it to true right before Close() to really exit.
    /// </summary>
    public bool AllowCloseExit { get; set; }

    public MainShellView ShellView => _shellView;

    private readonly Grid _frame;
    private readonly Grid _root;
    private readonly DpapiCredentialStore _credentials;
    private readonly DiagnosticLogger _logger;
    private readonly AppSettingsStore _settings;
    private readonly HistoryStore _history;
    private readonly DictionaryStore _dictionary;
    private readonly BubbleSoundPlayer _soundPlayer;
    private readonly FendaniaApiClient _apiClient;
    private readonly AuthService _auth;
    private readonly DevicePairingService _pairing;
    private readonly DeleteAccountFlow _deleteAccount;
    private readonly VoiceTextSharingService _voiceSharing;
    private readonly PersonalizationSyncClient _personalSync;
    private readonly HistoryCloudSyncClient _historySync;
    private readonly SupportService _support;
    private readonly BillingService _billing;
    private readonly UploadSpaceService _uploads;
    private readonly AppCoordinator _coordinator;
    private readonly Win32TrayIcon _trayIcon;
    private readonly WindowsAppUpdater _updater;
    private readonly MainShellView _shellView;
    private readonly AccountQuotaCardView _accountQuotaCard;
    private readonly UploadSpacePageView _uploadSpacePage;
    private readonly TranslatePreviewBarView _translatePreviewBar;
    private readonly SplashAndOnboardingView _onboardingView;
    /// <summary>
    /// Stops a second manual check from starting while one is still running. It is reset in a
    /// finally block so that a failed check does not block later ones.
    /// </summary>
    private bool _checkingUpdates;
    /// <summary>
    /// Makes sure the startup update check is scheduled at most once, even if ShowMainShell runs
    /// again after signing out and back in.
    /// </summary>
    private bool _startupUpdateChecked;
    /// <summary>
    /// Stops a second update dialog from opening on top of one that is already showing, whether it
    /// comes from the startup check or a manual check.
    /// </summary>
    private bool _updateDialogOpen;

    public MainWindow()
    {
        // _frame has two rows, the title bar and the content. _root stacks the shell and
        // onboarding views in a single cell.
        _frame = new Grid();
        _root = new Grid();
        Title = "Fendania";
        SystemBackdrop = new MicaBackdrop();
        AppWindow.Resize(new SizeInt32(1280, 800));

        // The window icon is set only if the .ico file exists next to the executable. The title
        // bar image further down loads the same file on its own and ignores any failure.
        var iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Fendania.ico");
        if (System.IO.File.Exists(iconPath))
        {
            AppWindow.SetIcon(iconPath);
        }

        // The credential store is created first because its RootDirectory and ActiveOwner feed the
        // logger and every store. Construction order follows these dependencies.
        _credentials = new DpapiCredentialStore();
        var version = AppVersionInfo.Resolve();
        _logger = new DiagnosticLogger(_credentials.RootDirectory, version.VersionName, version.Build);
        // Sends shell UI logging to the same diagnostic log file as the core services.
        ShellUi.Log = _logger.Write;
        _settings = new AppSettingsStore(_credentials);
        _history = new HistoryStore(_credentials);
        _dictionary = new DictionaryStore(_credentials);
        _soundPlayer = new BubbleSoundPlayer();
        _apiClient = new FendaniaApiClient(_credentials, _logger);
        _auth = new AuthService(_apiClient);
        _pairing = new DevicePairingService(_apiClient);
        _deleteAccount = new DeleteAccountFlow(_apiClient);
        _voiceSharing = new VoiceTextSharingService(_apiClient, _settings);
        _personalSync = new PersonalizationSyncClient(_apiClient, _history);
        _historySync = new HistoryCloudSyncClient(_apiClient, _history);
        _support = new SupportService(_apiClient, _logger);
        _billing = new BillingService(_apiClient, _credentials, _logger);
        // The API client's quota-hit callback goes to billing, so it can only be connected after
        // billing exists.
        _apiClient.OnQuotaHit = () => _billing.NotifyQuotaHit();
        _uploads = new UploadSpaceService(_apiClient, _credentials, _logger);
        // The coordinator receives the same store and service instances as the shell, so both work
        // on shared state.
        _coordinator = new AppCoordinator(_credentials, _settings, _history, _dictionary, _soundPlayer,
            _apiClient, _billing, _uploads, _personalSync, _historySync, _logger);

        // The reclean helper gets cleanup options from the coordinator only when it needs them.
        // The window handle is also passed as a lambda, so it is looked up at call time.
        _shellView = new MainShellView(
            _credentials,
            _settings,
            _history,
            _dictionary,
            _soundPlayer,
            _billing,
            _voiceSharing,
            _personalSync,
            _historySync,
            _support,
            _auth,
            _pairing,
            _deleteAccount,
            new HistoryReclean(_apiClient, _history, () => _coordinator.BuildCleanupOptions()),
            () => WindowNative.GetWindowHandle(this),
            MicrophoneAccess.CheckSystem);

        _accountQuotaCard = new AccountQuotaCardView(_billing, _settings);
        _translatePreviewBar = new TranslatePreviewBarView(_settings);
        _shellView.SetSettingsSlots(_accountQuotaCard, _translatePreviewBar);

        _uploadSpacePage = new UploadSpacePageView(_uploads, _settings, () => WindowNative.GetWindowHandle(this));
        _shellView.SetUploadsContent(_uploadSpacePage);

        // The onboarding language is fixed once, here, from the UI language resolved at startup.
        _onboardingView = new SplashAndOnboardingView(_auth, MicrophoneAccess.CheckSystem, I18n.IsChinese(_settings.ResolveUiLanguage()));
        // After the splash, the code goes straight to the shell only if the auth binding is
        // current. Otherwise the onboarding view stays visible.
        _onboardingView.SplashCompleted += (_, _) =>
        {
            if (_auth.IsPersonalBindingCurrent())
            {
                ShowMainShell();
            }
        };
        // Signing in reloads the coordinator, the per-owner history and dictionary, and the theme
        // for the new active owner. The shell itself waits for OnboardingFinished.
        _onboardingView.SignedIn += (_, _) =>
        {
            _coordinator.HandleAccountChanged();
            _history.ReloadForOwner(_credentials.ActiveOwner);
            _dictionary.ReloadForOwner(_credentials.ActiveOwner);
            ApplyTheme(_settings.ResolveThemePreference());
        };
        _onboardingView.OnboardingFinished += (_, _) => ShowMainShell();
        // The updater gets its own new API client, so the OnQuotaHit callback set above is not
        // attached to it.
        _updater = new WindowsAppUpdater(new FendaniaApiClient(_credentials, _logger), _credentials, _logger, version.Build);
        // The check starts without being awaited. While one is running, _checkingUpdates makes
        // further requests return at once.
        _shellView.CheckForUpdatesRequested += (_, _) => _ = CheckForUpdatesAsync();
        _shellView.ThemeChangeRequested += (_, theme) => ApplyTheme(theme);
        _shellView.HotkeyRebindRequested += (_, _) => _coordinator.RebindHotkeys();
        _shellView.HotkeyCaptureStateChanged += (_, paused) => _coordinator.SetHotkeyCapturePaused(paused);
        // Does the same per-owner refresh as signing in, then goes back to the email sign-in step.
        _shellView.SignedOutOrDeleted += (_, _) =>
        {
            _coordinator.HandleAccountChanged();
            _history.ReloadForOwner(_credentials.ActiveOwner);
            _dictionary.ReloadForOwner(_credentials.ActiveOwner);
            ApplyTheme(_settings.ResolveThemePreference());
            ShowOnboarding(OnboardingStep.EmailSignIn);
        };
        // Whenever the window becomes active, from any state other than Deactivated, billing
        // refreshes and the permission banner is checked again.
        Activated += (_, args) =>
        {
            if (args.WindowActivationState != WindowActivationState.Deactivated)
            {
                _ = _billing.RefreshOnWindowReturnAsync();
                _shellView.RefreshPermissionBanner();
            }
        };

        _trayIcon = new Win32TrayIcon();
        // Tray events are queued onto the window's dispatcher, so that showing and closing the
        // window run on the UI thread.
        _trayIcon.OpenRequested += (_, _) => DispatcherQueue.TryEnqueue(RestoreFromTray);
        _trayIcon.QuitRequested += (_, _) => DispatcherQueue.TryEnqueue(() =>
        {
            AllowCloseExit = true;
            Close();
        });
        // Turns a close into a hide unless AllowCloseExit is set.
        AppWindow.Closing += (_, args) =>
        {
            if (!AllowCloseExit)
            {
                args.Cancel = true;
                AppWindow.Hide();
            }
        };
        // Runs only after a close that was not cancelled, so the coordinator and tray icon stay
        // alive while the window is just hidden.
        Closed += (_, _) =>
        {
            _coordinator.Dispose();
            _trayIcon.Dispose();
        };

        // Onboarding is added last, so it draws above the shell in the shared grid cell.
        _root.Children.Add(_shellView);
        _root.Children.Add(_onboardingView);

        // A 32-pixel row with no background, so the Mica backdrop shows through. SetTitleBar below
        // makes it the drag region.
        var titleBar = new Grid { Height = 32, Background = null! };
        titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = new Image { Width = 16, Height = 16, Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        try
        {
            icon.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(System.IO.Path.Combine(AppContext.BaseDirectory, "Fendania.ico")));
        }
        catch
        {
            // icon optional
        }

        titleBar.Children.Add(icon);
        var title = new TextBlock { Text = "Fendania", FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(title, 1);
        titleBar.Children.Add(title);
        // The Auto row fits the title bar, and the star row gives the rest of the height to the
        // content.
        _frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _frame.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(_root, 1);
        _frame.Children.Add(titleBar);
        _frame.Children.Add(_root);
        Content = _frame;
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(titleBar);
        // Also covers the Default theme: when the system theme changes, ActualTheme changes and
        // the caption colors follow.
        _frame.ActualThemeChanged += (_, _) => ApplyTitleBarColors();
        ApplyTheme(_settings.ResolveThemePreference());

        // The shell starts hidden so that only the splash is visible at first.
        _shellView.Visibility = Visibility.Collapsed;
        _coordinator.Start();
        _onboardingView.PlaySplash();
    }

    public void ShowMainShell()
    {
        _onboardingView.Visibility = Visibility.Collapsed;
        _shellView.Visibility = Visibility.Visible;
        // Each time the shell is shown, it lands on the home route.
        _shellView.SelectRoute("home");
        _coordinator.OnSessionReady();

        if (!_startupUpdateChecked)
        {
            _startupUpdateChecked = true;
            _ = CheckStartupUpdatesAsync();
        }
    }

    public void ShowOnboarding(OnboardingStep step)
    {
        _shellView.Visibility = Visibility.Collapsed;
        _onboardingView.Visibility = Visibility.Visible;
        _onboardingView.ShowStep(step);
    }

    public void RestoreFromTray()
    {
        AppWindow.Show();
        Activate();
    }

    /// <summary>
    /// Any preference other than Light or Dark maps to Default, so the frame follows the system
    /// theme.
    /// </summary>
    public void ApplyTheme(ThemePreference preference)
    {
        _frame.RequestedTheme = preference switch
        {
            ThemePreference.Light => ElementTheme.Light,
            ThemePreference.Dark => ElementTheme.Dark,
            _ => ElementTheme.Default,
        };
        ApplyTitleBarColors();
    }

    private void ApplyTitleBarColors()
    {
        // Where title bar customization is not supported, the system's default caption colors stay
        // as they are.
        if (!AppWindowTitleBar.IsCustomizationSupported())
        {
            return;
        }

        var titleBar = AppWindow.TitleBar;
        // Uses ActualTheme, not the requested theme, so Default still resolves to light or dark.
        // Backgrounds are transparent over the backdrop, and the text and buttons are white on
        // dark or black on light.
        var fg = _frame.ActualTheme == ElementTheme.Dark ? Colors.White : Colors.Black;
        var transparent = Colors.Transparent;
        titleBar.BackgroundColor = transparent;
        titleBar.InactiveBackgroundColor = transparent;
        titleBar.ForegroundColor = fg;
        titleBar.InactiveForegroundColor = fg;
        titleBar.ButtonBackgroundColor = transparent;
        titleBar.ButtonInactiveBackgroundColor = transparent;
        titleBar.ButtonForegroundColor = fg;
        titleBar.ButtonInactiveForegroundColor = fg;
    }

    private async Task CheckStartupUpdatesAsync()
    {
        // If either environment variable is set to a non-empty value, the startup check is skipped
        // entirely.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FENDANIA_DISABLE_STARTUP_UPDATE")) ||
            !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FENDANIA_OPEN_URL_LOG")))
        {
            return;
        }

        try
        {
            // Waits 2 seconds before checking. Because of ConfigureAwait(false), the code
            // afterward may run off the UI thread, which is why the dialog is queued back onto the
            // dispatcher.
            await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            var result = await _updater.CheckForUpdatesAsync().ConfigureAwait(false);
            if (result.Status == UpdateCheckStatus.UpdateAvailable)
            {
                DispatcherQueue.TryEnqueue(() => _ = PresentUpdateDialogAsync(result));
            }
        }
        catch
        {
            // startup check is best effort
        }
    }

    private async Task PresentUpdateDialogAsync(AppUpdateCheckResult result)
    {
        // Returns without doing anything if a dialog is already open, the content has no XamlRoot
        // yet, or there is no download URI.
        if (_updateDialogOpen || _frame.XamlRoot is null || result.DownloadUri is null)
        {
            return;
        }

        _updateDialogOpen = true;
        try
        {
            // The restart callback sets AllowCloseExit and closes on the UI thread, so the Closing
            // handler lets the window go instead of hiding it.
            await UpdateDialog.ShowAsync(
                _frame.XamlRoot,
                _frame.ActualTheme,
                _settings.ResolveUiLanguage(),
                result,
                onRestarted: () => DispatcherQueue.TryEnqueue(() =>
                {
                    AllowCloseExit = true;
                    Close();
                }));
        }
        finally
        {
            // Cleared in a finally block, so an exception from the dialog does not stop later
            // dialogs from opening.
            _updateDialogOpen = false;
        }
    }

    /// <summary>
    /// Handles a user-requested check. It shows a progress message, then a result message, and then
    /// either opens the download in the browser or shows the in-app dialog.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        if (_checkingUpdates)
        {
            return;
        }

        _checkingUpdates = true;
        var lang = _settings.ResolveUiLanguage();
        _shellView.SetUpdateStatus(I18n.L(lang, "Checking for updates...", "正在检查更新…"));
        try
        {
            var result = await _updater.CheckForUpdatesAsync();
            // Opens the download externally if the variable is set, or if IsDirectExeInstaller
            // rejects the download URI. Otherwise the in-app dialog is used.
            var openExternal = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FENDANIA_OPEN_URL_LOG"))
                || !WindowsAppUpdater.IsDirectExeInstaller(result.DownloadUri);
            // I18n.L chooses the English or Chinese text for lang. Any status not listed gets the
            // generic "could not check" message.
            var message = result.Status switch
            {
                UpdateCheckStatus.UpdateAvailable =>
                    openExternal
                        ? string.Format(I18n.L(lang, "Update v{0} ready, opening download.", "发现新版本 v{0}，正在打开下载页。"), result.VersionName)
                        : string.Format(I18n.L(lang, "Update v{0} available.", "发现新版本 v{0}。"), result.VersionName),
                UpdateCheckStatus.UpToDate =>
                    I18n.L(lang, "You are up to date.", "当前已是最新版本。"),
                UpdateCheckStatus.SignInRequired =>
                    I18n.L(lang, "Please sign in to check for updates.", "请先登录后再检查更新。"),
                _ =>
                    I18n.L(lang, "Could not check for updates right now.", "暂时无法检查更新，请稍后再试。"),
            };
            _shellView.SetUpdateStatus(message);
            if (result.Status == UpdateCheckStatus.UpdateAvailable && result.DownloadUri is not null)
            {
                if (openExternal)
                {
                    ExternalBrowserLauncher.Open(result.DownloadUri);
                }
                else
                {
                    await PresentUpdateDialogAsync(result);
                }
            }
        }
        finally
        {
            _checkingUpdates = false;
        }
    }
}
