/*
 * Reads and rewrites the serial port assigned to a USB device in the machine registry. Each method
 * builds the same path, using the enum value as the product ID, and uses the first instance subkey
 * under it. GetComPortNumber parses the port from FriendlyName, and CheckIfUpdateRequired tests
 * whether FriendlyName names a given port. Update writes FriendlyName and PortName and marks the
 * port as taken in the COM Name Arbiter database. Update does no null check on the device key, so
 * callers run CheckIfUpdateRequired first.
 */
using System;
using Microsoft.Win32;
using J2534Lib.Log;

namespace NDISCustomApp
{
    class UpdateDeviceComPort
    {
        /// <summary>
        /// Main's early exit tests for ports above 20, which this value satisfies after an update.
        /// </summary>
        public const int newPort = 22;

        public enum MyDevice
        {
            GDP3 = 1014,
            CDPIV = 1016,
        };

        public static uint GetComPortNumber(MyDevice myDevice)
        {
            Logger.LogInfo("BootloaderUpdater: Checking COM port number to see if NDIS was already installed");

            string registryPath = $@"SYSTEM\CurrentControlSet\Enum\USB\VID_18E1&PID_{(int)myDevice}&MI_04";
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(registryPath);
            if (registryKey == null)
            {
                Logger.LogInfo($@"BootloaderUpdater: Error reading {registryPath}, returning 0 for comPort");
                return 0;
            }
            string[] registrySubkeys = registryKey.GetSubKeyNames();
            // Only the first instance subkey is read; other instances of the same device are
            // ignored.
            var subKey = registryKey.OpenSubKey(registrySubkeys[0], true);
            var friendlyName = (string)subKey.GetValue("FriendlyName");
            subKey.Close();
            registryKey.Close();
            uint comPort = 0;
            try
            {
                // For "DT Msg. Interface (COM22)" the split gives "22)", and dropping the last
                // character leaves 22; a null name, a missing COM or non-digits all land in the
                // catch and yield 0.
                var parts = friendlyName.Split(new[] { "COM" }, StringSplitOptions.None);
                comPort = Convert.ToUInt32(parts[1].Substring(0, parts[1].Length - 1));
                Logger.LogInfo($@"BootloaderUpdater: found COM port {comPort}");
                return comPort;
            }
            catch
            {
                Logger.LogInfo("BootloaderUpdater: Error parsing FriendlyName, returning 0 for comPort");
                return 0;
            }
        }

        // returns TRUE if comPort is NOT currently assigned to the passthru device, FALSE when
        // the device key is missing, as there is nothing to update
        public static bool CheckIfUpdateRequired(MyDevice myDevice, int comPort = newPort)
        {
            string registryPath = $@"SYSTEM\CurrentControlSet\Enum\USB\VID_18E1&PID_{(int)myDevice}&MI_04";

            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(registryPath);
            if (registryKey == null)
            {
                Logger.LogInfo($@"BootloaderUpdater: Error reading {registryPath}, no update");
                return false;
            }
            string[] registrySubkeys = registryKey.GetSubKeyNames();

            var subKey = registryKey.OpenSubKey(registrySubkeys[0], true);
            var friendlyName = (string)subKey.GetValue("FriendlyName");
            subKey.Close();
            registryKey.Close();

            Logger.LogInfo($@"BootloaderUpdater: Checking {registryPath} for COM port {comPort}");
            if (!friendlyName.Contains($"COM{comPort}"))     // just barely close enough
            {
                Logger.LogInfo($@"BootloaderUpdater: COM port {comPort} not found");
                return true;
            }
            Logger.LogInfo($@"BootloaderUpdater: COM port {comPort} found");
            return false;
        }

        public static void Update(MyDevice myDevice, int comPort = newPort)
        {
            string registryPath = $@"SYSTEM\CurrentControlSet\Enum\USB\VID_18E1&PID_{(int)myDevice}&MI_04";

            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(registryPath);
            string[] registrySubkeys = registryKey.GetSubKeyNames();

            var subKey = registryKey.OpenSubKey(registrySubkeys[0], true);
            // The name format matches what GetComPortNumber parses: text, then COM and digits,
            // then one closing parenthesis.
            subKey.SetValue("FriendlyName", $"DT Msg. Interface (COM{comPort})");

            var subSubKey = subKey.OpenSubKey("Device Parameters", true);
            subSubKey.SetValue("PortName", $"COM{comPort}");

            // Opened writable because the updated bitmap is written back below.
            RegistryKey comNameArbiterKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\COM Name Arbiter", true);

            // The byte array is modified in place and written back whole with SetValue.
            var comDB = (byte[])comNameArbiterKey.GetValue("ComDB");
            // ComDB holds one bit per port, lowest bit first: port 22 gives offset 2, bitLoc 5,
            // mask 0x20.
            int offset = (comPort - 1) / 8;
            int bitLoc = (comPort - 1) % 8;
            comDB[offset] |= (byte)(1 << bitLoc);
            comNameArbiterKey.SetValue("ComDB", comDB);
            comNameArbiterKey.Close();
            subSubKey.Close();
            subKey.Close();
            registryKey.Close();

            Logger.LogInfo($@"BootloaderUpdater: Updated {registryPath} to COM port {comPort}");

            try
            {
                // Any failure deleting the file, including a missing folder, is ignored and does
                // not undo the registry changes.
                System.IO.File.Delete(@"C:\temp\DTDeviceComms\config.ini");
            }
            catch { }
        }
    }
}
