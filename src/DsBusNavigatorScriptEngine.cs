/*
 * Manages replay clients for a COM host and allocates free raw messages. InitScriptEngine must run
 * first: it creates the internal class used for free raw message allocation and a CanScriptEngine
 * whose status events flow back into the replay objects. Clients live as ReplayObject entries in
 * m_lstReplayObject and are found by their IBnReplay reference or by their numeric ID. Start and
 * stop requests only set a flag; the real start or stop happens when ReplayConfigurationChanged
 * closes the outermost ReplayConfigurationChanging bracket. An update to a running client is
 * staged in a second list and swapped in once that client has stopped.
 */
using System;
using System.Runtime.InteropServices;
using torneTec.BusNavigator.Internal; // Automation interface BnBusNavigatorScriptEngine
using torneTec.BusNavigator.Automation.Internal; // Automation interface BnReplay
using System.Collections.Generic; // For List


using torneTec.BusNavigator.BusScriptGeneratorInterfaces;

using torneTec.BusNavigator.BusConfigurationDocument;

namespace torneTec.BusNavigator.BusNavigatorScriptEngine
{
    #region ATTRIBUTES & INTERFACES:  Only ClassInterface (None) recommended, Default is given.

    // ClassInterface attribute: Specifies the type of the interface that will be generated for the class
    // Important: Generate "ClassInterface(ClassInterfaceType.None)" and implement a custom coclass interface (e.g. "IBnBusNavigatorScriptEngine") 
    // otherwise changes within the implemented interfaces will lead to an unpredictable behavior for the users (since the layout and function 
    // ID's can change).

    /// ClassInterface(ClassInterfaceType.None): Specifies the type of the interface that will be generated for the class (None: only the interfaces 
    /// that are explicitly implemented are visible to COM)
    /// ComDefaultInterface: Specifies a custom interface as the default interface to expose to COM instead of the type's late-bound default 
    /// (IDispatch or IUnknown depending on the ClassInterface (attribute) that has been exposed for the class). To expose a default interface, 
    /// the DsBusNavigatorScriptEngine class has to implement the interface, and the exposed interface (IDsBusNavigatorScriptEngine) has to be 
    /// visible for COM.

    #endregion
      
    #region DsBusNavigatorScriptEngine (COCLASS)

    [ClassInterface(ClassInterfaceType.None)] 
    [ComDefaultInterface(typeof(IBnBusNavigatorScriptEngine))] 
    [ComVisible(true)] 

    public class DsBusNavigatorScriptEngine : System.IDisposable, IBnBusNavigatorScriptEngine
    {
        #region class Members

        /// <summary>
        /// Nesting depth of ReplayConfigurationChanging/ReplayConfigurationChanged pairs; replay
        /// objects are only reconciled when it drops back to zero.
        /// </summary>
        int m_NumberOfClientStateChanging;
        
        /// <summary>
        /// List of replay objects for replay client instances (CAN/TRC Replay)
        /// </summary>
        private List<ReplayObject> m_lstReplayObject;       
        /// <summary>
        /// Replacements built by UpdateReplayClient while the original client is still replaying.
        /// The original points to its replacement through UpdatedObjectID, matched against the
        /// replacement's ID, until ReplayConfigurationChanged swaps them.
        /// </summary>
        private List<ReplayObject> m_lstReplayObjectUpdated;

       /// <summary>
        /// Script engine settings which include ExprimentalMessage settings (not relevant for TRCReplay) and GenerationSettings
        /// </summary>
        IBnBusNavigatorScriptEngineSettings m_ScriptEngineSettings;
        
        /// <summary>
        /// Freeraw message provider (required for free raw message generation) 
        /// </summary>
        IBnFreeRawMessageProvider m_FreeRawMessageProvider;

        /// <summary>
        /// script engine internal class object (required for free raw mesasge generation)
        /// </summary>
        ScriptEngineInternalClass m_ScriptEngineInternalClass;

        
        // Replay Options
        
        /// <summary>
        /// Replay client ID
        /// </summary>
        ushort ReplayClientID;       
        
                
        /// <summary>
        /// Target name to run Replay
        /// </summary>
        string m_BoardName;

        /// <summary>
        /// Target name to run Replay
        /// </summary>
        string m_DeviceDriverBoardName;

        /// <summary>
        /// Communication channel for replay
        /// </summary>
        int m_Connection;
        /// <summary>
        /// Same object as the free raw message provider, cast in InitScriptEngine;
        /// PreparationForMPSysten uses it to turn a start path prefix into a board name.
        /// </summary>
        IBnMPHelper m_MPHelper;

        /// <summary>
        /// RTT version reported by CanScriptEngine.Initialize, shown in the version mismatch
        /// message when AddReplayClient finds replay impossible.
        /// </summary>
        string m_rttVersion;
        /// <summary>
        /// Set by CanScriptEngine.Initialize; while false, AddReplayClient creates no replay
        /// objects and only logs the version mismatch.
        /// </summary>
        bool m_isReplayPossible;
        CanScriptEngine m_canScriptEngine;
        #endregion

