/*
 * Coordinates CAN replay for several controllers over one shared real-time test manager server.
 * Each controller name maps to a CanReplayRecorder. PrepareForReplay creates the server on demand,
 * finds or creates the recorder, accesses the board, prepares the recorder and creates its
 * sequence, then connects the sequence event handler once. Start and stop requests reach the
 * recorder by controller name, while state changes from the event handler are matched to recorders
 * by sequence name and raised as OnReplayStatusChanged. When removing a recorder leaves no
 * sequence on the board, events are disconnected and the board and server COM objects are
 * released.
 */
using System;
using System.Collections.Generic;
using torneTec.RealTimeTesting.CmnDsRTTMServerInterfacesLib;
using System.Runtime.InteropServices;
using System.Diagnostics;
using torneTec.BusNavigator.Internal;
using torneTec.BusNavigator.BusConfigurationDocument;

namespace torneTec.BusNavigator.BusNavigatorScriptEngine
{
    [ComVisible(false)]
    enum ScriptEngineInternalError
    {
        /// <summary>
        /// -1 marks "no error" so that the error values can start at 0.
        /// </summary>
        E_NOERROR = -1,
        E_LogFile_Empty = 0,
        E_LogFile_MultiSession,
        E_TxtFileForMAT_NotFound,
        E_TxtFileForMAT_Invalid,
        E_LogFile_InvalidFormat,
        E_RTTVersion_NotSupported,
        E_TrcFile_ParseStarted
    }

    //////////////////////////////////////////////////////////////////////////////////////////
    /// This class holds all necessary data for onSequenceStatusChanged event.
    /// Status changes of the CAN Replay Sequence will be handled by another thread of the
    /// CAN BusNavigator using the RTT manager interface. In order to process data between
    /// two threads an object is necessary which holds all nedded data. 
    //////////////////////////////////////////////////////////////////////////////////////////
    public class SequenceEventArgs : EventArgs
    {
        private string sequenceName;
        /// <summary>
        /// Chosen by the event handler for each kind of event. OnStateChanged passes 3, the only
        /// value UpdateSequenceStatus acts on.
        /// </summary>
        private int iCaller;
        private RTTMSequenceState sequenceState;

        /// <summary>
        /// Return the name of the RTTMan sequence. 
        /// </summary>
        public string SequenceName { get { return sequenceName; } }

        /// <summary>
        /// Return the number of the RTTMan sequence event caller.
        /// </summary>
        public int Caller { get { return iCaller; } }

        /// <summary>
        /// Return the new state of the RTTMan sequence
        /// </summary>
        public RTTMSequenceState SequenceState { get { return sequenceState; } }

        //////////////////////////////////////////////////////////////////////////////////////////
        // @date    12.02.2018	
        // @param   NewState:       new RTTMan sequence state
        // @param   SequenceName:   RTTMan sequence name
        // @param   ICaller:        RTTMan sequence event caller number
        public SequenceEventArgs(RTTMSequenceState NewState, string SequenceName, int ICaller)
        {
            // The arguments come in the order state, name, caller, which differs from the order of
            // the properties.
            sequenceName = SequenceName;
            iCaller = ICaller;
            sequenceState = NewState;
        }
    }


    public class CanScriptEngine
    {
        /// <summary>
        /// Created and subscribed in the constructor, but it only receives events after Connect is
        /// called in PrepareForReplay.
        /// </summary>
        RTTManagerSequencesEventHandler rttSequenceEventHandler;

        /// <summary>
        /// Set by CreateRTTManager from the server. The out parameter of the same name in
        /// Initialize is a separate variable.
        /// </summary>
        private string rttVersion;
        /// <summary>
        /// Set from the server after a version check passes and cleared on failure. Recorders read
        /// the tools path from the server themselves.
        /// </summary>
        private string rttPythonToolPath;
        /// <summary>
        /// Board from the latest PrepareForReplay call, shared by all recorders. GetActiveRecorder
        /// and the stop branches of UpdateSequenceStatus rely on it, and ShutdownRTTManagerServer
        /// releases and clears it.
        /// </summary>
        private IRTBoard realtimeBoard;
        /// <summary>
        /// Created by CreateRTTManager and reused until ShutdownRTTManagerServer releases it.
        /// </summary>
        private IRTRealTimeTestManagerServer realTimeTestManagerServer;

