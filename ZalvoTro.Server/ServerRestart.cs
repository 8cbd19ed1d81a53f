using System.Diagnostics;

namespace ZalvoTro.Server;

/// <summary>
/// Starting the server again. A new process is started from the same executable
/// with this one's arguments and process id, and waits for this one to finish
/// exiting before it goes on.
/// </summary>
public static class ServerRestart
{
    public const string WaitArgument = "--restart-after";

    /// <summary>
    /// Waits out the previous process, if this one was started for a restart, and
    /// returns the arguments without the marker — a later Restart must not inherit it.
    /// </summary>
    public static string[] WaitForPrevious(string[] args)
    {
        int at = Array.IndexOf(args, WaitArgument);
        if (at < 0)
        {
            return args;
        }
        if (at + 1 < args.Length && int.TryParse(args[at + 1], out int process))
        {
            try
            {
                using var previous = Process.GetProcessById(process);
                previous.WaitForExit(TimeSpan.FromSeconds(30));
            }
            catch (ArgumentException) { /* it has already gone */ }
        }
        return args[..at].Concat(args[Math.Min(args.Length, at + 2)..]).ToArray();
    }

    /// <summary>
    /// What the next process is started with: this one's arguments, minus any
    /// restart marker left by an earlier one, with a new one for this process.
    /// </summary>
    public static string[] NextArguments(string[] originalArgs, int processId)
    {
        return [.. WithoutMarker(originalArgs), WaitArgument, processId.ToString()];
    }

    /// <summary>The same arguments with no restart marker.</summary>
    private static string[] WithoutMarker(string[] args)
    {
        int at = Array.IndexOf(args, WaitArgument);
        return at < 0 ? args : args[..at].Concat(args[Math.Min(args.Length, at + 2)..]).ToArray();
    }

    /// <summary>
    /// Launches the new process and asks this application to stop rather than
    /// killing the process outright.
    /// </summary>
    public static void Start(string[] originalArgs, Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime)
    {
        var start = new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = false,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        foreach (string argument in NextArguments(originalArgs, Environment.ProcessId))
        {
            start.ArgumentList.Add(argument);
        }
        Process.Start(start);
        lifetime.StopApplication();
    }
}
