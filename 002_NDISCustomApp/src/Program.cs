/*
 * Moves the pass-thru device to a fixed serial port and can restart the machine afterwards. Main
 * stops early when the registry already shows a port above 20. Otherwise it sets a wallpaper,
 * kills LoaderApplication processes, starts stopping a service, and opens and closes the J2534
 * device with retries. The registry is rewritten only when it does not already name the target
 * port, and a restart follows only for a REBOOT argument.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using J2534Lib.Log;

namespace NDISCustomApp
{
    internal class Program
    {

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo", CharSet = CharSet.Auto)]
        static extern int SystemParametersInfo(int uAction, int uParam, string lpvParam, int fuWinIni);

        private const int SPI_SETDESKWALLPAPER = 20;
        private const int SPIF_UPDATEINIFILE = 1;
        private const int SPIF_SENDWININICHANGE = 2;
        private const string BackgroundPathRebooting = @"C:\Program Files (x86)\Sample Devices, Inc\LoaderApplication\Images\DS_BG_Installation.jpg";

        static void Main(string[] args)
        {
            var comPortNumber = UpdateDeviceComPort.GetComPortNumber(UpdateDeviceComPort.MyDevice.CDPIV);
            // A return of 0 from a missing key or an unparsable name is not above 20, so setup
            // continues; after a successful update the port is 22, so a later run exits here.
            if (comPortNumber > 20)
            {
                Logger.LogInfo($@"COM port already > 20 ({comPortNumber}), exiting NDISCustomApp");
                return;
            }
            SetBackgroundRebooting();

            // shut down any windows
            foreach (Process p in Process.GetProcessesByName("LoaderApplication"))
            {
                p.Kill();
            }

            // Start does not wait for net.exe, so the service may still be stopping when the
            // device open attempts begin.
            Process p1 = new Process {StartInfo = {
                WorkingDirectory = @"C:\Windows\System",
                FileName = "net.exe",
                Arguments = @"stop DTDeviceComms",
                CreateNoWindow = true,
                Verb = "runas"
            }};
            p1.Start();

            J2534PassthruOpen(16);

            // Update assumes the device key exists; CheckIfUpdateRequired returns false when it is
            // missing, so this check also guards that call.
            if (UpdateDeviceComPort.CheckIfUpdateRequired(UpdateDeviceComPort.MyDevice.CDPIV, UpdateDeviceComPort.newPort))
            {
                UpdateDeviceComPort.Update(UpdateDeviceComPort.MyDevice.CDPIV, UpdateDeviceComPort.newPort);
            }

            if (args.Any(x => x.ToUpper() == "REBOOT") )
            {
                RebootKit();
            }
        }

        public static void SetBackgroundRebooting()
        {
            if (File.Exists(BackgroundPathRebooting))
            {
                // Without the image file the wallpaper is left unchanged; the flags save the
                // change to the user profile and broadcast it.
                SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, BackgroundPathRebooting, SPIF_UPDATEINIFILE | SPIF_SENDWININICHANGE);
            }
        }

        private static void RebootKit()
        {
            Logger.LogInfo("Restarting kit...");
            Logger.LogInfo("---------------------------------------------------------------");
            Process p = new Process {StartInfo = {
                WorkingDirectory = @"C:\Windows\System",
                FileName = "shutdown.exe",
                Arguments = @"/r /f /t 0",
                CreateNoWindow = true,
                Verb = "runas"
            }};
            p.Start();
        }
        #region UTILS
        static void J2534PassthruOpen(int retries)
        {
            bool opened = false;
            string passThruDeviceName = "CarDAQ-Plus 4";
            J2534Lib.J2534DeviceAccess passThruDeviceAccess = new J2534Lib.J2534DeviceAccess();

            // The loop ends at the first attempt that reports the device open; starting i at 1
            // means 16 retries allow at most 15 attempts.
            for (int i = 1; (i < retries) && (!opened); i++)
            {
                try
                {
                    J2534Lib.Log.Logger.LogInfo("Attempting PT Open on device");
                    passThruDeviceAccess.OpenJ2534Device(true, passThruDeviceName);
                    opened = passThruDeviceAccess.J2534Device.isOpen;
                    J2534Lib.Log.Logger.LogInfo("Attempting PT Close on device (1)");
                    passThruDeviceAccess.CloseJ2534Device();
                    if (!opened)
                    {
                        // The wait grows by 500 ms per failed attempt and caps at 5000: attempt 1
                        // waits 500 ms, attempt 10 and later wait 5000 ms.
                        int ms = Math.Min(5000, 500 * i);
                        J2534Lib.Log.Logger.LogInfo("Sleeping for {0} ms", ms);
                        System.Threading.Thread.Sleep(ms);     // to let the system catch up
                    }
                }
                catch (Exception ex)
                {
                    J2534Lib.Log.Logger.LogError(ex, "Error attempting PTOpen number {0}", i);
                }
                finally
                {
                    passThruDeviceAccess.CloseJ2534Device();
                }
            }
        }
        #endregion
    }
}
