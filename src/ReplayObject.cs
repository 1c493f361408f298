/*
 * Manages one CAN log-file replay for a CanScriptEngine, identified by a numeric client ID. The
 * constructor sorts the file by its extension and then runs ParseReplayFile on the calling thread.
 * Through PreStartReplay, that checks the file as CSV, MAT or ASC and registers it with the engine
 * through PrepareForReplay, and any error code comes back through the constructor's out parameter.
 * StartReplay and StopReplay then drive the engine by the same ID string and copy the running
 * state into the IBnReplay object. Dispose unregisters the recorder from the engine and, for a
 * non-MAT source with a path, deletes a .mat file named after the log file.
 */
using torneTec.BusNavigator.Automation.Internal;
using torneTec.BusNavigator.BusConfigurationDocument;
using torneTec.BusNavigator.Internal;

using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Globalization;

namespace torneTec.BusNavigator.BusNavigatorScriptEngine
{
    [ComVisible(false)] // usages in CSM should not need the ComVisibility of this class
    internal class ReplayObject : IDisposable
    {
        #region Internal Fields
        /// <summary>
        /// Wraps the IBnReplay given to the constructor and is passed to the engine in every
        /// PrepareForReplay call.
        /// </summary>
        protected internal ReplaySettingsObject m_ReplaySettingsObject;

        /// <summary>
        /// Starts empty; ParseReplayFile returns at once whenever it holds any entries.
        /// </summary>
        private volatile List<string> m_MessageStructList;
        /// <summary>
        /// Set to true by ParseReplayFile only when PreStartReplay succeeds; StartReplay refuses to
        /// run while it is false.
        /// </summary>
        private volatile bool m_FileParsedSuccessfully;
        private delParseReplayFile m_delParser;

        /// <summary>
        /// Result of the last PreStartReplay; StartReplay needs it together with a non-empty free
        /// raw message start path.
        /// </summary>
        private bool m_PreStartReplaySuccessful;
        protected internal bool m_ReplayIsRunning;
        private bool m_ToBeReplayed;
        private int m_UpdatedObjectID;
        /// <summary>
        /// Set before parsing, it makes ParseReplayFile do nothing; set before StartReplay, it
        /// makes the start fail.
        /// </summary>
        private bool m_AbortCurrentProcessing;
        #endregion

        #region PrivateFields
        private string m_BoardName;
        /// <summary>
        /// Stays -1 until a caller sets Connection, and is passed unchanged to StartCanReplay.
        /// </summary>
        private int m_Connection;

        private IBnReplay m_ReplayInfo;

        private CanScriptEngine m_canScriptEngine;
        /// <summary>
        /// Converted to a string for every engine call, so this ID names the recorder in
        /// PrepareForReplay, StartCanReplay, StopCanReplay and RemoveCanReplayRecorder.
        /// </summary>
        readonly private int m_ReplayObjectID;

        private string m_StartPathFreeRawMessages;

        private string m_InternalFilePath;
        /// <summary>
        /// Full path of the log file, or empty when FilePath is null or empty; both the type check
        /// and the .mat deletion in Dispose depend on it.
        /// </summary>
        private string m_ThisCSVASCFilePath;

        /// <summary>
        /// Error code reported through the constructor's out parameter; it stays E_NOERROR when the
        /// checks pass and also when an exception ends parsing.
        /// </summary>
        private ScriptEngineInternalError m_InternalError;
        /// <summary>
        /// Read from the first line of the .txt file that goes with a MAT source.
        /// </summary>
        private int m_FreeRawMsgsNeeded;
        private LogFileType m_CurrentFileType;
        /// <summary>
        /// Column separator used to split the CSV header line in FileNotMultiSession.
        /// </summary>
        readonly private char[] CHRARR_FILE_COLUMN_SEPERATOR = new char[] { ',' };

        // nested types and enums
        private enum LogFileType
        {
            E_invalid=-1,
            E_csv,
            E_asc,
            E_mat,
        }

        /// <summary>
        /// Expected first column of the CSV header line that carries the session's data size.
        /// </summary>
        private const string LogFileSectionStart = "NumMessages";

        private const string FILEEXT_CSV = "csv";
        private const string FILEEXT_ASC = "asc";
        private const string FILEEXT_MAT = "mat";
        private const string FILEEXT_TXT = "txt";

