using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

namespace Fendania.Overlay;

/// <summary>
/// The small always-on-top WinUI window the overlays show in: fixed size, centred on the work area, out of
/// Alt+Tab; closing it only hides it until its owner closes it for good.
/// </summary>
internal sealed class FloatingWindow : Window
{
    private bool _closeForGood;

    public FloatingWindow(int width, int height)
    {
        Title = "Fendania";
        SystemBackdrop = new DesktopAcrylicBackdrop();
        var presenter = OverlappedPresenter.Create();
        presenter.IsAlwaysOnTop = true;
        presenter.IsResizable = false;
        presenter.IsMaximizable = false;
        presenter.IsMinimizable = false;
        AppWindow.SetPresenter(presenter);
        AppWindow.IsShownInSwitchers = false;
        AppWindow.Resize(new SizeInt32(width, height));
        AppWindow.Closing += (_, args) =>
        {
            if (_closeForGood) return;
            args.Cancel = true;
            AppWindow.Hide();
        };
    }

    /// <summary>Shows the window centred without taking the focus from the app the user is in.</summary>
    public void ShowCentered()
    {
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        AppWindow.Move(new PointInt32(
            area.X + (area.Width - AppWindow.Size.Width) / 2,
            area.Y + (area.Height - AppWindow.Size.Height) / 2));
        AppWindow.Show(false);
    }

    public void CloseForGood()
    {
        _closeForGood = true;
        Close();
    }
}