        /// <summary>
        /// Keyed by controller name, so each controller has at most one recorder.
        /// </summary>
        private Dictionary<string, CanReplayRecorder> canReplayRecorderMap;

        private IBnBusNavigatorScriptEngineSettings scriptEngineSettings;

        /// <summary>
        /// Gates StartCanReplay and StopCanReplay. It is cleared when the version check fails or
        /// server creation throws, and set again by the next version check.
        /// </summary>
        private bool replayPossible = true;

        public delegate void ReplayItemUpdateHandler(object objRecorder, ReplayEventArgs e);
        public event ReplayItemUpdateHandler OnReplayStatusChanged;
        /// <summary>
        /// Limits Connect to one call while the server lives. It is cleared when removing a
        /// recorder leaves no sequence.
        /// </summary>
        private bool alreadyAssignedToRTTEvents;

        //////////////////////////////////////////////////////////////////////////////////////////
        // @brief   Constructor 
        // @date    01.02.2018
        public CanScriptEngine()
        {
            // Subscribe needs the handler, so the handler is created first.
            rttSequenceEventHandler = new RTTManagerSequencesEventHandler();
            Subscribe();
            canReplayRecorderMap = new Dictionary<string, CanReplayRecorder>();
        }


        /// <summary>
        /// The steps run in a fixed order, each needing the one before it: server, recorder, board,
        /// recorder preparation, sequence creation, event connection. Returns true only when all of
        /// them succeed. A missing server, or a recorder that fails to initialise, gives false
        /// without any cleanup here.
        /// </summary>
        public bool PrepareForReplay(string boardName,
                                    string controllerName,
                                    string startPathFreeRawMessages, 
                                    ReplaySettingsObject replaySettings,
                                    string fileNameAndPath,
                                    int numberOfFreeRawMessages)
        {
            bool retValue = false;           
            CanReplayRecorder actReplayRecorder = null;

            try
            {
                if (CreateRTTManager())
                {
                    if (FindReplayRecorder(controllerName, out actReplayRecorder))
                    {
                        // Each call replaces realtimeBoard with the board for this name.
                        realtimeBoard = realTimeTestManagerServer.AccessBoard(boardName);

                        if (realtimeBoard != null)
                        {
                            if (actReplayRecorder.PrepareForReplay(controllerName, 
                                                                    startPathFreeRawMessages,
                                                                    fileNameAndPath,
                                                                    replaySettings,
                                                                    numberOfFreeRawMessages))
                            {
                                if (actReplayRecorder.CreateRTTSequence(boardName,
                                                                        realtimeBoard,
                                                                        realTimeTestManagerServer))
                                {
                                    // Only the first successful preparation connects. Later ones
                                    // reuse the connection and succeed directly.
                                    if (!alreadyAssignedToRTTEvents)
                                    {
                                        retValue = rttSequenceEventHandler.Connect(realtimeBoard.Sequences);
                                        alreadyAssignedToRTTEvents = retValue;
                                    }
                                    else
                                    {
                                        retValue = true;
                                    }
                                }
                                else
                                {
                                    // The failed recorder is removed, and the server is shut down
                                    // when no recorder still has a sequence on the board.
                                    RemoveCanReplayRecorder(controllerName);
                                    if (GetActiveRecorder() == 0)
                                    {
                                        ShutdownRTTManagerServer();
                                    }

                                    ErrorHandler.AddToLogView(Convert.ToInt32(CommonError.Script_CreationOfCanReplayFailed), Severity.Fatal, null);
                                }
                            }
                            else
                            {
                                RemoveCanReplayRecorder(controllerName);
                                if (GetActiveRecorder() == 0)
                                {
                                    ShutdownRTTManagerServer();
                                }

                                ErrorHandler.AddToLogView(Convert.ToInt32(CommonError.Script_PrepareRecorderFailed), Severity.Fatal, null);
                            }
                        }
                        else
                        {
                            // Only the recorder is removed here; this branch has no shutdown check
                            // of its own.
                            RemoveCanReplayRecorder(controllerName);
                            ErrorHandler.AddToLogView(Convert.ToInt32(CommonError.Script_BoardNotAvailable), Severity.Fatal, null);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Cleanup runs only when some recorder exists. Every exception is logged as a
                // general preparation failure.
                if (canReplayRecorderMap.Count > 0)
                {
                    RemoveCanReplayRecorder(controllerName);
                    if (GetActiveRecorder() == 0)
                    {
                        ShutdownRTTManagerServer();
                    }
                }

                ErrorHandler.AddToLogView(Convert.ToInt32(CommonError.Script_PrepareFailed), Severity.Fatal, null);
                retValue = false;
            }

            return retValue;
        }

        
        //////////////////////////////////////////////////////////////////////////////////////////
        // @brief  Get the number of active sequences existing in the RealTimeManager. 
        // @date    07.02.2018	
        // @return  number of active sequences
        // 
        public int GetActiveRecorder()
        {
            // Counts the mapped recorders whose sequence name the board still finds. For example,
            // two recorders where one sequence was removed from the board give 1. With an empty
            // map the board is not touched and 0 is returned, and any exception is logged and also
            // gives 0.
            int numberOfRecorders = 0;

            try
            {
                if (canReplayRecorderMap.Count > 0)
                {                    
                    IRTSequences actRTTSequences = realtimeBoard.Sequences;

                    //No sequence created
                    if (actRTTSequences.Count == 0)
                    {
                        // An empty sequence list on the board returns 0 at once, without checking
                        // names.
                        return numberOfRecorders;
                    }

                    foreach (CanReplayRecorder recorder in canReplayRecorderMap.Values)
                    {
                        // Reads each recorder's sequence, so every mapped recorder is expected to
                        // still hold one.
                        string seqName = recorder.Sequence.Name;
                        IRTSequence actSequence = actRTTSequences.Item(seqName);

                        if (actSequence != null)
                        {
                            numberOfRecorders++;
                        }
                    }
                }
            }
            catch (Exception)
            {
                ErrorHandler.AddToLogView(Convert.ToInt32(CommonError.Script_GetRttInfoFailed), Severity.Fatal, null);

                numberOfRecorders = 0;

                return numberOfRecorders;
            }

            return numberOfRecorders;
        }

        /// <summary>
        /// Returns an existing recorder for the controller, or creates, initialises and registers a
        /// new one. A new recorder is added to the map only when Initialize succeeds.
        /// </summary>
        private bool FindReplayRecorder(string controllerName, out CanReplayRecorder replayRecorder)
        {
            bool retValue = false;
            replayRecorder = null;

            try
            {
                if (canReplayRecorderMap.Count > 0)
                {
                    retValue = canReplayRecorderMap.TryGetValue(controllerName, out replayRecorder);
                    if (retValue)
                    {
                        return retValue;
                    }
                }

                // Reached when the map is empty or has no entry for this controller, for example
                // when a second controller is prepared on the same engine. If Initialize fails
                // because no server exists, the new recorder is dropped.
                if ((canReplayRecorderMap.Count == 0) || !retValue)
                {
                    replayRecorder = new CanReplayRecorder();
                    // A new recorder gets the model sample rate at creation, so later settings
                    // changes do not reach existing recorders.
                    retValue = replayRecorder.Initialize(realTimeTestManagerServer, GetModelSampleRate());

                    if (retValue)
                    {
                        canReplayRecorderMap.Add(controllerName, replayRecorder);
                    }
                }
            }
            catch (Exception)
            {
                ErrorHandler.AddToLogView(Convert.ToInt32(CommonError.Script_GetRttInfoFailed), Severity.Fatal, null); 
                retValue = false;
            }

            return retValue;
        }

        //////////////////////////////////////////////////////////////////////////////////////////
        // @brief   Initialisation of the CanScriptEngine class.
        // @date    01.02.2018	
        // @param   isReplayPossible:   reference of replay status (yes/no)
        // @param   rttVersion:         reference of real time manager version
        public bool Initialize(IBnBusNavigatorScriptEngineSettings engineSettings,
                                out bool isReplayPossible, 
                                out string rttVersion)
        {
            // Only stores the settings. Replay is always reported as possible, with version 1.8;
            // the server's own version is checked later in CreateRTTManager.
            isReplayPossible = true;
            // This assigns the out parameter, which hides the field of the same name.
            rttVersion = "1.8";

            try
            {
                scriptEngineSettings = engineSettings;
            }
            catch(Exception)
            {
                ErrorHandler.AddToLogView(Convert.ToInt32(CommonError.Script_InitFailed), Severity.Fatal, null);  
            }

             return isReplayPossible;
        }

        //////////////////////////////////////////////////////////////////////////////////////////
        // @brief   Create the RealTime-Manager interface. 
        // @date    12.02.2018	
        // 
        public bool CreateRTTManager()
        {
            // Returns true without doing anything when the server already exists. A server that is
            // not found, a version check that fails, or an exception gives false.
            bool retValue = true;

            if (realTimeTestManagerServer == null)
            {
                //Access the RTT server interface: 
                System.Type rttType = Type.GetTypeFromProgID("RealTimeTestManagerServer.RealTimeTestManagerServer") ?? Type.GetType("RealTimeTestManagerServer.RealTimeTestManagerServer, RealTimeTestManagerServer");

                // When neither the ProgID nor the type name resolves, retValue stays true but the
                // server is null, so false is returned and nothing is logged.
                if (rttType != null)
                {
                    try
                    {
                        // The as cast yields null for an object without the interface, so reading
                        // Version then throws and ends in the catch.
                        realTimeTestManagerServer = System.Activator.CreateInstance(rttType) as IRTRealTimeTestManagerServer;

                        rttVersion = realTimeTestManagerServer.Version;

                        // A version string that does not parse also throws and ends in the catch.
                        retValue = CheckRTTVersion(rttVersion);

                        if (!retValue) 
                        {
                            // Dropping the reference makes the next call try to create the server
                            // again.
                            realTimeTestManagerServer = null;
                            ErrorHandler.AddToLogView(Convert.ToInt32(CommonError.Script_RttNotSupported), Severity.Fatal, null);
                        }
                        else
                        {
                            rttPythonToolPath = realTimeTestManagerServer.PythonToolsPath;
                        }
                    }
                    catch (Exception)
                    {
                        // Clears all server state and disables replay, so StartCanReplay and
                        // StopCanReplay return false until a later version check passes.
                        rttVersion = "";
                        rttPythonToolPath = "";
                        realTimeTestManagerServer = null;
                        replayPossible = false;
                        ErrorHandler.AddToLogView(Convert.ToInt32(CommonError.Script_InitFailed), Severity.Fatal, null);  
                    }
                }
            }

            // Both a passed check and a non-null server are required for true.
            return retValue && (realTimeTestManagerServer != null);
        }



        //////////////////////////////////////////////////////////////////////////////////////////
        // @brief   Check the version of the RTT Manager. 
        // @date    30.01.2018	
        // 
        private bool CheckRTTVersion(string realtimeMangerVersion)
        {
            // Reset first, so a later server that passes re-enables replay after an earlier
            // failure.
            replayPossible = true;
            // The version string is compared part by part. For example, "1.8" and "1.10" pass,
            // and "1.6" and "1.6.5" fail.
            Version requiredRttVersion = new Version(1, 7);

            string rttMan_Version1 = realtimeMangerVersion;
            // new Version throws on text that is not a version. CreateRTTManager catches that and
            // treats it as an init failure.
            Version rttManagerVersion = new Version(rttMan_Version1);

            if (rttManagerVersion < requiredRttVersion)
            {
                replayPossible = false;
            }

            return replayPossible;
        }


        //////////////////////////////////////////////////////////////////////////////////////////
        // @brief  Event-handling: Notification of content changes in sequence data 
        // @date    12.02.2018	
        // @param   RTTSequence:    RTTM sequence object
        // @param   seqArg:         RTTM sequence name, state and event caller number
        // 
        public void UpdateSequenceStatus(object RTTSequence, SequenceEventArgs seqArg)
        {
            // Called through the OnSequenceUpdate subscription with the sequence name, state and
            // caller number built by the event handler.
            RTTMSequenceState myState = seqArg.SequenceState;
            int nCaller = seqArg.Caller;
            string mySequenceName = seqArg.SequenceName;

            CanReplayRecorder actReplayRecorder = null;

            // Matching is by sequence name. Events whose name matches no recorder, such as the
            // empty name sent on a test engine reset, are ignored.
            actReplayRecorder = FindReplayRecorderBySequenceName(mySequenceName);

            //Only state changes of the sequence are handled
            if ((actReplayRecorder != null) && (nCaller == 3))
            {
                switch (myState)
                {
                    // The board stopped the sequence itself, so StopCanReplay(true) only clears
                    // the running flag, and listeners then receive ReplayEventArgs(false). Nothing
                    // is raised when the replay was not marked as running.
                    case RTTMSequenceState.RTTMSC_AL_STOP:
                        if ((realtimeBoard != null) && 
                            (actReplayRecorder.IsReplayRunning) && 
                            (actReplayRecorder.StopCanReplay(true)))
                        {
                            if (this.OnReplayStatusChanged != null)
                            {
                                ReplayEventArgs playRec = new ReplayEventArgs(false);
                                this.OnReplayStatusChanged(actReplayRecorder, playRec);
                            }
                        }
                        break;

                    // A pause is turned into a stop: StopCanReplay(false) calls Stop on the
                    // sequence before listeners are told the replay has ended.
                    case RTTMSequenceState.RTTMSC_PAUSED:
                        if ((realtimeBoard != null) &&
                            (actReplayRecorder.IsReplayRunning) &&
                            (actReplayRecorder.StopCanReplay(false)))
                        {
                            if (this.OnReplayStatusChanged != null)
                            {
                                ReplayEventArgs playRec = new ReplayEventArgs(false);
                                this.OnReplayStatusChanged(actReplayRecorder, playRec);
                            }
                        }
                        break;

                    // Both the running and the start state mark the replay as running, including
                    // runs not started through StartCanReplay.
                    case RTTMSequenceState.RTTMSC_RUNNING:
                    case RTTMSequenceState.RTTMSC_START:

                        actReplayRecorder.IsReplayRunning = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the first recorder whose sequence name equals the given one, or null if none
        /// does.
        /// </summary>
        private CanReplayRecorder FindReplayRecorderBySequenceName(string sequenceName)
        {
            CanReplayRecorder replayRecorder = null;

            foreach (CanReplayRecorder recorder in canReplayRecorderMap.Values)
            {
                string seqName = recorder.Sequence.Name;
                if (seqName == sequenceName)
                {
                    replayRecorder = recorder;
                    break;
                }
            }

            return replayRecorder;
        }

        /// <summary>
        /// Routes every handler update into UpdateSequenceStatus.
        /// </summary>
        private void Subscribe()
        {
            rttSequenceEventHandler.OnSequenceUpdate += new RTTManagerSequencesEventHandler.SequenceUpdateHandler(UpdateSequenceStatus);
        }

        /// <summary>
        /// The sequence leaves the board before the recorder leaves the map, so the count below
        /// only sees the other recorders. When none remains, events are disconnected, the
        /// connection flag is cleared and the server is shut down. Returns false for an unknown
        /// controller; otherwise it returns the map removal result, replaced by Disconnect's result
        /// in the last-recorder case.
        /// </summary>
        public bool RemoveCanReplayRecorder(string controllerName)
        {
            CanReplayRecorder actReplayRecorder = null;
            bool retStatus = false;
            try
            {
                if (canReplayRecorderMap.TryGetValue(controllerName, out actReplayRecorder))
                {
                    actReplayRecorder.RemoveRTTSequence();

                    retStatus = canReplayRecorderMap.Remove(controllerName);

                    actReplayRecorder.Dispose();

                    if (GetActiveRecorder() == 0)
                    {
                       retStatus = rttSequenceEventHandler.Disconnect();
                       alreadyAssignedToRTTEvents = false;

                       ShutdownRTTManagerServer();
                    }
                }
            }
            catch (Exception)
            {
                // Do nothing in case of an error, because we do not need the removement
                // of the Replay recorder really for the function of the desktop app.
            }

            return retStatus;
        }

        /// <summary>
        /// Requires replayPossible, a recorder for the controller and a board with the given name.
        /// The board is only looked up as a check, since the recorder starts its own sequence. A
        /// null server throws, which gives false.
        /// </summary>
        public bool StartCanReplay(string controllerName, string boardName, Int64 platformConnection)
        {
            bool retValue = false;
            try
            {
                if (replayPossible)
                {
                    CanReplayRecorder replayRecorder = null;

                    if (canReplayRecorderMap.TryGetValue(controllerName, out replayRecorder))
                    {
                        IRTBoard board = realTimeTestManagerServer.AccessBoard(boardName);
                        if (board != null)
                        {
                            retValue = replayRecorder.StartCanReplay();
                        }
                    }
                }
            }
            catch (Exception)
            {            
            }

            return retValue;
         }

        /// <summary>
        /// Passes false so that the recorder calls Stop on its sequence. Returns false for an
        /// unknown controller or when replay is disabled.
        /// </summary>
        public bool StopCanReplay(string controllerName)
        {
            bool retValue = false;
            try
            {
                if (replayPossible)
                {
                    CanReplayRecorder replayRecorder = null;

                    if (canReplayRecorderMap.TryGetValue(controllerName, out replayRecorder))
                    {
                        retValue = replayRecorder.StopCanReplay(false);
                    }
                }
            }
            catch (Exception)
            {
            }

            return retValue;
        }

        //////////////////////////////////////////////////////////////////////////////////////////
        // @brief   Release the COM Objects from RealTimeTestManager. 
        // @date    09.02.2018	
        // 
        public bool ShutdownRTTManagerServer()
        {
            // Releases the board before the server and clears both, so a later CreateRTTManager
            // and PrepareForReplay create them again. Sequences held by recorders are not released
            // here. Always returns true.
            if (realtimeBoard != null)
            {
                Marshal.ReleaseComObject(realtimeBoard);
                realtimeBoard = null;
            }

            if (realTimeTestManagerServer != null)
            {
                Marshal.ReleaseComObject(realTimeTestManagerServer);
                realTimeTestManagerServer = null;
            }

            return true;
        }

       //////////////////////////////////////////////////////////////////////////////////////////
       // @brief   Get the sample time of engine design model. 
       // @date    01.01.2018	
       // @return  sample time
       // 
        public double GetModelSampleRate()
        {
            // The default of 1e-3 applies until settings are given through Initialize.
            // FindReplayRecorder hands the value to each new recorder, which uses it for the
            // converter's -s argument.
            double modelSampleRate = 1e-3;

            if (scriptEngineSettings != null)
            {
                modelSampleRate = scriptEngineSettings.SamplingRate;
            }

            return modelSampleRate;
        }

    }
}
