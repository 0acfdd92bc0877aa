/*
 * Starts WinUI on an STA thread and installs a dispatcher synchronization context, so that awaits
 * resume on the UI thread. It then creates the application object. On launch, the application
 * registers crash logging, merges the XAML control resources, and opens the main window. Launch
 * failures and unhandled exceptions are appended to a log file in the data directory. XAML type
 * metadata lookups are passed on to the controls' metadata provider.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace Fendania.App;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // COM wrappers have to be initialized before any WinRT object is created.
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            // Continuations that do not use ConfigureAwait(false) come back to the UI thread
            // through this context.
            var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            System.Threading.SynchronizationContext.SetSynchronizationContext(context);
            new FendaniaApplication();
        });
    }
}

public sealed class FendaniaApplication : Application, IXamlMetadataProvider
{
    private readonly XamlControlsXamlMetaDataProvider _provider = new();
    private MainWindow? _mainWindow;

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        UnhandledException += (_, e) =>
        {
            LogCrash("Application.UnhandledException", e.Exception);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            LogCrash("AppDomain.UnhandledException", e.ExceptionObject as Exception);
        };
        try
        {
            Resources.MergedDictionaries.Add(new XamlControlsResources());
            _mainWindow = new MainWindow();
            _mainWindow.Activate();
        }
        catch (Exception ex)
        {
            LogCrash("OnLaunched", ex);
            // Logs the exception, then rethrows it so that the launch failure still propagates.
            throw;
        }
    }

    private static void LogCrash(string stage, Exception? ex)
    {
        try
        {
            // The FENDANIA_WINDOWS_DATA_DIR variable overrides the default, which is a Fendania
            // folder under LocalApplicationData.
            var dataDir = Environment.GetEnvironmentVariable("FENDANIA_WINDOWS_DATA_DIR")
                ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fendania");
            System.IO.Directory.CreateDirectory(dataDir);
            var path = System.IO.Path.Combine(dataDir, "startup-crash.log");
            // Each entry is one appended line, prefixed with a UTC round-trip timestamp and the
            // stage. A null exception leaves the text after the stage empty.
            System.IO.File.AppendAllText(path, $"[{DateTimeOffset.UtcNow:O}] [{stage}] {ex}\n");
        }
        catch
        {
            // best effort only
        }
    }

    /// <summary>
    /// Passes XAML type lookups on to the controls' metadata provider.
    /// </summary>
    public IXamlType GetXamlType(Type type) => _provider.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => _provider.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => _provider.GetXmlnsDefinitions();
}
