/*
 * Shows a modal update prompt with the new version and its notes. Update now keeps the dialog open
 * while WindowsAppUpdater downloads the installer, with progress shown in a bar, and then launches
 * the silent upgrade and restart. One CancellationTokenSource lives for the whole ShowAsync call;
 * closing the dialog cancels it, which ends the download without an error message.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Fendania.App.Shell;
using Fendania.Core.Localization;
using Fendania.Core.Updates;

namespace Fendania.App;

/// <summary>
/// "Update available": the new version and its notes. Update now downloads the installer with progress, runs it
/// silently and restarts the app (<c>onRestarted</c> closes this one); closing the dialog stops the download.
/// </summary>
internal static class UpdateDialog
{
    public static async Task ShowAsync(
        XamlRoot xamlRoot,
        ElementTheme theme,
        UiLanguage language,
        AppUpdateCheckResult result,
        Action onRestarted)
    {
        var body = new StackPanel { Spacing = 8, MinWidth = 360 };
        body.Children.Add(ShellUi.Body(string.Format(
            I18n.L(language, "Fendania v{0} is available.", "Fendania v{0} 已发布。"), result.VersionName)));
        // A null Notes list adds no bullets.
        foreach (var note in result.Notes ?? [])
        {
            body.Children.Add(ShellUi.Body("• " + note));
        }
        var bar = new ProgressBar { Minimum = 0, Maximum = 1, Visibility = Visibility.Collapsed };
        AutomationProperties.SetAutomationId(bar, "UpdateDownloadProgress");
        var status = new TextBlock { FontSize = ShellUi.CaptionSize, TextWrapping = TextWrapping.Wrap };
        body.Children.Add(bar);
        body.Children.Add(status);

        // An empty CloseButtonText hides the close button, so a mandatory update offers only
        // Update now.
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = theme,
            Title = I18n.L(language, "Update available", "发现新版本"),
            Content = new ScrollViewer { Content = body, MaxHeight = 360 },
            PrimaryButtonText = I18n.L(language, "Update now", "立即更新"),
            CloseButtonText = result.IsMandatory ? string.Empty : I18n.L(language, "Later", "稍后"),
            DefaultButton = ContentDialogButton.Primary,
        };
        // Disposed when ShowAsync returns, which happens after the dialog has closed.
        using var download = new CancellationTokenSource();
        dialog.Closed += (_, _) => download.Cancel();
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The dialog stays open while the installer downloads.
            args.Cancel = true;
            // The deferral makes the dialog wait for this async handler; it is completed in
            // finally on every path.
            var deferral = args.GetDeferral();
            dialog.IsPrimaryButtonEnabled = false;
            bar.Visibility = Visibility.Visible;
            bar.IsIndeterminate = true;
            status.Text = I18n.L(language, "Downloading the update...", "正在下载更新…");
            try
            {
                var progress = new Progress<(long bytesReceived, long totalBytes)>(p =>
                {
                    // An unknown total (zero or less) keeps the bar indeterminate. For example,
                    // 5,000,000 of 20,000,000 bytes sets the value to 0.25 on the 0 to 1 range.
                    bar.IsIndeterminate = p.totalBytes <= 0;
                    if (p.totalBytes > 0) bar.Value = (double)p.bytesReceived / p.totalBytes;
                });
                var installer = await WindowsAppUpdater.DownloadInstallerAsync(
                    result.DownloadUri!,
                    WindowsAppUpdater.GetInstallerCachePath(result.Build ?? string.Empty),
                    result.Sha256,
                    progress: progress,
                    cancellationToken: download.Token);
                status.Text = I18n.L(language, "Installing, Fendania will restart...", "正在安装，Fendania 将自动重启…");
                WindowsAppUpdater.LaunchSilentUpgradeAndRestart(installer, Environment.ProcessPath!, onRestarted);
            }
            catch (OperationCanceledException)
            {
                // closed while downloading
            }
            catch (Exception error)
            {
                ShellUi.LogFailure("update-download", error);
                bar.Visibility = Visibility.Collapsed;
                status.Text = I18n.L(language, "The update could not be installed. Please try again later.", "更新没能完成，请稍后再试。");
                // The primary button is re-enabled so the user can try the download again from the
                // same dialog.
                dialog.IsPrimaryButtonEnabled = true;
            }
            finally
            {
                deferral.Complete();
            }
        };
        await dialog.ShowAsync();
    }
}
