/*
 * Checks which device Win7Finger restarts: each test writes a device list to a temp file, passes
 * it through SETUPAPI_DEVICES with the library path on stubs/bin, and compares the calls printed
 * back in order.
 */
using System.Collections.Generic;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs Win7Finger with mono on the device-manager stand-in, with a device tree the test writes.
    /// </summary>
    public class Win7FingerTests
    {
        const string MTD = "{4D36E970-E325-11CE-BFC1-08002BE10318}";
        const string SystemClass = "{4D36E97D-E325-11CE-BFC1-08002BE10318}";
        const string USB = "{36FC9E60-C465-11CF-8056-444553540000}";
        const string CardReader = @"PCI\VEN_10EC&DEV_522A";
        const string Unrelated = USB + @" 8 USB\VID_04F3&PID_0C63" + "\n";

        static string RunOn(string devices)
        {
            return Run.Start("mono", Run.Program("Win7Finger"), new Dictionary<string, string>
            {
                ["LD_LIBRARY_PATH"] = System.IO.Path.Combine(Run.Root, "stubs", "bin"),
                ["SETUPAPI_DEVICES"] = Run.TempFile(devices),
            });
        }

        [Fact]
        public void RestartsTheFirstPresentCardReaderThenRescans()
        {
            // Only the SUBSYS_5 line is expected to be restarted; the lines above it carry the
            // card reader ID too but differ in the second field or class, and SUBSYS_6 after it is
            // left alone.
            string devices = MTD + " - " + CardReader + "&SUBSYS_1\n"
                + SystemClass + " 8 " + CardReader + "&SUBSYS_2\n"
                + Unrelated
                // Hardware IDs longer than the 512-byte buffer they are first read into.
                + MTD + " 8" + string.Concat(System.Linq.Enumerable.Repeat(@" PCI\VEN_8086&DEV_0001&SUBSYS_00000000&REV_00", 8)) + "\n"
                + MTD + " 0x408 " + CardReader + "&SUBSYS_5 " + CardReader + "\n"
                + MTD + " 8 " + CardReader + "&SUBSYS_6\n";
            // Disable comes before enable, and the rescan comes last.
            Assert.Equal("CM_Disable_DevNode 5 " + CardReader + "&SUBSYS_5\n"
                + "CM_Enable_DevNode 5 " + CardReader + "&SUBSYS_5\n"
                + "CM_Reenumerate_DevNode 0 4\n", RunOn(devices));
        }

        [Fact]
        public void OnlyRescansWithoutACardReader()
        {
            // With no card reader ID in the list, the only call is the rescan.
            Assert.Equal("CM_Reenumerate_DevNode 0 4\n", RunOn(Unrelated + MTD + @" 8 PCI\VEN_8086&DEV_0001" + "\n"));
        }
    }
}
