using System.Runtime.InteropServices;

namespace ZalvoTro.Server;

/// <summary>The startup report: one small file a start, saying what started and whether it is ready.</summary>
public static class Readiness
{
    public static void WriteStartupReport(string folder, bool systemReady)
    {
        Directory.CreateDirectory(folder);
        var now = DateTime.Now;
        File.WriteAllLines(Path.Combine(folder, $"startup-{now:yyyyMMdd-HHmmss}.txt"),
        [
            $"Started: {now:yyyy-MM-dd HH:mm:ss}",
            $"Version: {Signaling.SignalingSession.ServerVersion}",
            $"Machine: {Environment.MachineName} ({RuntimeInformation.OSDescription}, {Environment.ProcessorCount} cores)",
            $"Process: {Environment.ProcessId} {string.Join(' ', Environment.GetCommandLineArgs().Skip(1))}",
            $"Ready: {(systemReady ? "yes" : "no")}",
        ]);
    }
}
