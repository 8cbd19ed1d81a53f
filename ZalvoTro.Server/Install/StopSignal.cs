using System.Threading;

namespace ZalvoTro.Server.Install;

/// <summary>
/// How a running server is asked to stop: an auto-reset event named for the
/// installation the process was started from, so the server can shut down
/// cleanly instead of being killed.
/// </summary>
public static class StopSignal
{
    public static string Name(string folder) => "Global\\ZalvoTro-Server-Stop-" + InstallStep.FolderKey(folder);

    /// <summary>Listens for the named event until disposed; <paramref name="stop"/> runs on a ThreadPool thread.</summary>
    public static IDisposable Listen(string folder, Action stop)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new CancellationTokenSource();
        }

        var handle = new EventWaitHandle(false, EventResetMode.AutoReset, Name(folder));
        var registration = ThreadPool.RegisterWaitForSingleObject(handle, (_, _) => stop(), null, Timeout.Infinite, true);
        return new Listener(handle, registration);
    }

    /// <summary>Sets the event if a server from this installation is running; false if none is.</summary>
    public static bool Send(string folder)
    {
        if (!OperatingSystem.IsWindows() || !EventWaitHandle.TryOpenExisting(Name(folder), out var handle))
        {
            return false;
        }

        using (handle)
        {
            handle.Set();
        }

        return true;
    }

    private sealed class Listener(EventWaitHandle handle, RegisteredWaitHandle registration) : IDisposable
    {
        public void Dispose()
        {
            registration.Unregister(null);
            handle.Dispose();
        }
    }
}
