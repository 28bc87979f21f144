/*
 * Provides helpers used around the credential prompts: a wrapper that lets a raw window handle act
 * as a dialog owner, dispatcher marshalling for prompt tasks, and forwarding to the client
 * diagnostic log.
 */
namespace Drive.Vpn.Windows.Tray;

internal sealed class Win32WindowHandle(nint handle) : System.Windows.Forms.IWin32Window
{
    public nint Handle { get; } = handle;
}

internal static class CredentialPromptDispatcher
{
    public static Task<T> RunAsync<T>(
        System.Windows.Threading.Dispatcher dispatcher,
        Func<Task<T>> prompt)
    {
        // InvokeAsync yields an operation whose Task wraps the prompt's own Task. Unwrap returns a
        // Task that completes when the prompt itself finishes on the dispatcher thread.
        return dispatcher.InvokeAsync(prompt).Task.Unwrap();
    }
}

internal static class DevelopmentLog
{
    public static void Write(string message)
    {
        ClientDiagnosticLog.Write(message);
    }

    public static void WriteException(string operation, Exception exception)
    {
        ClientDiagnosticLog.Write($"{operation} failed: {exception.GetType().Name}: {exception.Message}");
    }
}
