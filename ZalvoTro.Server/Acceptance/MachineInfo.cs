/*
 * builds a snapshot of the host (name, CPU name, core count, memory, OS text) in one immutable
 * record, filled only through Current
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ZalvoTro.Server.Acceptance;

public sealed record MachineInfo(string Name, string Cpu, int Cores, double MemoryGb, string Os)//the machine the test ran on, so reports are comparable
{
    public static MachineInfo Current()
    {
        // memory is the GC's total available bytes in GiB, rounded to one decimal, e.g.
        // 17179869184 bytes gives 16.0
        return new MachineInfo(
            Name: Environment.MachineName,
            Cpu: CpuName(),
            Cores: Environment.ProcessorCount,
            MemoryGb: Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024.0 / 1024.0 / 1024.0, 1),
            Os: RuntimeInformation.OSDescription);
    }

    static string CpuName()
    {
        // the registry is read only on Windows, elsewhere the environment variable is used
        // directly
        if (OperatingSystem.IsWindows())
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            string? value = key?.GetValue("ProcessorNameString") as string;
            // a missing or whitespace-only registry value falls through to the environment
            // variable
            if (value != null && value.Trim().Length > 0)
                return value.Trim();
        }

        // empty string rather than null when the variable is unset
        return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "";
    }
}