        /// <summary>
        /// Path of the .txt companion of a MAT source, which is the log path with its extension
        /// changed to .txt.
        /// </summary>
        private string m_TxtFileForMAT;

        private string m_rttVersion;
        #endregion

        //constructors
        public ReplayObject(string BoardName, IBnReplay ReplayInfo, string ReplayStartPath, CanScriptEngine canScriptEngine, ushort ReplayClientID, out ScriptEngineInternalError ErrorCreatingReplayObject)
        {
            m_BoardName = BoardName;
            m_Connection = -1;

            m_ReplayInfo = ReplayInfo;
            // Marks the replay as stopped in the shared IBnReplay from the start, matching
            // m_ReplayIsRunning.
            ReplayInfo.IsReplayRunning = false; // interface default

            m_canScriptEngine = canScriptEngine;
            m_ReplaySettingsObject = new ReplaySettingsObject(ReplayInfo);
            m_FileParsedSuccessfully = false;

            // Assigned directly, bypassing the property setter, so a null or empty start path is
            // accepted here and StartReplay later returns false for it.
            m_StartPathFreeRawMessages = ReplayStartPath;
            m_MessageStructList = new List<string>();
            
            m_PreStartReplaySuccessful = false;
            m_ReplayIsRunning = false;
            m_ToBeReplayed = false;
            m_UpdatedObjectID = -1;
            m_AbortCurrentProcessing = false;
            // The ushort client ID widens to int and becomes this object's fixed ID.
            m_ReplayObjectID = ReplayClientID;

            m_InternalError = ScriptEngineInternalError.E_NOERROR;

            // A null or empty FilePath leaves both paths empty; ParseReplayFile then skips it.
            m_InternalFilePath = Path.GetDirectoryName(m_ReplayInfo.FilePath?.Trim());

            m_ThisCSVASCFilePath = String.IsNullOrEmpty(m_ReplayInfo.FilePath) ? String.Empty : System.IO.Path.GetFullPath(m_ReplayInfo.FilePath);
            // The match is a case-insensitive suffix test without a dot, so run.ASC counts as ASC;
            // a path that matches none of the three suffixes becomes E_invalid.
            if (m_ThisCSVASCFilePath.EndsWith(FILEEXT_ASC, true, CultureInfo.InvariantCulture))
            {
                m_CurrentFileType = LogFileType.E_asc;
            }
            else if (m_ThisCSVASCFilePath.EndsWith(FILEEXT_CSV, true, CultureInfo.InvariantCulture))
            {
                m_CurrentFileType = LogFileType.E_csv;
            }
            else if (m_ThisCSVASCFilePath.EndsWith(FILEEXT_MAT, true, CultureInfo.InvariantCulture))
            {
                m_CurrentFileType = LogFileType.E_mat;
            }
            else
            {
                m_CurrentFileType = LogFileType.E_invalid;
            }

            //start reading the file in main thread, ugly but simpler
            m_delParser = new delParseReplayFile(ParseReplayFile);

            // Time it
            var sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            // Parsing runs synchronously on the constructing thread, so the constructor returns
            // only after the file has been checked and handed to the engine, and m_InternalError
            // is final when it is copied below.
            m_delParser();
            sw.Stop();

            ErrorCreatingReplayObject = m_InternalError;
        }

        #region Public Methods
        /// <summary>
        /// Unregisters the recorder by its ID string, then removes the .mat file derived from the
        /// log path and logs a warning if that file cannot be deleted.
        /// </summary>
        public void Dispose()
        {
            // UnRegister CSM from script engine
            m_canScriptEngine.RemoveCanReplayRecorder(Convert.ToString(m_ReplayObjectID));

            // A MAT source is the user's own file and is never deleted; without a file there is
            // nothing to delete.
            if ((m_CurrentFileType != LogFileType.E_mat) && (m_ThisCSVASCFilePath.Length != 0))
            {
                // Drops the last four characters and appends .mat, so C:\logs\run.csv becomes
                // C:\logs\run.mat; File.Delete does not throw when that file is absent.
                string matFilePath = m_ThisCSVASCFilePath.Remove(m_ThisCSVASCFilePath.Length - 4) + "." + FILEEXT_MAT;

                try
                {
                    File.Delete(matFilePath);
                }
                // IOException is thrown when the file is being used (eg. playing measurement) by another process, UnauthorizedAccessException when the file is read-only
                catch (System.IO.IOException)
                {
                    ErrorHandler.AddToLogFile(System.Convert.ToInt32(CommonError.BNAV_LOG_FILE_NOT_OPENABLE), Severity.Warning);
                }
                catch (System.UnauthorizedAccessException)
                {
                    ErrorHandler.AddToLogFile(System.Convert.ToInt32(CommonError.BNAV_LOG_FILE_NOT_OPENABLE), Severity.Warning);
                }
            }
        }
        #endregion

