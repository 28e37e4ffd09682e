/*
 * Looks in a fixed folder for the first file whose name starts with a set prefix. If it finds one,
 * it runs that file through the shell with /S and waits for it to finish. If it finds none, it
 * does nothing.
 */
using System.IO;
using System.Linq;

namespace dpdu_installer_wrapper
{
    class Program
    {
        /// <summary>
        /// Keep the trailing backslash, because Main appends a bare file name directly to this
        /// path.
        /// </summary>
        private static string filePath = "C:\\Program Files (x86)\\Drew Technologies, Inc\\J2534\\CarDAQ Plus 4\\";
        private static string installerStartString = "opus_ssm3_driver_";

        static void Main(string[] args)
        {
            var ssm3InstallerExe = GetSsm3InstallerName();

            if (ssm3InstallerExe != null)
            {
                System.Diagnostics.Process proc = new System.Diagnostics.Process
                {
                    StartInfo =
                    {
                        UseShellExecute = true,
                        FileName = filePath + ssm3InstallerExe,
                        Arguments = "/S",
                        CreateNoWindow = false
                    }
                };
                proc.Start();
                proc.WaitForExit();
            }
        }

        static string GetSsm3InstallerName()
        {
            var d = new DirectoryInfo(filePath);
            // If several files match, the one picked can vary, since GetFiles returns files in no
            // guaranteed order. If the folder is missing, this throws.
            return d.GetFiles().Select(fi => fi.Name).FirstOrDefault(name => name.StartsWith(installerStartString));
        }
    }
}
