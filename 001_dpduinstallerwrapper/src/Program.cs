/*
 * Looks in one fixed install directory for the first file whose name begins with a set prefix and,
 * if one exists, starts it with the /S argument and waits for it to finish; without a match,
 * nothing runs.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;

namespace dpdu_installer_wrapper
{
    class Program
    {
        /// <summary>
        /// Ends with a backslash because the file name is appended to it by plain string
        /// concatenation.
        /// </summary>
        static string filePath = @"C:\Program Files (x86)\Drew Technologies, Inc\J2534\CarDAQ Plus 4\";
        static string installerStartString = "opus_dpdu_driver_";

        static void Main(string[] args)
        {
            // Find the file in the directory whose name starts with the installer prefix
            string dpduInstallerName = GetDpduInstallerName();
            if (dpduInstallerName != null)
            {
                // Run it silently!
                var run_dpdu_installer = new Process()
                {
                    StartInfo = new ProcessStartInfo
                    {
                        UseShellExecute = true,
                        FileName = filePath + dpduInstallerName,
                        Arguments = "/S",
                        CreateNoWindow = false
                    }
                };
                run_dpdu_installer.Start();
                // Blocking here keeps the wrapper running until the installer exits, so the
                // wrapper's own exit marks completion.
                run_dpdu_installer.WaitForExit();
            }
        }

        private static string GetDpduInstallerName()
        {
            DirectoryInfo info = new DirectoryInfo(filePath);
            // Compares only file names, case-sensitively; with several matches, the first one in
            // GetFiles order is returned.
            return info.GetFiles().Select(fi => fi.Name).FirstOrDefault(name => name.StartsWith(installerStartString));
        }

    }
}
