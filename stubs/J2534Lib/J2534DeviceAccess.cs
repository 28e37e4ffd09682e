// Stand-in for the J2534 pass-thru device, which is not rebuilt here: no device is driven. A
// device counts as attached when HKLM\SOFTWARE\PassThruSupport.04.04, where J2534 interfaces are
// registered on Windows, has a subkey whose string value Name equals the name asked for.
using System.Linq;
using Microsoft.Win32;

namespace J2534Lib
{
    public class J2534Device
    {
        public bool isOpen;
    }

    public class J2534DeviceAccess
    {
        public J2534Device J2534Device = new J2534Device();

        // The stand-in does not use the first argument.
        public void OpenJ2534Device(bool unused, string name)
        {
            using (var interfaces = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PassThruSupport.04.04"))
            {
                J2534Device.isOpen = interfaces != null && interfaces.GetSubKeyNames()
                    .Any(k => { using (var key = interfaces.OpenSubKey(k)) return key?.GetValue("Name") as string == name; });
            }
        }

        public void CloseJ2534Device()
        {
            J2534Device.isOpen = false;
        }
    }
}
