/*
 * Writes diagnostic text to the Windows event log named OutLog under a fixed source, but only
 * after confirming that both OutLog and PowerBiosServerLog exist; the two check methods expose
 * those existence tests separately.
 */
using System.Diagnostics;
using System.Security.Principal;



namespace UncheckFingerPrintReaderSavePower
{
        class DebugLog
        {

            static public bool IsOutLogSourceExist()
            {
                return EventLog.Exists("OutLog");
            }
            static public bool IsPowerBiosServerLogSourceExist()
            {
                return EventLog.Exists("PowerBiosServerLog");
            }

            static public bool WriteDbgLog2Outlog(string log)
            {


                // Both logs must exist; if either is missing, nothing is written and false is
                // returned, so callers can tell the entry was skipped.
                if ((EventLog.Exists("OutLog") == false) || (EventLog.Exists("PowerBiosServerLog") == false))
                {
                    return false;
                }
                else
                {
                    using (EventLog eventLog1 = new EventLog())
                    {
                        eventLog1.Source = "PowerBIOSServer_Out";
                        eventLog1.Log = "OutLog";
                        eventLog1.WriteEntry(log);
                    }

                    return true;
                }
            }
        }
    }
