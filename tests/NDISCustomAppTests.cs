/*
 * Runs NDISCustomApp against a private copy of the registry, kept as values.xml files under
 * stubs/registry and passed through MONO_REGISTRY_PATH, then checks its log and the registry it
 * leaves. The cases are an interface already above COM20, the move to COM22 after stopping the
 * loader and the DTDeviceComms service, the reboot argument, and setup that goes on when no port
 * number parses and the device never opens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class NDISCustomAppTests : Parts
    {
        const string Exe = "002_NDISCustomApp/bin/Debug/net48/NDISCustomApp.exe";
        const string Instance = "LocalMachine/system/currentcontrolset/enum/usb/vid_18e1&pid_1016&mi_04/1/";
        /// <summary>
        /// A new random folder for each class instance; xUnit makes one instance per test, so every
        /// test edits a fresh copy.
        /// </summary>
        readonly string registry = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public NDISCustomAppTests()
        {
            var shipped = Path.Combine(Root, "stubs/registry");
            foreach (var file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
            {
                // The suffix after the shipped folder keeps its leading separator, so it appends
                // straight onto the copy's path.
                var copy = registry + file.Substring(shipped.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
        }

        string Values(string key) => File.ReadAllText(Path.Combine(registry, key, "values.xml"));

        void SetFriendlyName(string name) =>
            File.WriteAllText(Path.Combine(registry, Instance, "values.xml"), Values(Instance).Replace("DT Msg. Interface (COM7)", name));

        /// <summary>
        /// Sorting the paths makes two snapshots comparable string for string.
        /// </summary>
        string Registry() => string.Join("", Directory.GetFiles(registry, "values.xml", SearchOption.AllDirectories).OrderBy(f => f).Select(File.ReadAllText));

        void AssertMovedToCom22()
        {
            Assert.Contains(">DT Msg. Interface (COM22)<", Values(Instance));
            Assert.Contains(">COM22<", Values(Instance + "device parameters"));
            // The arbiter's bitmap must be 32 bytes with only bit 5 of byte 2 set, bit 21 counted
            // from zero, the bit for COM22 when bit 0 stands for COM1.
            var comDB = Convert.FromBase64String(Regex.Match(Values("LocalMachine/system/currentcontrolset/control/com name arbiter"), "bytearray\">(.*)<").Groups[1].Value);
            Assert.Equal(new byte[] { 0, 0, 0x20 }.Concat(new byte[29]), comDB);
        }

        [Fact]
        public void InterfaceAboveCom20IsLeftAlone()
        {
            SetFriendlyName("DT Msg. Interface (COM23)");
            var before = Registry();
            var log = Run(Exe, registry);
            Assert.Contains("COM port already > 20 (23)", log);
            Assert.DoesNotContain("net.exe", log);
            Assert.Equal(before, Registry());
        }

        [Fact]
        public void SetupStopsTheServiceAndMovesTheInterfaceToCom22()
        {
            var loader = Path.Combine(registry, "LoaderApplication");
            File.Copy("/bin/sleep", loader);
            // sleep 60 would last a minute, so exiting within five seconds shows the run ended the
            // loader process.
            using (var running = Process.Start(loader, "60"))
            {
                var log = Run(Exe, registry);
                Assert.True(running.WaitForExit(5000));
                Assert.Contains("net.exe stop DTDeviceComms\n", log);
                Assert.DoesNotContain("shutdown.exe", log);
            }
            AssertMovedToCom22();
        }

        [Fact]
        public void RebootInAnyCaseRestartsTheKit()
        {
            Assert.Contains("shutdown.exe /r /f /t 0\n", Run(Exe, registry, "reboot"));
            // Also when the interface's key is missing: there is then nothing to move.
            Directory.Delete(Path.Combine(registry, "LocalMachine/system/currentcontrolset/enum"), true);
            Assert.Contains("shutdown.exe /r /f /t 0\n", Run(Exe, registry, "REBOOT"));
        }

        [Fact]
        public void SetupGoesOnWithoutAPortNumberAndAfterFifteenFailedOpens()
        {
            SetFriendlyName("DT Msg. Interface");
            // With the interfaces key gone the device lookup never finds a match, so every open
            // fails.
            Directory.Delete(Path.Combine(registry, "LocalMachine/software/passthrusupport.04.04"), true);
            var log = Run(Exe, registry);
            Assert.Contains("Error parsing FriendlyName", log);
            Assert.Equal(15, Regex.Matches(log, "Attempting PT Open on device").Count);
            // Each wait is 500 ms times the attempt number, capped at 5000: attempt 10 and all
            // later ones wait 5000.
            Assert.Equal(new[] { 500, 1000, 1500, 2000, 2500, 3000, 3500, 4000, 4500, 5000, 5000, 5000, 5000, 5000, 5000 },
                Regex.Matches(log, @"Sleeping for (\d+) ms").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)));
            AssertMovedToCom22();
        }

        public override void Dispose()
        {
            Directory.Delete(registry, true);
            base.Dispose();
        }
    }
}
