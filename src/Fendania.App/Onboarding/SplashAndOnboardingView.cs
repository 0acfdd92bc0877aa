/*
 * Runs the app's first-run flow: a splash animation, email sign-in with a one-time code, device
 * eviction when the account is over its device limit, a microphone permission check, and a first
 * speaking try. The constructor builds every panel once and stacks them in one frame. ShowStep
 * moves between them by toggling visibility and recording CurrentStep. Sign-in requests go through
 * AuthService, and the email and last entered code are kept in fields so later retries can repeat
 * them. The SplashCompleted, SignedIn and OnboardingFinished events report progress to the host,
 * and every visible string goes through T, which picks English or Chinese from a flag fixed at
 * construction.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Fendania.Core.Auth;
using Fendania.App.Shell;

namespace Fendania.App.Onboarding;

/// <summary>
/// A Grid that hosts the onboarding frame with the splash canvas layered above it; handlers and the
/// DispatcherTimer update controls directly, so the view is driven from its UI thread.
/// </summary>
public sealed class SplashAndOnboardingView : Grid
{
    private readonly AuthService _authService;
    private readonly Func<bool> _hasMicPermission;
    private readonly BirdSplashCanvas _splashCanvas;
    private readonly Grid _onboardingFrame;
    private readonly StackPanel _emailPanel;
    private readonly StackPanel _otpPanel;
    private readonly StackPanel _deviceLimitPanel;
    private readonly StackPanel _micPanel;
    private readonly StackPanel _trySpeakPanel;
    private readonly TextBox _emailBox;
    private readonly Button _sendCodeButton;
    private readonly TextBlock _emailErrorText;
    private readonly TextBlock _otpSentToText;
    private readonly TextBox _otpBox;
    private readonly Button _verifyButton;
    private readonly Button _resendCodeButton;
    private readonly Button _otpBackButton;
    private readonly TextBlock _otpErrorText;
    /// <summary>
    /// Cooldown shared by the first send and later resends; it is cleared when the user switches
    /// email or the code expires, so a new code can be requested at once.
    /// </summary>
    private readonly OtpResendCooldown _resendCooldown = new(null, 60);
    private readonly DispatcherTimer _resendTimer;
    /// <summary>
    /// True while a resend request is in flight. UpdateResendUi checks it first so the button reads
    /// "Sending..." rather than a countdown, and ResendCodeAsync returns early on repeated clicks.
    /// </summary>
    private bool _isResendingCode;
    private readonly TextBlock _deviceLimitHintText;
    private readonly StackPanel _deviceListStack;
    private readonly Button _deviceLimitConfirmButton;
    private readonly TextBlock _deviceLimitErrorText;
    private readonly TextBlock _micStatusText;
    private readonly Button _micGrantButton;
    private readonly Button _micSettingsButton;
    private readonly TextBox _trySpeakBox;
    private readonly Button _finishButton;
    /// <summary>
    /// Ids of devices checked for sign-out; a set with ordinal comparison, so checking the same
    /// device twice cannot add a duplicate id.
    /// </summary>
    private readonly HashSet<string> _selectedReplaceIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Challenge from the most recent DeviceLimitExceeded error; null until one arrives, which
    /// keeps the confirm button disabled.
    /// </summary>
    private DeviceLimitChallenge? _activeChallenge;
    /// <summary>
    /// Set when the code step is entered and reused by ResendCodeAsync and both VerifyCodeAsync
    /// calls, so the email box is not read again after that point.
    /// </summary>
    private string _pendingEmail = string.Empty;
    /// <summary>
    /// Stored before the verify call so ConfirmDeviceEvictionAsync can send the same code again
    /// along with the chosen device ids.
    /// </summary>
    private string _pendingCode = string.Empty;

    public SplashAndOnboardingView(
        AuthService authService,
        Func<bool>? hasMicPermission = null,
        bool isChineseUi = true)
    {
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        // Without a permission probe the microphone counts as granted, so the microphone step is
        // always skipped.
        _hasMicPermission = hasMicPermission ?? (() => true);
        IsChineseUi = isChineseUi;
        _splashCanvas = new BirdSplashCanvas();
        _splashCanvas.Completed += (_, _) =>
        {
            // A current personal binding skips sign-in and goes to the speaking try, or to the
            // microphone step if permission is off; otherwise sign-in starts. The step is shown
            // before the event is raised, so handlers see the new CurrentStep.
            ShowStep(_authService.IsPersonalBindingCurrent()
                ? (_hasMicPermission() ? OnboardingStep.FirstTrySpeak : OnboardingStep.MicrophonePermission)
                : OnboardingStep.EmailSignIn);
            SplashCompleted?.Invoke(this, EventArgs.Empty);
        };

        _emailBox = new TextBox { PlaceholderText = T("you@example.com", "输入邮箱地址") };
        AutomationProperties.SetAutomationId(_emailBox, "OnboardingEmailBox");
        _sendCodeButton = CreateBrandPrimaryButton(T("Continue", "发送验证码"), "OnboardingSendCodeButton");
        // SendCodeAsync disables this button for the duration of the request and re-enables it
        // when the request finishes, whether it succeeds or fails.
        _sendCodeButton.Click += async (_, _) => await SendCodeAsync();
        _emailErrorText = CreateErrorText();
        AutomationProperties.SetAutomationId(_emailErrorText, "OnboardingEmailError");
        _emailPanel = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                CreateHeading(T("Sign in to Fendania", "登录 Fendania")),
                CreateSubtext(T("Enter your email to get a 6-digit verification code.", "输入邮箱获取 6 位验证码。")),
                _emailBox,
                _sendCodeButton,
                _emailErrorText,
            },
        };

        _otpSentToText = CreateSubtext(string.Empty);
        _otpBox = new TextBox
        {
            PlaceholderText = T("6-digit code", "6 位验证码"),
            MaxLength = 12,
        };
        AutomationProperties.SetAutomationId(_otpBox, "OnboardingOtpBox");
        _verifyButton = CreateBrandPrimaryButton(T("Verify and Sign In", "验证并登录"), "OnboardingVerifyButton");
        _verifyButton.Click += async (_, _) => await VerifyCodeAsync();
        _resendCodeButton = new Button
        {
            Content = T("Resend code", "重新发送验证码"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetAutomationId(_resendCodeButton, "OnboardingResendButton");
        _resendCodeButton.Click += async (_, _) => await ResendCodeAsync();
        // Ticks once a second only to refresh the countdown label; UpdateResendUi stops the timer
        // itself when no seconds remain.
        _resendTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _resendTimer.Tick += (_, _) => UpdateResendUi();
        // Stopping on unload means the timer does not keep ticking for a view that is no longer
        // shown.
        Unloaded += (_, _) => _resendTimer.Stop();
        _otpBackButton = new Button
        {
            Content = T("Use another email", "更换邮箱"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetAutomationId(_otpBackButton, "OnboardingBackButton");
        // Going back resets the cooldown and clears the code so a different address can get a code
        // immediately. _otpErrorText is assigned below, but this lambda only runs on a click after
        // construction.
        _otpBackButton.Click += (_, _) =>
        {
            _resendTimer.Stop();
            _resendCooldown.Clear();
            _otpBox.Text = string.Empty;
            _otpErrorText.Text = string.Empty;
            UpdateResendUi();
            ShowStep(OnboardingStep.EmailSignIn);
        };
        _otpErrorText = CreateErrorText();
        _otpPanel = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                CreateHeading(T("Check your email", "输入验证码")),
                _otpSentToText,
                _otpBox,
                _verifyButton,
                _resendCodeButton,
                _otpBackButton,
                _otpErrorText,
            },
        };

        _deviceLimitHintText = CreateSubtext(string.Empty);
        _deviceListStack = new StackPanel { Spacing = 8 };
        _deviceLimitConfirmButton = CreateBrandPrimaryButton(T("Sign out selected & sign in", "退出所选设备并登录"), "DeviceLimitConfirmButton");
        // Starts disabled; only UpdateDeviceLimitButton turns it on, once the active challenge
        // accepts the selection.
        _deviceLimitConfirmButton.IsEnabled = false;
        _deviceLimitConfirmButton.Click += async (_, _) => await ConfirmDeviceEvictionAsync();
        _deviceLimitErrorText = CreateErrorText();
        _deviceLimitPanel = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                CreateHeading(T("Device limit reached", "登录设备数已达上限")),
                _deviceLimitHintText,
                _deviceListStack,
                _deviceLimitConfirmButton,
                _deviceLimitErrorText,
            },
        };
        AutomationProperties.SetAutomationId(_deviceLimitPanel, "DeviceLimitPanel");
        // Content view plus an explicit name let screen readers and UI tests reach the panel as
        // one labelled region.
        AutomationProperties.SetAccessibilityView(_deviceLimitPanel, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Content);
        AutomationProperties.SetName(_deviceLimitPanel, T("Device limit reached", "登录设备数已达上限"));

        _micStatusText = CreateSubtext(T("Allow microphone access so Fendania can hear your voice.", "开启麦克风权限，Fendania 才能听到你说话。"));
        _micGrantButton = CreateBrandPrimaryButton(T("Check Microphone", "确认麦克风已就绪"), "OnboardingMicGrantButton");
        // Only re-reads the permission probe; the user grants access in Windows Settings and then
        // presses this button to continue.
        _micGrantButton.Click += (_, _) =>
        {
            if (_hasMicPermission())
            {
                ShowStep(OnboardingStep.FirstTrySpeak);
            }
            else
            {
                _micStatusText.Text = T("Microphone permission is still off in Windows Settings.", "Windows 隐私设置中尚未开启麦克风权限。");
            }
        };
        _micSettingsButton = new Button
        {
            Content = T("Open Windows Microphone Settings", "前往系统隐私设置打开麦克风"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetAutomationId(_micSettingsButton, "OnboardingMicSettingsButton");
        _micSettingsButton.Click += async (_, _) =>
        {
            // The ms-settings URI opens the Windows microphone privacy page; nothing polls
            // afterwards, so progress waits for the check button.
            await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:privacy-microphone"));
        };
        _micPanel = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                CreateHeading(T("Enable Microphone", "开启麦克风权限")),
                _micStatusText,
                _micGrantButton,
                _micSettingsButton,
            },
        };

        _trySpeakBox = new TextBox
        {
            PlaceholderText = T("Click here and press Right Ctrl to speak...", "点这里聚焦，按 Right Ctrl 试说一句……"),
            AcceptsReturn = true,
            Height = 96,
        };
        AutomationProperties.SetAutomationId(_trySpeakBox, "OnboardingTrySpeakBox");
        _finishButton = CreateBrandPrimaryButton(T("Start Using Fendania", "完成引导"), "OnboardingFinishButton");
        // Only raises the event; the host decides what happens after onboarding.
        _finishButton.Click += (_, _) => OnboardingFinished?.Invoke(this, EventArgs.Empty);
        _trySpeakPanel = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                CreateHeading(T("Try speaking", "试说第一句")),
                CreateSubtext(T("Press Right Ctrl once to start speaking, and press again to stop. Press Esc anytime to cancel.", "按一下 Right Ctrl 开始说话，再按一下结束。按 Esc 随时取消。")),
                _trySpeakBox,
                _finishButton,
            },
        };

        // All five panels share one cell of this grid, and ShowStep leaves exactly one of them
        // visible.
        _onboardingFrame = new Grid
        {
            MaxWidth = 440,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(28),
            Children = { _emailPanel, _otpPanel, _deviceLimitPanel, _micPanel, _trySpeakPanel },
        };

        Children.Add(_onboardingFrame);
        // Added after the frame so the splash draws on top of it while visible.
        Children.Add(_splashCanvas);
        // Starts on the splash step, but the animation only runs once PlaySplash is called.
        ShowStep(OnboardingStep.Splash);
    }

    public bool IsChineseUi { get; }
    public OnboardingStep CurrentStep { get; private set; }

    public event EventHandler? SplashCompleted;
    public event EventHandler? SignedIn;
    public event EventHandler? OnboardingFinished;

    /// <summary>
    /// The step is set before the animation starts, so the canvas is already visible when it begins
    /// drawing.
    /// </summary>
    public void PlaySplash()
    {
        ShowStep(OnboardingStep.Splash);
        _splashCanvas.StartAnimation();
    }

    /// <summary>
    /// Splash hides the whole frame; every other step shows the frame with only its own panel.
    /// Leaving the code step stops the timer but keeps the cooldown, and showing the code step
    /// again does not restart the timer, since only StartResendCooldown does that.
    /// </summary>
    public void ShowStep(OnboardingStep step)
    {
        CurrentStep = step;
        _splashCanvas.Visibility = step == OnboardingStep.Splash ? Visibility.Visible : Visibility.Collapsed;
        _onboardingFrame.Visibility = step == OnboardingStep.Splash ? Visibility.Collapsed : Visibility.Visible;
        _emailPanel.Visibility = step == OnboardingStep.EmailSignIn ? Visibility.Visible : Visibility.Collapsed;
        _otpPanel.Visibility = step == OnboardingStep.OtpVerify ? Visibility.Visible : Visibility.Collapsed;
        _deviceLimitPanel.Visibility = step == OnboardingStep.DeviceLimitEviction ? Visibility.Visible : Visibility.Collapsed;
        _micPanel.Visibility = step == OnboardingStep.MicrophonePermission ? Visibility.Visible : Visibility.Collapsed;
        _trySpeakPanel.Visibility = step == OnboardingStep.FirstTrySpeak ? Visibility.Visible : Visibility.Collapsed;
        if (step != OnboardingStep.OtpVerify)
        {
            _resendTimer.Stop();
        }
    }

    /// <summary>
    /// Records the email for resends and verification, clears any old code and error, then focuses
    /// the code box so the user can type straight away.
    /// </summary>
    private void EnterOtpStep(string email)
    {
        _pendingEmail = email;
        _otpSentToText.Text = string.Format(T("Sent code to {0}", "验证码已发送至 {0}"), email);
        _otpBox.Text = string.Empty;
        _otpErrorText.Text = string.Empty;
        ShowStep(OnboardingStep.OtpVerify);
        _otpBox.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// For example, Start(60) gives RemainingSeconds 60, the label reads "Resend code (60s)" and
    /// the timer starts; the IsEnabled check avoids restarting a timer that is already running.
    /// </summary>
    private void StartResendCooldown(int seconds)
    {
        _resendCooldown.Start(seconds);
        UpdateResendUi();
        if (_resendCooldown.RemainingSeconds > 0 && !_resendTimer.IsEnabled)
        {
            _resendTimer.Start();
        }
    }

    /// <summary>
    /// The in-flight state wins over the countdown. At zero the timer is stopped here, so a tick
    /// that finds no time left also ends the ticking.
    /// </summary>
    private void UpdateResendUi()
    {
        if (_isResendingCode)
        {
            _resendCodeButton.IsEnabled = false;
            _resendCodeButton.Content = T("Sending...", "发送中…");
            return;
        }

        var remaining = _resendCooldown.RemainingSeconds;
        if (remaining > 0)
        {
            _resendCodeButton.IsEnabled = false;
            _resendCodeButton.Content = string.Format(T("Resend code ({0}s)", "{0} 秒后可重新发送"), remaining);
        }
        else
        {
            _resendTimer.Stop();
            _resendCodeButton.IsEnabled = true;
            _resendCodeButton.Content = T("Resend code", "重新发送验证码");
        }
    }

    /// <summary>
    /// Validation only requires a non-empty trimmed string containing '@', so " a@b " becomes "a@b"
    /// and passes. A TooSoon reply still moves to the code step, because an earlier code exists;
    /// the countdown uses the server's retry delay or 60 seconds.
    /// </summary>
    private async Task SendCodeAsync()
    {
        var email = _emailBox.Text.Trim();
        _emailErrorText.Text = string.Empty;
        if (string.IsNullOrEmpty(email) || !email.Contains('@'))
        {
            _emailErrorText.Text = T("Enter a valid email address.", "请输入有效的邮箱地址。");
            return;
        }

        _sendCodeButton.IsEnabled = false;
        try
        {
            // The language tag follows the UI language, zh-Hans or en.
            await _authService.SendCodeAsync(email, IsChineseUi ? "zh-Hans" : "en");
            EnterOtpStep(email);
            StartResendCooldown(60);
        }
        catch (AuthException ex) when (ex.Kind == AuthErrorKind.TooSoon)
        {
            EnterOtpStep(email);
            StartResendCooldown(ex.RetryAfterSeconds ?? 60);
        }
        catch (AuthException ex)
        {
            _emailErrorText.Text = FormatAuthError(ex);
        }
        finally
        {
            _sendCodeButton.IsEnabled = true;
        }
    }

    private async Task ResendCodeAsync()
    {
        // Ignores clicks while a resend is running, during the cooldown, or before any email has
        // been recorded.
        if (_isResendingCode || !_resendCooldown.CanResend || string.IsNullOrWhiteSpace(_pendingEmail))
        {
            return;
        }

        _isResendingCode = true;
        _otpErrorText.Text = string.Empty;
        UpdateResendUi();
        try
        {
            await _authService.SendCodeAsync(_pendingEmail, IsChineseUi ? "zh-Hans" : "en");
            _otpBox.Text = string.Empty;
            _otpSentToText.Text = string.Format(T("Sent a new code to {0}", "已重新发送验证码至 {0}"), _pendingEmail);
            StartResendCooldown(60);
            _otpBox.Focus(FocusState.Programmatic);
        }
        catch (AuthException ex) when (ex.Kind == AuthErrorKind.TooSoon)
        {
            // Syncs the local countdown to the server's retry delay, or 60 seconds if none is
            // given, and also shows the wait message.
            StartResendCooldown(ex.RetryAfterSeconds ?? 60);
            _otpErrorText.Text = FormatAuthError(ex);
        }
        catch (AuthException ex)
        {
            _otpErrorText.Text = FormatAuthError(ex);
        }
        finally
        {
            // Clearing the flag before redrawing lets the button show the countdown or "Resend
            // code" again instead of "Sending...".
            _isResendingCode = false;
            UpdateResendUi();
        }
    }

    /// <summary>
    /// On success it raises SignedIn and moves to the microphone or speaking step. Errors keep the
    /// user on this step, except a device-limit error that carries challenge data, which opens the
    /// eviction panel.
    /// </summary>
    private async Task VerifyCodeAsync()
    {
        var code = _otpBox.Text.Trim();
        _otpErrorText.Text = string.Empty;
        if (string.IsNullOrEmpty(code))
        {
            _otpErrorText.Text = T("Enter the verification code.", "请输入验证码。");
            return;
        }

        _verifyButton.IsEnabled = false;
        try
        {
            _pendingCode = code;
            await _authService.VerifyCodeAsync(_pendingEmail, code);
            SignedIn?.Invoke(this, EventArgs.Empty);
            ShowStep(_hasMicPermission() ? OnboardingStep.FirstTrySpeak : OnboardingStep.MicrophonePermission);
        }
        catch (AuthException ex) when (ex.Kind == AuthErrorKind.DeviceLimitExceeded && ex.DeviceLimit is not null)
        {
            // A DeviceLimitExceeded error without challenge data falls through to the generic
            // handler below and only shows a message.
            PresentDeviceLimit(ex.DeviceLimit);
        }
        catch (AuthException ex) when (ex.Kind == AuthErrorKind.Expired)
        {
            // An expired code clears the cooldown so the resend button is enabled at once.
            _otpBox.Text = string.Empty;
            _resendCooldown.Clear();
            _resendTimer.Stop();
            UpdateResendUi();
            _otpErrorText.Text = FormatAuthError(ex);
        }
        catch (AuthException ex) when (ex.Kind == AuthErrorKind.WrongCode)
        {
            // A wrong code clears the box but keeps the cooldown running.
            _otpBox.Text = string.Empty;
            _otpErrorText.Text = FormatAuthError(ex);
        }
        catch (AuthException ex)
        {
            _otpErrorText.Text = FormatAuthError(ex);
        }
        finally
        {
            _verifyButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Rebuilds the device list from scratch for each challenge, dropping any earlier selection, so
    /// a second challenge after a failed eviction starts clean.
    /// </summary>
    private void PresentDeviceLimit(DeviceLimitChallenge challenge)
    {
        _activeChallenge = challenge;
        _selectedReplaceIds.Clear();
        _deviceListStack.Children.Clear();
        _deviceLimitErrorText.Text = string.Empty;
        _deviceLimitHintText.Text = string.Format(
            T("Select at least {0} existing device(s) to sign out (limit: {1}).", "请至少选择 {0} 台旧设备退出，当前账户最多 {1} 台。"),
            challenge.RequiredRemovals,
            challenge.Limit);

        foreach (var device in challenge.Devices)
        {
            // The current device's box is disabled, so this device can never be chosen for
            // sign-out.
            var checkBox = new CheckBox
            {
                Content = $"{device.Name} ({device.Platform})",
                IsEnabled = !device.Current,
            };
            AutomationProperties.SetAutomationId(checkBox, $"DeviceLimitItem_{device.Id}");
            // Each handler captures its own device, because a foreach loop variable is fresh on
            // every iteration.
            checkBox.Checked += (_, _) =>
            {
                _selectedReplaceIds.Add(device.Id);
                UpdateDeviceLimitButton();
            };
            checkBox.Unchecked += (_, _) =>
            {
                _selectedReplaceIds.Remove(device.Id);
                UpdateDeviceLimitButton();
            };
            _deviceListStack.Children.Add(checkBox);
        }

        UpdateDeviceLimitButton();
        ShowStep(OnboardingStep.DeviceLimitEviction);
    }

    private void UpdateDeviceLimitButton()
    {
        // Comparing with true turns a null challenge into a disabled button.
        _deviceLimitConfirmButton.IsEnabled = _activeChallenge?.CanSubmit(_selectedReplaceIds) == true;
    }

    /// <summary>
    /// Repeats verification with the stored email and code plus the selected ids. If the server
    /// still reports the limit, a new challenge replaces the old one.
    /// </summary>
    private async Task ConfirmDeviceEvictionAsync()
    {
        if (_activeChallenge is null || !_activeChallenge.CanSubmit(_selectedReplaceIds))
        {
            return;
        }

        _deviceLimitConfirmButton.IsEnabled = false;
        _deviceLimitErrorText.Text = string.Empty;
        try
        {
            await _authService.VerifyCodeAsync(_pendingEmail, _pendingCode, _selectedReplaceIds.ToList());
            SignedIn?.Invoke(this, EventArgs.Empty);
            ShowStep(_hasMicPermission() ? OnboardingStep.FirstTrySpeak : OnboardingStep.MicrophonePermission);
        }
        catch (AuthException ex) when (ex.Kind == AuthErrorKind.DeviceLimitExceeded && ex.DeviceLimit is not null)
        {
            PresentDeviceLimit(ex.DeviceLimit);
        }
        catch (AuthException ex)
        {
            _deviceLimitErrorText.Text = FormatAuthError(ex);
            // The selection is unchanged after a failure, so the button is re-enabled as long as
            // the challenge still accepts it.
            UpdateDeviceLimitButton();
        }
    }

    /// <summary>
    /// Maps each error kind to a message; TooSoon without a retry delay shows 60 seconds, and
    /// unlisted kinds get the generic unavailable text.
    /// </summary>
    private string FormatAuthError(AuthException ex) => ex.Kind switch
    {
        AuthErrorKind.TooSoon => string.Format(T("Please wait {0}s before retrying.", "操作太频繁，请 {0} 秒后再试。"), ex.RetryAfterSeconds ?? 60),
        AuthErrorKind.WrongCode => T("Incorrect verification code.", "验证码不正确。"),
        AuthErrorKind.Expired => T("Verification code expired. Request a new one.", "验证码已过期，请重新发送。"),
        AuthErrorKind.BadEmail => T("Invalid email address.", "邮箱格式不正确。"),
        AuthErrorKind.Offline => T("No internet connection.", "当前未连接网络。"),
        _ => T("Sign-in service temporarily unavailable.", "服务暂时不可用，请稍后再试。"),
    };

    /// <summary>
    /// Returns the Chinese text when IsChineseUi is set, otherwise the English text.
    /// </summary>
    private string T(string en, string zh) => IsChineseUi ? zh : en;

    private static TextBlock CreateHeading(string text) => new()
    {
        Text = text,
        FontSize = 22,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        TextWrapping = TextWrapping.Wrap,
    };

    private static TextBlock CreateSubtext(string text) => new()
    {
        Text = text,
        FontSize = 14,
        Opacity = 0.78,
        TextWrapping = TextWrapping.Wrap,
    };

    private static TextBlock CreateErrorText() => new()
    {
        FontSize = 13,
        Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xD1, 0x34, 0x38)),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Every primary action gets the brand yellow and navy colours plus an automation id, so UI
    /// automation can find each button by a stable name.
    /// </summary>
    private static Button CreateBrandPrimaryButton(string text, string automationId)
    {
        var button = new Button
        {
            Content = text,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(ShellUi.Yellow),
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ShellUi.Navy),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        };
        AutomationProperties.SetAutomationId(button, automationId);
        return button;
    }
}