        #region Public Properties
        public int Connection
        {
            get { return m_Connection; }
            set { m_Connection = value; }
        }

        public string BoardName
        {
            get { return m_BoardName; }
            set { m_BoardName = value; }
        }

        public string StartPathFreeRawMessages
        {
            get
            {
                return m_StartPathFreeRawMessages;
            }
            set
            {
                // Only this setter rejects null or empty values; the constructor writes the field
                // directly.
                if (string.IsNullOrEmpty(value))
                {
                    throw (new System.Exception("Invalid value being set for start path to free raw messages."));
                }
                m_StartPathFreeRawMessages = value;
            }
        }

        public bool FileParsedSuccessfully
        {
            get
            {
                return m_FileParsedSuccessfully;
            }
        }

        public bool AnyRunningReplayObjects
        {
            get
            {
                // Asks the engine for its count of active recorders, so the result covers every
                // recorder on the engine, not only this object.
                return m_canScriptEngine.GetActiveRecorder() > 0;
            }
        }

        protected internal bool Running
        {
            get { return m_ReplayIsRunning; }
            set
            {
                m_ReplayIsRunning = value;
                // Writes the field and the IBnReplay together so that both views of the running
                // state stay equal.
                ReplayInfo.IsReplayRunning = value; // interface default
            }
        }

        public bool ToBeReplayed
        {
            get { return m_ToBeReplayed; }
            set { m_ToBeReplayed = value; }
        }

        public int UpdatedObjectID
        {
            get { return m_UpdatedObjectID; }
            set { m_UpdatedObjectID = value; }
        }

        public int ID
        {
            get { return m_ReplayObjectID; }
        }

        public bool AbortCurrentProcessing
        {
            get { return m_AbortCurrentProcessing; }
            set { m_AbortCurrentProcessing = value; }
        }

        public IBnReplay ReplayInfo
        {
            get
            {
                return m_ReplayInfo;
            }
            set
            {
                m_ReplayInfo = value;
            }
        }
        #endregion

        #region Internal Methods
        private delegate void delParseReplayFile();

        /// <summary>
        /// Skipped when entries already exist, when processing was aborted, or when no file path is
        /// set. Any exception thrown from PreStartReplay, for example from the header checks,
        /// leaves the parse marked as failed.
        /// </summary>
        private void ParseReplayFile()
        {
            if (m_MessageStructList.Count > 0)
            {
                // parsing is done
                return;
            }
            try
            {
                if (m_AbortCurrentProcessing)
                {
                    return;
                }

                // FilePath might be the default, i.e. "" or even NULL
                if (String.IsNullOrEmpty(m_ReplayInfo.FilePath))
                {
                    return;
                }

                // Holds the engine's monitor while preparing, so this preparation cannot overlap
                // other code that locks the same engine object.
                lock (m_canScriptEngine)
                {
                    if (PreStartReplay())
                    {
                        m_FileParsedSuccessfully = true;
                    }
                }
            }
            catch (System.Exception)
            {
                m_FileParsedSuccessfully = false;
            }
        }

