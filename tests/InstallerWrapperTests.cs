/*
 * Checks that each installer wrapper exe finds an installer of its own kind in a fixed folder and
 * runs it silently. Each test places copies of stubs/standin.sh there under installer file names,
 * runs a wrapper through Parts.Run and compares the whole captured output, one line per program
 * started.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Tests
{
    public class InstallerWrapperTests : Parts
    {
        const string Folder = "/Program Files (x86)/Drew Technologies, Inc/J2534/CarDAQ Plus 4/";
        const string Dpdu = "001_dpduinstallerwrapper/bin/Debug/net48/dpdu_installer_wrapper.exe";
        const string Ssm3 = "003_dpduinstallerwrapper/bin/Debug/net48/ssm3_installer_wrapper.exe";

        readonly List<string> installed = new List<string>();

        public InstallerWrapperTests()
        {
            Directory.CreateDirectory(Folder);
        }

        void Install(params string[] names)
        {
            foreach (var name in names)
            {
                // File.Copy throws if the target exists, so Dispose must remove every copy before
                // the next test.
                File.Copy(Path.Combine(Root, "stubs/standin.sh"), Folder + name);
                installed.Add(Folder + name);
            }
        }

        [Fact]
        public void DpduWrapperRunsTheDpduInstallerSilentlyOnce()
        {
            Install("opus_dpdu_driver_2.1.exe");
            // Exactly one line ending in /S means a single silent run.
            Assert.Equal("opus_dpdu_driver_2.1.exe /S\n", Run(Dpdu, null));
        }

        [Fact]
        public void Ssm3WrapperRunsOnlyTheSsm3Installer()
        {
            Install("opus_dpdu_driver_2.1.exe", "opus_ssm3_driver_1.4.exe");
            Assert.Equal("opus_ssm3_driver_1.4.exe /S\n", Run(Ssm3, null));
        }

        [Fact]
        public void NothingRunsWithoutAMatchingInstaller()
        {
            Install("opus_ssm3_driver_1.4.exe");
            Assert.Equal("", Run(Dpdu, null));
        }

        public override void Dispose()
        {
            installed.ForEach(File.Delete);
            base.Dispose();
        }
    }
}
