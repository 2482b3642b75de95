// Stand-in for WebView2's core (Microsoft.Web.WebView2.Core; Windows' browser runtime, a
// renderer), written from the program's calls in TarayiciDialog: CoreWebView2Environment
// .CreateAsync(null, dataDir); CoreWebView2.Navigate, .SourceChanged, .DownloadStarting,
// .ExecuteScriptAsync; DownloadStarting's DownloadOperation with StateChanged, State and
// ResultFilePath. There is no browser here: Navigate records the address and raises SourceChanged,
// no page is loaded or run, so no script has a result and no download starts.
namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment() { }

    /// Completes at once; the browser folder and the user-data folder are not used by the stand-in.
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
        Task.FromResult(new CoreWebView2Environment());
}

public sealed class CoreWebView2
{
    internal CoreWebView2() { }

    /// The address of the last Navigate.
    internal Uri? Kaynak { get; private set; }

    public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;

    /// Raised by a browser when a download begins; with no pages here, nothing is ever downloaded.
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting
    {
        add { }
        remove { }
    }

    /// Takes an absolute address, as the runtime does, records it and raises SourceChanged.
    public void Navigate(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var adres))
            throw new ArgumentException("The address is not an absolute URI: " + uri, nameof(uri));
        bool yeni = Kaynak != adres;
        Kaynak = adres;
        if (yeni) SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
        Gitti?.Invoke();
    }

    internal event Action? Gitti;

    /// The JSON of the script's result; no page runs scripts here, so it is always "null".
    public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");
}

public sealed class CoreWebView2SourceChangedEventArgs : EventArgs
{
    internal CoreWebView2SourceChangedEventArgs() { }
}

public sealed class CoreWebView2InitializationCompletedEventArgs : EventArgs
{
    internal CoreWebView2InitializationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;

    public bool IsSuccess { get; }
}

public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
{
    internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation downloadOperation) => DownloadOperation = downloadOperation;

    public CoreWebView2DownloadOperation DownloadOperation { get; }
}

public sealed class CoreWebView2DownloadOperation
{
    internal CoreWebView2DownloadOperation(string resultFilePath) => ResultFilePath = resultFilePath;

    /// Raised by a browser as a download moves on; no download runs here.
    public event EventHandler<object>? StateChanged
    {
        add { }
        remove { }
    }

    public CoreWebView2DownloadState State { get; } = CoreWebView2DownloadState.InProgress;

    public string ResultFilePath { get; }
}

public enum CoreWebView2DownloadState
{
    InProgress,
    Interrupted,
    Completed,
}
