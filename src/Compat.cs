/*
 * Members that the sources call and that net48 and Polyfill lack: ApplicationConfiguration, which
 * the SDK generates only for .NET 6 and later, double.IsFinite and a cancellable AcceptTcpClientAsync.
 */
using System.Net.Sockets;

namespace Pilot;

static class ApplicationConfiguration
{
    /// <summary>The same settings the generated Initialize applies.</summary>
    public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
}

static class CompatExtensions
{
    /// <summary>double.IsFinite, which Jev.Parse and Rules call, arrived after net48.</summary>
    extension(double) { public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d); }

    /// <summary>Stopping the listener ends a pending accept, so cancellation stops it.</summary>
    public static async Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken ct)
    {
        using (ct.Register(listener.Stop)) try { return await listener.AcceptTcpClientAsync(); }
            catch (Exception) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
    }
}