        #region Constructor and Destructor

        /// <summary>
        /// Only creates the two empty lists and resets the options; nothing usable exists until
        /// InitScriptEngine succeeds.
        /// </summary>
        public DsBusNavigatorScriptEngine()
        {
            try
            {
                m_lstReplayObject = new List<ReplayObject>();
                m_lstReplayObjectUpdated = new List<ReplayObject>();
                m_ScriptEngineSettings = null;
                m_FreeRawMessageProvider = null;
                m_ScriptEngineInternalClass = null;
                ReplayClientID = 0;
                m_BoardName = string.Empty;
                m_DeviceDriverBoardName = string.Empty; ;
                // Starts at -1, so the first SetConnection call with any other value is pushed to
                // the replay objects.
                m_Connection = -1;                
                m_MPHelper = null;
                 m_canScriptEngine = null;
                m_rttVersion = "";
            }
            catch (System.Exception)
            {
            }
        }
       
        /// <summary>
        /// The finalizer runs the same Dispose as an explicit call, so replay objects still in
        /// either list are disposed when the engine is collected.
        /// </summary>
        ~DsBusNavigatorScriptEngine()
        {
            ((System.IDisposable)this).Dispose();
        }
        /// <summary>
        /// Disposes every replay object in both lists, then clears the lists, so a second Dispose
        /// call (for example explicit, then from the finalizer) finds nothing left to dispose
        /// again.
        /// </summary>
        void System.IDisposable.Dispose()
        {
            try
            {
                if (m_lstReplayObject != null)
                {
                    foreach (ReplayObject tempReplayObject in m_lstReplayObject)
                    {
                        tempReplayObject.Dispose();
                    }
                    m_lstReplayObject.Clear();
                }

                if (m_lstReplayObjectUpdated != null)
                {
                    foreach (ReplayObject tempReplayObject in m_lstReplayObjectUpdated)
                    {
                        tempReplayObject.Dispose();
                    }
                    m_lstReplayObjectUpdated.Clear();
                }

                if (m_ScriptEngineInternalClass != null)
                {
                    // Only drops the reference; the internal class is not disposed here.
                    m_ScriptEngineInternalClass = null;
                }

            }
            catch (System.Exception)
            {
                return;
            }
        }

        #endregion


        #region Private methods

        /// <summary>
        /// check whether the replay object is the list or not (pass paramter as reference IBnReplay)
        /// </summary>
        /// <param name="ReplayInfo">replay client object</param>
        /// <returns>ReplayObject</returns>
        private ReplayObject CheckReplayObjects(IBnReplay ReplayInfo)
        {
            // Matches by object identity, not by equality, so a different IBnReplay object
            // describing the same file counts as a new client.
            foreach (ReplayObject tempReplayObject in m_lstReplayObject)
            {
                if (Object.ReferenceEquals(tempReplayObject.ReplayInfo, ReplayInfo))
                {
                   return tempReplayObject;
                }
            }
            return null;
        }

        /// <summary>
        /// check whether the replay object is the list or not (pass paramter as controller name)
        /// </summary>
        /// <param name="ReplayObjectID">controller name</param>
        /// <returns>ReplayObject</returns>
        private ReplayObject CheckReplayObjects(string ReplayObjectID)
        {
            // Used by the replay status event, which only knows the controller name. The numeric
            // ID is converted to text for the comparison, so ID 3 matches the name "3".
            foreach (ReplayObject tempReplayObject in m_lstReplayObject)
            {
                if (String.Compare(Convert.ToString(tempReplayObject.ID), ReplayObjectID) == 0)
                {
                    return tempReplayObject;
                }
            }
            return null;
        }
        #endregion

        #region IBnBusNavigatorScriptEngine Members

