/*
 * Checks whether the process holds the Administrator role, and relaunches the same executable
 * through the runas verb. RestartElevated returns false if the launch throws, and it leaves the
 * current process running.
 */
using System.Diagnostics;
using System.Security.Principal;

namespace KaptionCleaner.Services;

public static class ElevationService
{
    public static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
    public static bool RestartElevated()
    {
        try
        {
            var path = Environment.ProcessPath!;
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas" });
            return true;
        }
        catch { return false; }
    }
}
