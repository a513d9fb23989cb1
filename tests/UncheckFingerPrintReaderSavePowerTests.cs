/*
 * Checks UncheckFingerPrintReaderSavePower end to end: a csharp script seeds the registry value
 * and event logs, mono runs the program, and a second csharp script prints what it left behind.
 * All three processes get the same environment, so they see the same registry and logs.
 */
using System.Collections.Generic;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs UncheckFingerPrintReaderSavePower with mono on a machine of its own: Mono's file-backed
    /// registry and event logs in fresh folders, prepared and read back with Mono's csharp.
    /// </summary>
    public class UncheckFingerPrintReaderSavePowerTests
    {
        const string Key = @"SYSTEM\CurrentControlSet\Enum\USB\VID_04F3&PID_0C63\5&2698d51a&0&5\Device Parameters\WDF";

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets fresh, empty folders.
        /// </summary>
        readonly Dictionary<string, string> machine = new Dictionary<string, string>
        {
            ["MONO_REGISTRY_PATH"] = Run.TempDir(),
            ["MONO_EVENTLOG_TYPE"] = "local:" + Run.TempDir(),
        };

        string RunOn(string preparation)
        {
            Run.Start("csharp", Run.TempFile(preparation), machine);
            Run.Start("mono", Run.Program("UncheckFingerPrintReaderSavePower"), machine);
            // Prints the value's kind and data, or no key, then each existing log's name followed
            // by its entries as source: message.
            return Run.Start("csharp", Run.TempFile(@"
                var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@""" + Key + @""");
                print(key == null ? ""no key"" : key.GetValueKind(""IdleInWorkingState"") + "" "" + key.GetValue(""IdleInWorkingState""));
                foreach (var log in new[] { ""OutLog"", ""PowerBiosServerLog"" })
                    if (System.Diagnostics.EventLog.Exists(log))
                    {
                        print(log);
                        foreach (System.Diagnostics.EventLogEntry entry in new System.Diagnostics.EventLog(log).Entries)
                            print(entry.Source + "": "" + entry.Message);
                    }"), machine);
        }

        /// <summary>
        /// SetValue with an int 1 stores a DWord, so the expected DWord 0 shows the program rewrote
        /// the value.
        /// </summary>
        const string SetKey = @"Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@""" + Key + @""").SetValue(""IdleInWorkingState"", 1);";
        const string CreateOutLog = @"System.Diagnostics.EventLog.CreateEventSource(""PowerBIOSServer_Out"", ""OutLog"");";
        const string CreatePowerBiosServerLog = @"System.Diagnostics.EventLog.CreateEventSource(""PowerBIOSServer"", ""PowerBiosServerLog"");";

        [Fact]
        public void TurnsOffIdlePowerSavingAndRecordsIt()
        {
            Assert.Equal("DWord 0\nOutLog\nPowerBIOSServer_Out: UncheckFingerPrintReaderSavePower, IdleInWorkingState=0\nPowerBiosServerLog\n",
                RunOn(SetKey + CreateOutLog + CreatePowerBiosServerLog));
        }

        [Fact]
        public void LeavesAMissingKeyMissing()
        {
            // The key stays absent and neither log gets an entry.
            Assert.Equal("no key\nOutLog\nPowerBiosServerLog\n", RunOn(CreateOutLog + CreatePowerBiosServerLog));
        }

        [Fact]
        public void WritesNoEntryWithoutPowerBiosServerLog()
        {
            // With only OutLog present, the value still drops to 0 but no entry is written to it.
            Assert.Equal("DWord 0\nOutLog\n", RunOn(SetKey + CreateOutLog));
        }
    }
}