        /// <summary>
        /// Script engine initilization code
        /// </summary>
        /// <param name="ScriptEngineSettings">Script engine settings object, that contains all script generation settings and time settings</param>
        /// <param name="FreeRawMessageProvider">Free raw message provider object, required to request free raw message for Experimental message object</param>
        /// <returns>Status of initialization process</returns>
        bool IBnBusNavigatorScriptEngine.InitScriptEngine(IBnBusNavigatorScriptEngineSettings ScriptEngineSettings, IBnFreeRawMessageProvider FreeRawMessageProvider)
        {
            
            // Both objects are required: the settings configure the CAN script engine, and the
            // provider is also used as the multi-processor helper.
            if (ScriptEngineSettings == null || FreeRawMessageProvider == null)
            {
                return false;
            }

            m_ScriptEngineSettings = ScriptEngineSettings;
            m_FreeRawMessageProvider = FreeRawMessageProvider;

           
            // The provider must also implement IBnMPHelper. This cast runs before the try block,
            // so a failed cast reaches the caller as an exception instead of a false result.
            m_MPHelper = (IBnMPHelper)FreeRawMessageProvider;
            try
            {
                //Create object to ScriptEngineInternalClass 
                m_ScriptEngineInternalClass = new ScriptEngineInternalClass(m_ScriptEngineSettings, m_FreeRawMessageProvider);                

                //can replay
                m_canScriptEngine = new CanScriptEngine();
                // Initialize reports two results: ret for success and m_isReplayPossible for
                // whether replay can run with the detected RTT version.
                bool ret = m_canScriptEngine.Initialize(m_ScriptEngineSettings, out m_isReplayPossible, out m_rttVersion);
                if (ret)
                {
                    // The status handler is attached only when replay is possible. If ret is true
                    // but replay is impossible, the method still returns true without the handler,
                    // and AddReplayClient later logs the version mismatch instead of adding
                    // clients.
                    if (m_isReplayPossible)
                    {
                        m_canScriptEngine.OnReplayStatusChanged += new CanScriptEngine.ReplayItemUpdateHandler(OnReplayObjectStatusChanged);
                        return true;
                    }
                }
                return ret;
            }
            catch (System.Exception)
            {
                // Any exception during setup is logged and turns into false; fields assigned
                // before the failure keep their new values.
                ErrorHandler.AddToLogFile(Convert.ToInt32(CommonError.EVENT_BN_SCRIPTENGININE_INIT_FAILED), Internal.Severity.SEVERITY_ERROR, null);
            }
            return false;
        }
       

        /// <summary>
        /// Create ExpreimentalMessage, it will allocate free raw message file and return start path
        /// </summary>
        /// <param name="StartPath">Start path of free raw message file</param>
        /// <param name="VariablePath">return start path of allocated free raw message</param>
        /// <returns>status of free raw message allocation</returns>
        bool IBnBusNavigatorScriptEngine.CreateExperimentalMessage(bool TXMessage, string StartPath, IBnVariable VariablePath)
        {

            // The output path is cleared before allocation, so on any failure the caller sees an
            // empty TrcPath rather than a stale one.
            string resultStartPath = "";
            VariablePath.TrcPath = "";
            try
            {
                // Needs InitScriptEngine to have set the internal class; if it has not, the call
                // throws a NullReferenceException, which the catch below logs as a failed
                // allocation.
                if (!((IScriptEngineInternal_dNET)m_ScriptEngineInternalClass).AllocateFreeRawMessage(StartPath, out resultStartPath))
                {
                    return false;
                }
                
                VariablePath.TrcPath = resultStartPath;                
                return true;
            }
            catch (System.Exception)
            {
                ErrorHandler.AddToLogFile(Convert.ToInt32(CommonError.EVENT_BN_ALLOCATE_FRM_FAILED), Internal.Severity.SEVERITY_ERROR, null);
                return false;
            }
        }


        /// <summary>
        /// Remove ExpreimentalMessage, it will deallocate free raw message file
        /// </summary>
        /// <param name="VariablePath">start path of allocated free raw message to remove</param>
        /// <returns>status of free raw message deallocation</returns>
        bool IBnBusNavigatorScriptEngine.RemoveExperimentalMessage(IBnVariable VariablePath)
        {
            // The path is read outside the try block, so a null VariablePath reaches the caller as
            // an exception.
            string StartPath = VariablePath.TrcPath;
            try
            {
                if (!((IScriptEngineInternal_dNET)m_ScriptEngineInternalClass).DeallocateFreeRawMessage(StartPath))
                {
                    return false;
                }
                
                return true;
            }
            catch (System.Exception)
            {
                ErrorHandler.AddToLogFile(Convert.ToInt32(CommonError.EVENT_BN_ALLOCATE_FRM_FAILED), Internal.Severity.SEVERITY_ERROR, null);
                return false;
            }
        }


