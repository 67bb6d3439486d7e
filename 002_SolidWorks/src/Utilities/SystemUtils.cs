using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;

namespace Utilities
{
    public static class SystemUtils
    {
        /// <summary>
        /// The address of the first network interface that is up and has one, or "".
        /// </summary>
        public static string GetMacAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .FirstOrDefault(address => address.Length > 0) ?? "";
        }

        /// <summary>
        /// A process started through the shell is not tied to this one, so it outlives the host.
        /// </summary>
        public static void ExecuteCommand(string path, string arguments, bool waitForExit, bool useShellExecute)
        {
            Logger.Log($"ExecuteCommand {path} {arguments}", LogLevel.Info);
            Process process = Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = useShellExecute });
            if (waitForExit)
            {
                process.WaitForExit();
            }
        }
    }
}
