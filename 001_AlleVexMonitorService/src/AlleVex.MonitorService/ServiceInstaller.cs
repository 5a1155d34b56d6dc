/*
 * Installs and removes the Windows service by running sc.exe with each argument passed separately,
 * then logging and echoing its combined output. Install and Uninstall both stop and delete the
 * legacy service name first and then work on the current name. Only the last sc.exe call decides
 * the exit code they return.
 */
using System.Diagnostics;

namespace AlleVex.MonitorService;

// Registers the running executable as the Windows service through sc.exe. Each method returns sc.exe's exit code.
internal static class ServiceInstaller
{
    public static int Install()
    {
        // The legacy removal's exit code is ignored, so a machine that never had the old service
        // still installs.
        RemoveService(Program.LegacyServiceName);
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("The service executable path is unknown.");
        return RunSc("create", Program.ServiceName, "binPath=", $"\"{exe}\"", "start=", "auto", "DisplayName=", Program.DisplayName);
    }

    public static int Uninstall()
    {
        RemoveService(Program.LegacyServiceName);
        return RemoveService(Program.ServiceName);
    }

    private static int RemoveService(string name)
    {
        // The stop result is ignored, so delete runs even when the service was already stopped or
        // absent.
        RunSc("stop", name);
        return RunSc("delete", name);
    }

    private static int RunSc(params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("sc.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("sc.exe did not start.");
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        Program.SafeLog($"sc.exe {string.Join(" ", arguments)} -> exit {process.ExitCode}: {output.Trim()}");
        Console.WriteLine(output.Trim());
        return process.ExitCode;
    }
}
