// Stand-in for two members that .NET Framework 4.8 lacks and the Polyfill package does not bring:
// TcpListener.AcceptTcpClientAsync(CancellationToken) and Application.SetHighDpiMode(HighDpiMode).
using System.Net.Sockets;

namespace System.Windows.Forms;

/// <summary>The DPI modes of newer Windows Forms.</summary>
public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

public static class Net48Members
{
    extension(Application)
    {
        /// <summary>On net48 the DPI mode comes from the app config: this stand-in sets nothing.</summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }

    /// <summary>Accepts one connection; cancelling the token ends the wait with OperationCanceledException.</summary>
    public static async Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken ct)
    {
        var accept = listener.AcceptTcpClientAsync();
        if (accept != await Task.WhenAny(accept, Task.Delay(Timeout.Infinite, ct)))
        {
            // A connection accepted after the cancel is closed, not leaked.
            _ = accept.ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion) t.Result.Close(); });
            ct.ThrowIfCancellationRequested();
        }
        return await accept;
    }
}
