// Stand-in for the host application's interop library torneTec.BusNavigator.BusConfigurationDocument:
// its error numbers and its ErrorHandler, which writes to a log file in the system's temp folder
// and, for the host's message view, to standard error.
using System;
using System.IO;
using torneTec.BusNavigator.Internal;

namespace torneTec.BusNavigator.BusConfigurationDocument
{
    public enum CommonError
    {
        BNAVCOMMON_SAMPLERATE_FOUND,
        BNAV_LOG_FILE_NOT_OPENABLE,
        EVENT_BN_ALLOCATE_FRM_FAILED,
        EVENT_BN_INVALID_TRC_FILE,
        EVENT_BN_LOGFILE_MULTISESSION_NOT_POSSIBLE,
        EVENT_BN_PARSE_TRC_FILE_STARTED,
        EVENT_BN_REMOVE_REPLAY_CLIENT_FAILED,
        EVENT_BN_REMOVE_REPLAY_CLIENT_NOT_POSSIBLE,
        EVENT_BN_REPLAY_CONFIGURATION_CHANGE_FAILED,
        EVENT_BN_RTT_VERSION_MISMATCH,
        EVENT_BN_SCRIPTENGININE_INIT_FAILED,
        EVENT_BN_TXTFORMAT_FILE_INVALID,
        EVENT_BN_TXTFORMAT_FILE_NOT_FOUND,
        Script_BoardNotAvailable,
        Script_CreationOfCanReplayFailed,
        Script_GetRttInfoFailed,
        Script_InitFailed,
        Script_PrepareFailed,
        Script_PrepareRecorderFailed,
        Script_RttNotSupported
    }

    public static class ErrorHandler
    {
        private static readonly object m_Lock = new object();

        public static void AddToLogFile(int Number, Severity Severity, params string[] Arguments)
        {
            lock (m_Lock)
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "BusNavigator.log"), FormatLine(Number, Severity, Arguments) + Environment.NewLine);
            }
        }

        public static void AddToLogView(int Number, Severity Severity, params string[] Arguments)
        {
            Console.Error.WriteLine(FormatLine(Number, Severity, Arguments));
        }

        private static string FormatLine(int Number, Severity Severity, string[] Arguments)
        {
            return DateTime.Now.ToString("O") + " " + Severity + " " + Number + " " + string.Join(" ", Arguments ?? new string[0]);
        }
    }
}