        /// <summary>
        /// Dispatches on the file type found in the constructor, checks the file and asks the
        /// engine to prepare the replay; a failed check records an error code and returns false.
        /// The last PrepareForReplay argument is -1 for CSV, the message count from the .txt file
        /// for MAT, and 0 otherwise.
        /// </summary>
        private bool PreStartReplay()
        {
            m_PreStartReplaySuccessful = false;

            if (m_CurrentFileType == LogFileType.E_csv)
            {
                // A CSV needs at least three lines and a single session; otherwise the matching
                // error code is set.
                if (FileNotEmpty(m_ThisCSVASCFilePath))
                {
                    string m_ReplayCSVFilePath;
                    if (PrepareCSVLogFileForReplay(m_ThisCSVASCFilePath, out m_ReplayCSVFilePath))
                    {
                        m_PreStartReplaySuccessful = m_canScriptEngine.PrepareForReplay(m_BoardName, System.Convert.ToString(m_ReplayObjectID),
                                                                         m_StartPathFreeRawMessages, m_ReplaySettingsObject, m_ReplayCSVFilePath, -1);
                    }
                    else
                    {
                        m_InternalError = ScriptEngineInternalError.E_LogFile_MultiSession;
                    }
                }
                else
                {
                    m_InternalError = ScriptEngineInternalError.E_LogFile_Empty;
                }
            }
            else if (m_CurrentFileType == LogFileType.E_mat)
            {
                // For example, C:\logs\run.mat is paired with C:\logs\run.txt.
                m_TxtFileForMAT = Path.ChangeExtension(m_ThisCSVASCFilePath, FILEEXT_TXT);
                if (File.Exists(m_TxtFileForMAT))
                {
                    using (StreamReader readerOfTxt = new StreamReader(m_TxtFileForMAT))
                    {
                        // read the first line, which must contain the number of FreeRawMsgs, otherwise this txt is invalid
                        string line = readerOfTxt.ReadLine();
                        // An empty .txt file gives a null first line, which returns false without
                        // setting an error code.
                        if (line != null)
                        {
                            if (Int32.TryParse(line, NumberStyles.Integer, CultureInfo.InvariantCulture, out m_FreeRawMsgsNeeded))
                            {
                                // A first line of 12 passes 12 to the engine, while 0, a negative
                                // number or non-numeric text sets E_TxtFileForMAT_Invalid.
                                if (m_FreeRawMsgsNeeded > 0)
                                {
                                    // The MAT file is handed over by its FilePath as given, not by
                                    // the full path used for the other types.
                                    m_PreStartReplaySuccessful = m_canScriptEngine.PrepareForReplay(m_BoardName, System.Convert.ToString(m_ReplayObjectID),
                                                                                                     m_StartPathFreeRawMessages, m_ReplaySettingsObject, m_ReplayInfo.FilePath, m_FreeRawMsgsNeeded);
                                }
                                else
                                {
                                    m_InternalError = ScriptEngineInternalError.E_TxtFileForMAT_Invalid;
                                }
                            }
                            else
                            {
                                m_InternalError = ScriptEngineInternalError.E_TxtFileForMAT_Invalid;
                            }
                        }
                    }
                }
                else
                {
                    m_InternalError = ScriptEngineInternalError.E_TxtFileForMAT_NotFound;
                }
            }
            else
            {
                // Every type other than CSV and MAT, E_invalid included, takes this ASC path.
                if (FileNotEmpty(m_ThisCSVASCFilePath))
                {
                    string m_ReplayASCFilePath;
                    if (PrepareASCLogFileForReplay(m_ThisCSVASCFilePath, out m_ReplayASCFilePath))
                    {
                        m_PreStartReplaySuccessful = m_canScriptEngine.PrepareForReplay(m_BoardName, System.Convert.ToString(m_ReplayObjectID),
                                                                         m_StartPathFreeRawMessages, m_ReplaySettingsObject, m_ReplayASCFilePath, 0);
                    }
                }
                else
                {
                    m_InternalError = ScriptEngineInternalError.E_LogFile_Empty;
                }
            }

            return m_PreStartReplaySuccessful;
        }

        /// <summary>
        /// Reads at most three lines as UTF-8 and returns true only when a third line exists, so a
        /// two-line file counts as empty.
        /// </summary>
        private bool FileNotEmpty(string CSVFilePath)
        {
            long numOfLines = 0;

            using (StreamReader reader = new StreamReader(CSVFilePath.Trim(), System.Text.Encoding.UTF8))
            {
                string line;

                while ((line = reader.ReadLine()) != null)
                {
                    numOfLines++;
                    if (numOfLines > 2)
                    {        // ignore the first 2 lines due to version info and dummy line
                        break;
                    }
                }
            }
            return numOfLines > 2;
        }

