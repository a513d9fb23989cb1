/*
 * Sets IdleInWorkingState to 0 under one fixed USB device key in HKLM, then logs the change via
 * DebugLog.
 */
using System;
using Microsoft.Win32;

namespace UncheckFingerPrintReaderSavePower
{
    class Program
    {
        static string FingerPrintReaderKey = @"SYSTEM\CurrentControlSet\Enum\USB\VID_04F3&PID_0C63\5&2698d51a&0&5\Device Parameters\WDF";
        static void Main(string[] args)
        {
            RegistryKey baseKey = Registry.LocalMachine;
            baseKey = baseKey.OpenSubKey(FingerPrintReaderKey, true);

            // OpenSubKey returns null for a missing key; then nothing is written or logged.
            if (baseKey != null)
            {
                baseKey.SetValue("IdleInWorkingState", 0);

                //寫記錄到PowerBiosServer
                DebugLog.WriteDbgLog2Outlog("UncheckFingerPrintReaderSavePower, IdleInWorkingState=0");
            }

            baseKey?.Close();
        }
    }
}