        /// <summary>
        /// Add replay client for replay/experimental
        /// </summary>
        /// <param name="ReplayInfo">replay object</param>
        /// <returns>status of adding replay client</returns>
        bool IBnBusNavigatorScriptEngine.AddReplayClient(IBnReplay ReplayInfo)
        {
            // A null client is rejected before the lock, so no log entry is written for it.
            if (ReplayInfo == null)
            {
                return false;
            }
           
            bool functionReturnStatus = false;
            try
            {                
                lock (m_lstReplayObject)
                {
                    // A client already in the list (same reference) and any call made before
                    // SetBoard has provided a board name are both ignored silently, and the method
                    // returns false.
                    if ((CheckReplayObjects(ReplayInfo) == null) && !String.IsNullOrEmpty(m_BoardName))
                    {
                        if (m_isReplayPossible)
                        {
                            string BoardName = m_BoardName;
                            // BoardName starts as the global board and may be replaced by the
                            // board resolved from the client's start path. The result is kept in
                            // m_DeviceDriverBoardName, which UpdateReplayClient later uses for
                            // replacement objects.
                            string SupportedStartPath = PreparationForMPSysten(ReplayInfo.StartPathFreeRawMessages, ref BoardName);
                            m_DeviceDriverBoardName = BoardName;
                            ScriptEngineInternalError retStatus = ScriptEngineInternalError.E_NOERROR;
                            // The ID is taken with post-increment, so the first client gets 0 and
                            // the next 1. The ID is used up even when this client is not kept.
                            // Being a ushort, it wraps to 0 after 65535 in the default unchecked
                            // context.
                            ReplayObject newReplayObject = new ReplayObject(BoardName, ReplayInfo, SupportedStartPath, m_canScriptEngine,ReplayClientID++ , out retStatus);                                
                            
                            // Each known error status is logged and leaves functionReturnStatus
                            // false; only E_NOERROR with a successfully parsed file puts the
                            // object into the list.
                            if (retStatus == ScriptEngineInternalError.E_TrcFile_ParseStarted)
                            {
                                ErrorHandler.AddToLogFile(Convert.ToInt32(CommonError.EVENT_BN_PARSE_TRC_FILE_STARTED), Internal.Severity.SEVERITY_ERROR, new string[] { });
                                ErrorHandler.AddToLogView(Convert.ToInt32(CommonError.EVENT_BN_PARSE_TRC_FILE_STARTED), Internal.Severity.SEVERITY_ERROR, new string[] { });
                            }
                            else if (retStatus == ScriptEngineInternalError.E_LogFile_MultiSession)
                            {
                                ErrorHandler.AddToLogFile(Convert.ToInt32(CommonError.EVENT_BN_LOGFILE_MULTISESSION_NOT_POSSIBLE), Internal.Severity.SEVERITY_ERROR, new string[] { });
                                ErrorHandler.AddToLogView(Convert.ToInt32(CommonError.EVENT_BN_LOGFILE_MULTISESSION_NOT_POSSIBLE), Internal.Severity.SEVERITY_ERROR, new string[] { });
                            }
                            else if (retStatus == ScriptEngineInternalError.E_TxtFileForMAT_NotFound)
                            {
                                ErrorHandler.AddToLogView(Convert.ToInt32(CommonError.EVENT_BN_TXTFORMAT_FILE_NOT_FOUND), Internal.Severity.SEVERITY_ERROR, new string[] { ReplayInfo.FilePath.Trim() });
                            }
                            else if (retStatus == ScriptEngineInternalError.E_TxtFileForMAT_Invalid)
                            {
                                ErrorHandler.AddToLogView(Convert.ToInt32(CommonError.EVENT_BN_TXTFORMAT_FILE_INVALID), Internal.Severity.SEVERITY_ERROR, new string[] { ReplayInfo.FilePath.Trim() });
                            }
                            else if ((newReplayObject != null) && (retStatus == ScriptEngineInternalError.E_NOERROR))
                            {
                                if (newReplayObject.FileParsedSuccessfully)
                                {
                                    m_lstReplayObject.Add(newReplayObject);
                                    functionReturnStatus = true;
                                }
                                else
                                {                                        
                                    ErrorHandler.AddToLogFile(Convert.ToInt32(CommonError.EVENT_BN_INVALID_TRC_FILE), Internal.Severity.SEVERITY_ERROR, new string[] { ReplayInfo.FilePath });
                                }
                            }
                            // An object that is in the list keeps its resources; this block
                            // releases only the ones that were built but not kept.
                            if (newReplayObject != null)
                            {
                                // Disposes every object that did not parse, as it is not kept in
                                // the list.
                                if (!newReplayObject.FileParsedSuccessfully)
                                {
                                    newReplayObject.Dispose();
                                }
                            }
                        }
                        else
                        {
                            // Reached only when Initialize found replay impossible; the RTT
                            // version goes into the message so it can be compared.
                            ErrorHandler.AddToLogFile(Convert.ToInt32(CommonError.EVENT_BN_RTT_VERSION_MISMATCH), Internal.Severity.SEVERITY_ERROR, new string[] { m_rttVersion });
                            ErrorHandler.AddToLogView(Convert.ToInt32(CommonError.EVENT_BN_RTT_VERSION_MISMATCH), Internal.Severity.SEVERITY_ERROR, new string[] { m_rttVersion });
                            
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
            return functionReturnStatus;
        }


        /// <summary>
        /// Splits a start path at its first "/BusSystems". For "Platform1/BusSystems/CAN", the
        /// position is 9, so the prefix "Platform1" is resolved to a board name and
        /// "BusSystems/CAN" is returned. Without the marker, the path comes back unchanged and
        /// BoardName keeps the value passed in.
        /// </summary>
        private string PreparationForMPSysten(string StartPath, ref string BoardName)
        {
            string test = StartPath;
            try
            {
                int BusSystemsPos = StartPath.IndexOf("/BusSystems");
                if (BusSystemsPos != -1)
                {
                    test = test.Substring(0, BusSystemsPos);
                    BoardName = m_MPHelper.GetBoardName(test);
                    StartPath = StartPath.Remove(0, BusSystemsPos + 1);
                }
                return StartPath;
            }
            catch (System.ArgumentNullException)
            {
                // When an ArgumentNullException is raised, both the board name and the returned
                // path come back empty.
                BoardName = "";
                test = "";
                return test;
            }
        }
       
        /// <summary>
        /// Remove replay client for replay/experimental. It will be removed only when Replay session is not running
        /// </summary>
        /// <param name="ReplayInfo">replay object</param>
        /// <returns>status of remove replay client</returns>
        bool IBnBusNavigatorScriptEngine.RemoveReplayClient(IBnReplay ReplayInfo)
        {
            if (ReplayInfo == null)
            {
                return false;
            }
            
            bool functionStatus = false;
            ReplayObject tempReplayObject;
            try
            {                
                // Looking up and removing happen under the same lock as AddReplayClient, so an add
                // and a remove cannot interleave on the list.
                lock (m_lstReplayObject)
                {
                    tempReplayObject = CheckReplayObjects(ReplayInfo);
                    if (tempReplayObject != null)
                    {
                        // A running client cannot be removed; the caller must stop it through
                        // StopReplayForClient and ReplayConfigurationChanged first.
                        if (tempReplayObject.m_ReplayIsRunning)
                        {
                            ErrorHandler.AddToLogFile(Convert.ToInt32(CommonError.EVENT_BN_REMOVE_REPLAY_CLIENT_NOT_POSSIBLE), Internal.Severity.SEVERITY_ERROR, null);
                            return false;                            
                        }

                        m_lstReplayObject.Remove(tempReplayObject);

                        tempReplayObject.Dispose();
                        functionStatus = true;
                    }                    
                    else
                    {
                        // A client that is not in the list counts as already removed, so the
                        // result is true and the server shutdown check below is skipped.
                        return true;
                    }                    
                }


                // Removing the last client shuts down the RTT manager server; AddReplayClient does
                // not restart it here.
                if (m_lstReplayObject.Count <= 0)
                {
                    m_canScriptEngine.ShutdownRTTManagerServer();
                }         

            }
            catch (System.Exception)
            {
                ErrorHandler.AddToLogFile(Convert.ToInt32(CommonError.EVENT_BN_REMOVE_REPLAY_CLIENT_FAILED), Internal.Severity.SEVERITY_ERROR, null);
            }
            return functionStatus;
        }


        /// <summary>
        /// Update replay object either in mode or Physical file path of replay object
        /// </summary>
        /// <param name="ReplayInfo">replay object</param>
        /// <param name="UpdateType">updation type</param>
        /// <returns></returns>
        bool IBnBusNavigatorScriptEngine.UpdateReplayClient(IBnReplay ReplayInfo, ReplayClientUpdateType UpdateType)
        {
            // An invalid update type is rejected before any lookup, even for a client that is not
            // yet known.
            if (UpdateType == ReplayClientUpdateType.REPLAYCLIENT_UPDATE_INVALID)
            {
                return false;
            }

            ReplayObject tempReplayObject = CheckReplayObjects(ReplayInfo);

            // An unknown client is treated as new, so its result is whatever AddReplayClient
            // returns, including false for a null client.
            if (tempReplayObject == null)
            {
                return ((IBnBusNavigatorScriptEngine)this).AddReplayClient(ReplayInfo);
            }

            if (string.IsNullOrEmpty(m_BoardName))
            {
                return false;
            }


            try
            {
                // A running client cannot be replaced directly. A new object is built from the new
                // settings, keeps the old start path, and waits in m_lstReplayObjectUpdated until
                // ReplayConfigurationChanged stops the old one and swaps the new one in.
                if (tempReplayObject.m_ReplayIsRunning)
                {
                    // A replacement staged by an earlier update is dropped before the new one is
                    // built, so it neither stays orphaned nor removes the new one's MAT file.
                    ReplayObject stagedReplayObject = m_lstReplayObjectUpdated.Find(tempStagedObject => tempStagedObject.ID == tempReplayObject.UpdatedObjectID);
                    if (stagedReplayObject != null)
                    {
                        m_lstReplayObjectUpdated.Remove(stagedReplayObject);
                        stagedReplayObject.Dispose();
                    }
                    // The new ID is kept in a local so the same value can be stored in the running
                    // object's UpdatedObjectID below.
                    ushort newReplayClientID = ReplayClientID++;

                    ScriptEngineInternalError retStatus = ScriptEngineInternalError.E_NOERROR;
                    ReplayObject newReplayObject = new ReplayObject(m_DeviceDriverBoardName, ReplayInfo, tempReplayObject.StartPathFreeRawMessages, m_canScriptEngine,newReplayClientID, out retStatus);
                    
                    if (retStatus == ScriptEngineInternalError.E_TrcFile_ParseStarted)
                    {
                        ErrorHandler.AddToLogFile(Convert.ToInt32(CommonError.EVENT_BN_PARSE_TRC_FILE_STARTED), Internal.Severity.SEVERITY_ERROR, new string[] { });
                        ErrorHandler.AddToLogView(Convert.ToInt32(CommonError.EVENT_BN_PARSE_TRC_FILE_STARTED), Internal.Severity.SEVERITY_ERROR, new string[] { });
                        // On any error status the new object is returned without being staged, and
                        // the running client keeps any earlier link in UpdatedObjectID.
                        return false;
                    }
                    if (retStatus == ScriptEngineInternalError.E_LogFile_MultiSession)
                    {
                        ErrorHandler.AddToLogFile(Convert.ToInt32(CommonError.EVENT_BN_LOGFILE_MULTISESSION_NOT_POSSIBLE), Internal.Severity.SEVERITY_ERROR, new string[] { });
                        ErrorHandler.AddToLogView(Convert.ToInt32(CommonError.EVENT_BN_LOGFILE_MULTISESSION_NOT_POSSIBLE), Internal.Severity.SEVERITY_ERROR, new string[] { });
                        return false;
                    }
                    if (retStatus == ScriptEngineInternalError.E_TxtFileForMAT_NotFound)
                    {
                        ErrorHandler.AddToLogView(Convert.ToInt32(CommonError.EVENT_BN_TXTFORMAT_FILE_NOT_FOUND), Internal.Severity.SEVERITY_ERROR, new string[] { ReplayInfo.FilePath.Trim() });
                        return false;
                    }
                    if (retStatus == ScriptEngineInternalError.E_TxtFileForMAT_Invalid)
                    {
                        ErrorHandler.AddToLogView(Convert.ToInt32(CommonError.EVENT_BN_TXTFORMAT_FILE_INVALID), Internal.Severity.SEVERITY_ERROR, new string[] { ReplayInfo.FilePath.Trim() });
                        return false;
                    }
                    // Staging happens even when the file did not parse; only the status codes
                    // above prevent it.
                    m_lstReplayObjectUpdated.Add(newReplayObject);
                    tempReplayObject.UpdatedObjectID = newReplayClientID;
                    return true;
                }
                else
                {
                    // When not running, a settings-only update changes the existing object in
                    // place, and its success decides the result.
                    if (UpdateType == ReplayClientUpdateType.REPLAYCLIENT_UPDATE_SETTINGS)
                    {
                        if (tempReplayObject.UpdateReplaySettings(ReplayInfo))
                        {
                            return true;
                        }
                        return false;
                    }
                    else
                    {
                        // Any other update type rebuilds the object. The old start path is kept so
                        // the free raw message location stays the same, while the old object is
                        // removed and disposed first.
                        string temp = tempReplayObject.StartPathFreeRawMessages;
                        m_lstReplayObject.Remove(tempReplayObject);
                        tempReplayObject.Dispose();
                        tempReplayObject = null;

                        ScriptEngineInternalError retStatus = ScriptEngineInternalError.E_NOERROR;
                        ReplayObject newReplayObject = new ReplayObject(m_DeviceDriverBoardName, ReplayInfo, temp, m_canScriptEngine,ReplayClientID++, out retStatus);
                        
                        // From here on, the old object is already gone. An error status returns
                        // false and leaves this client out of the list, and a later
                        // UpdateReplayClient call adds it again.
                        if (retStatus == ScriptEngineInternalError.E_TrcFile_ParseStarted)
                        {
                            ErrorHandler.AddToLogFile(Convert.ToInt32(CommonError.EVENT_BN_PARSE_TRC_FILE_STARTED), Internal.Severity.SEVERITY_ERROR, new string[] { });
                            ErrorHandler.AddToLogView(Convert.ToInt32(CommonError.EVENT_BN_PARSE_TRC_FILE_STARTED), Internal.Severity.SEVERITY_ERROR, new string[] { });
                            return false;
                        }
                        if (retStatus == ScriptEngineInternalError.E_LogFile_MultiSession)
                        {
                            ErrorHandler.AddToLogFile(Convert.ToInt32(CommonError.EVENT_BN_LOGFILE_MULTISESSION_NOT_POSSIBLE), Internal.Severity.SEVERITY_ERROR, new string[] { });
                            ErrorHandler.AddToLogView(Convert.ToInt32(CommonError.EVENT_BN_LOGFILE_MULTISESSION_NOT_POSSIBLE), Internal.Severity.SEVERITY_ERROR, new string[] { });
                            return false;
                        }
                        if (retStatus == ScriptEngineInternalError.E_TxtFileForMAT_NotFound)
                        {
                            ErrorHandler.AddToLogView(Convert.ToInt32(CommonError.EVENT_BN_TXTFORMAT_FILE_NOT_FOUND), Internal.Severity.SEVERITY_ERROR, new string[] { ReplayInfo.FilePath.Trim() });
                            return false;
                        }
                        if (retStatus == ScriptEngineInternalError.E_TxtFileForMAT_Invalid)
                        {
                            ErrorHandler.AddToLogView(Convert.ToInt32(CommonError.EVENT_BN_TXTFORMAT_FILE_INVALID), Internal.Severity.SEVERITY_ERROR, new string[] { ReplayInfo.FilePath.Trim() });
                            return false;
                        }

                        // The rebuilt object is listed even if its file failed to parse; the
                        // return value tells the caller whether parsing succeeded.
                        m_lstReplayObject.Add(newReplayObject);
                        return newReplayObject.FileParsedSuccessfully;
                    }
                   
                }
            }
            catch (System.Exception)
            {
                return false;
            }
        }

      

        /// <summary>
        /// Signal for completion of replay configuration change (add/remove/update/start/stop replay client)
        /// </summary>
        void IBnBusNavigatorScriptEngine.ReplayConfigurationChanged()
        {            
            // Closes one ReplayConfigurationChanging bracket. For example, after two Changing
            // calls the first Changed brings the count from 2 to 1 and returns, and the second
            // brings it to 0 and reconciles. A Changed call without a matching Changing leaves the
            // count at -1, so nothing is reconciled.
            m_NumberOfClientStateChanging--;
            if (m_NumberOfClientStateChanging != 0)
                return;
            if (m_lstReplayObject == null) return;
            if (m_lstReplayObject.Count <= 0)
                return;
            try
            {
                // Compares each client's actual state with its requested ToBeReplayed flag and
                // starts or stops it to match. Clients that already match are left alone.
                for (int index =0; index < m_lstReplayObject.Count;index++)
                {
                    ReplayObject ro = m_lstReplayObject[index];
                    if (ro.m_ReplayIsRunning != ro.ToBeReplayed)
                    {
                        if (!ro.m_ReplayIsRunning && ro.ToBeReplayed)
                        {
                            // IsReplayRunning on the host object is set only after a successful
                            // start. A failed start leaves the mismatch in place, so the next
                            // reconciliation tries again.
                            if (ro.StartReplay())
                            {
                                ro.ReplayInfo.IsReplayRunning = true;
                            }
                        }
                        else if (ro.m_ReplayIsRunning && !ro.ToBeReplayed)
                        {
                            if (ro.StopReplay())
                            {
                                ro.ReplayInfo.IsReplayRunning = false;

                                // After a successful stop, a replacement staged by
                                // UpdateReplayClient takes the old object's place. UpdatedObjectID
                                // stays -1 when no update was staged.
                                if (ro.UpdatedObjectID != -1)
                                {
                                    ReplayObject temp = m_lstReplayObjectUpdated.Find(tempReplayObject => tempReplayObject.ID == ro.UpdatedObjectID);
                                    if (temp != null)
                                    {
                                        // The replacement goes in at the same index, so the list
                                        // order is kept and the loop goes on with the next element
                                        // without skipping or repeating one.
                                        m_lstReplayObject.RemoveAt(index);
                                        ro.Dispose();
                                        ro = null;
                                        m_lstReplayObject.Insert(index, temp);
                                        m_lstReplayObjectUpdated.Remove(temp);
                                    }
                                }
                            }
                        }
                    }

                }

                // The server is shut down only if no clients remain after reconciling.
                if (m_lstReplayObject.Count <= 0)
                {
                    m_canScriptEngine.ShutdownRTTManagerServer();
                }      
            }
            catch (System.Exception)
            {
                ErrorHandler.AddToLogFile(Convert.ToInt32(CommonError.EVENT_BN_REPLAY_CONFIGURATION_CHANGE_FAILED), Internal.Severity.SEVERITY_ERROR, null);
            }
        }
       
        /// <summary>
        /// Signal for start of replay configuration change (add/remove/update/start/stop replay client)
        /// </summary>
        void IBnBusNavigatorScriptEngine.ReplayConfigurationChanging()
        {
            // Only counts the nesting; ReplayConfigurationChanged must be called once for each
            // call here before any start or stop is carried out.
            m_NumberOfClientStateChanging++;
        }

       
        /// <summary>
        /// set flag to start replay for replay client
        /// </summary>
        /// <param name="ReplayInfo">replay client object (can/trc)</param>
        /// <returns>status of replay client start</returns>
        bool IBnBusNavigatorScriptEngine.StartReplayForClient(IBnReplay ReplayInfo)
        {
            // Returns false for a null client, an empty list or an unknown client; otherwise it
            // only marks the client to be started at the next reconciliation.
            bool retStatus = false;
            if (ReplayInfo == null)
            {
                return retStatus;
            }
            if (m_lstReplayObject.Count <= 0)
            {
                return retStatus;
            }
            
            ReplayObject tempobject = CheckReplayObjects(ReplayInfo);
            if (tempobject != null)
            {
                tempobject.ToBeReplayed = true;
                retStatus = true;          
            }
            else
            {
                return retStatus;
            }          
            return retStatus;
        }

        /// <summary>
        /// set flag to stop replay for replay client
        /// </summary>
        /// <param name="ReplayInfo">replay client object</param>
        /// <returns>status of replay client stop</returns>
        bool IBnBusNavigatorScriptEngine.StopReplayForClient(IBnReplay ReplayInfo)
        {
            // Same as StartReplayForClient but clears the flag. The stop, and any swap to a staged
            // replacement, happens in ReplayConfigurationChanged.
            bool retStatus = false;
            if (ReplayInfo == null || m_lstReplayObject.Count <= 0)
            {
                return retStatus;
            }
          
           ReplayObject tempobject =  CheckReplayObjects(ReplayInfo);
            if (tempobject != null)
            {
                tempobject.ToBeReplayed = false;
                retStatus = true;                
            }
           return retStatus;
        }

        /// <summary>
        /// Set boardname in free raw message file
        /// </summary>
        /// <param name="BoardName">board name</param>
        void IBnBusNavigatorScriptEngine.SetBoard(string BoardName)
        {
            // The comparison ignores case and surrounding spaces, so "CAN1 " and "can1" count as
            // the same board and nothing is propagated. The new name is stored untrimmed, and a
            // null argument throws here.
            if (String.Compare(BoardName.Trim(), m_BoardName.Trim(),true) == 0)
                return;

            // A non-empty board name here is what lets AddReplayClient and UpdateReplayClient
            // create replay objects.
            m_BoardName = BoardName;
            foreach (ReplayObject tempReplayObject in m_lstReplayObject)
            {
                // Existing objects get the global board name, even if AddReplayClient had resolved
                // a different board from their start path.
                tempReplayObject.BoardName = m_BoardName;
            }
        }

        /// <summary>
        /// set connection id for free raw message file
        /// </summary>
        /// <param name="Connection">connection id</param>
        void IBnBusNavigatorScriptEngine.SetConnection(int Connection)
        {
            // Only a changed value is stored and passed on to every existing replay object.
            if (m_Connection == Connection)
                return;

            m_Connection = Connection;
            foreach (ReplayObject tempReplayObject in m_lstReplayObject)
            {
                tempReplayObject.Connection = m_Connection;
            }
        }
        #endregion

        #region IBnBusNavigatorScriptEngine Members

        // Properties

        /// <summary>
        /// Get number of active replay client instances (currently replaying)
        /// </summary>
        int IBnBusNavigatorScriptEngine.RunningReplayClients
        {
            // Needs the CanScriptEngine created in InitScriptEngine; before that, the getter
            // throws a NullReferenceException.
            get 
            {
                // call for RTTServer
                return m_canScriptEngine.GetActiveRecorder();
            }
        }
       
        /// <summary>
        /// Get number of Idle replay client instances (not replaying, Idle)
        /// </summary>
        int IBnBusNavigatorScriptEngine.ActiveReplayClients
        {
            // Also reads the active-recorder count from the CanScriptEngine, so it needs
            // InitScriptEngine to have run first.
            get
            {
                //call for RTTServer
                return m_canScriptEngine.GetActiveRecorder();
            }
        }

        #endregion

        # region Replay Event
        
        /// <summary>
        /// Raised by the CanScriptEngine when a recorder's replay state changes. The recorder's
        /// controller name is matched to the replay object's ID, so events for unknown controllers
        /// are ignored.
        /// </summary>
        private void OnReplayObjectStatusChanged(Object recorder, ReplayEventArgs eventArg)
        {
            try
            {
                // A sender that is not a CanReplayRecorder throws here and ends up in the catch
                // below, which only logs.
                CanReplayRecorder rec = (CanReplayRecorder)recorder;
                string controllerName = rec.ControllerName;
                bool stateChanged = eventArg.StateChanged;

                ReplayObject tempReplayObject = CheckReplayObjects(controllerName);
                if (tempReplayObject != null)
                {
                    tempReplayObject.Running = stateChanged;
                    // When the replay ended on its own, ToBeReplayed is cleared so the requested
                    // state matches, and the next ReplayConfigurationChanged does not start the
                    // client again.
                    if (!stateChanged) // if replay ended by rtt
                        tempReplayObject.ToBeReplayed = false;
                }
            }
            catch (System.Exception)
            {
                ErrorHandler.AddToLogView(Convert.ToInt32(CommonError.EVENT_BN_REMOVE_REPLAY_CLIENT_NOT_POSSIBLE), Internal.Severity.SEVERITY_ERROR, null);
            }
        }
        #endregion
    }
    #endregion class DsBusNavigatorScriptEngine : IBnBusNavigatorScriptEngine
}