        /// <summary>
        /// Returns false when the file runs past the end of the first session described in its
        /// header. It returns true otherwise, including when the header line does not have eight
        /// columns starting with NumMessages.
        /// </summary>
        private bool FileNotMultiSession(string CSVFilePath)
        {
            using (StreamReader reader = new StreamReader(CSVFilePath.Trim(), System.Text.Encoding.UTF8))
            {
                long fileLength = reader.BaseStream.Seek(0, SeekOrigin.End);
                // Moves the stream to byte 3, so the header line is read from there and the
                // session's data size is measured from that offset.
                long sessionStartOffset = reader.BaseStream.Seek(3, SeekOrigin.Begin);

                string[] lineSections = reader.ReadLine().Split(CHRARR_FILE_COLUMN_SEPERATOR);
                if (lineSections.Length == 8 && lineSections[0] == LogFileSectionStart)
                {
                    // The fourth column is hexadecimal: with 1F4, which is 500, the session ends
                    // at 503, so a 600-byte file counts as multi-session and a 503-byte file does
                    // not. A non-hex value throws, and ParseReplayFile treats that as a failed
                    // parse.
                    ulong logdatasize = System.Convert.ToUInt64(lineSections[3], 16);
                    ulong endOffset = (ulong)(sessionStartOffset) + logdatasize;
                    if ((ulong)fileLength > endOffset)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Passes the CSV path through unchanged and returns the single-session check; a false
        /// result makes PreStartReplay set E_LogFile_MultiSession.
        /// </summary>
        private bool PrepareCSVLogFileForReplay(string CSVFilePath, out string ReplayCSVFilePath)
        {
            // hand over CSV log file as is, unless it holds more than one session
            ReplayCSVFilePath = CSVFilePath;

            return FileNotMultiSession(CSVFilePath);
        }

        /// <summary>
        /// Returns the ASC path unchanged and always succeeds.
        /// </summary>
        private bool PrepareASCLogFileForReplay(string ASCFilePath, out string ReplayCSVFilePath)
        {
            //hand over ASC log file and do rest in rttasc
            ReplayCSVFilePath = ASCFilePath;

            return true;
        }

        public bool UpdateReplaySettings(IBnReplay ReplayInfo)
        {
            bool replaySettingsUpdated = false;
            try
            {
                if (replaySettingsUpdated)
                {
                    m_StartPathFreeRawMessages = ReplayInfo.StartPathFreeRawMessages;
                    m_ReplaySettingsObject = new ReplaySettingsObject(ReplayInfo);
                    m_FileParsedSuccessfully = true; // already parsed
                }
            }
            catch (System.Exception)
            {
                m_FileParsedSuccessfully = false;
            }
            return replaySettingsUpdated;
        }

        /// <summary>
        /// Succeeds at once when already running. Otherwise it needs a non-empty start path, a
        /// successful PreStartReplay and parse, and no abort; it then asks the engine to start with
        /// the ID, board name and connection, and copies the outcome into the IBnReplay. Any
        /// exception counts as not started.
        /// </summary>
        public bool StartReplay()
        {
            if (m_ReplayIsRunning)
            {
                return true;
            }

            try
            {
                if (String.IsNullOrEmpty(m_StartPathFreeRawMessages) || !m_PreStartReplaySuccessful)
                {
                    return false;
                }

                if (!FileParsedSuccessfully)
                {
                    return false;
                }
                if (m_AbortCurrentProcessing)
                {
                    return false;
                }

                m_ReplayIsRunning = m_canScriptEngine.StartCanReplay(Convert.ToString(m_ReplayObjectID), m_BoardName, m_Connection);
                if (m_ReplayIsRunning)
                {
                    ReplayInfo.IsReplayRunning = true; // interface default
                }
                else
                {
                    ReplayInfo.IsReplayRunning = false;
                }
            }
            catch (System.Exception)
            {
                m_ReplayIsRunning = false;
                ReplayInfo.IsReplayRunning = false; // interface default
            }
            return m_ReplayIsRunning;
        }

        /// <summary>
        /// Returns true when nothing is running. Otherwise the engine's answer decides: true clears
        /// the running flag in both places, while false keeps both running and returns false. An
        /// exception leaves the state unchanged and returns false.
        /// </summary>
        public bool StopReplay()
        {
            bool replayStopped = false;

            if (!m_ReplayIsRunning)
            {
                return true;
            }

            try
            {
                replayStopped = m_canScriptEngine.StopCanReplay(Convert.ToString(m_ReplayObjectID));
                m_ReplayIsRunning = !replayStopped;
                ReplayInfo.IsReplayRunning = m_ReplayIsRunning; // interface default
            }
            catch (System.Exception)
            {
            }
            return replayStopped;
        }

        /// <summary>
        /// This method gets the rtt version for logging purpose.
        /// </summary>
        /// <returns>string</returns>
        public string GetRTTVersion()
        {
            return m_rttVersion;
        }
        #endregion
    }
}
