/*
 * Wraps one CAN replay sequence on a real-time board for one controller. Initialize takes the
 * tools path from the test manager server and builds the sequence file path. PrepareForReplay
 * stores the controller, the settings and the replay data; for a text recording it first runs an
 * external converter, whose standard output supplies the mat file path and the message count.
 * CreateRTTSequence encodes these values and creates the sequence from the bcg file.
 * StartCanReplay and StopCanReplay drive the sequence and keep the sequenceIsRunning flag, which
 * the owning engine also sets from sequence events, and RemoveRTTSequence removes and releases it.
 * Each step reads fields the step before it writes, so the calls are expected in this order.
 */
using System;
using System.Globalization;
using System.Diagnostics;
using torneTec.RealTimeTesting.CmnDsRTTMServerInterfacesLib;
using torneTec.BusNavigator.BusConfigurationDocument;
using torneTec.BusNavigator.Internal;
using System.Collections.Generic;

namespace torneTec.BusNavigator.BusNavigatorScriptEngine
{

    public class CanReplayRecorder : IDisposable
    {
        /// <summary>
        /// Joined with RTT_SEQUENCEFILE in Initialize. With a tools path of C:\Tools the sequence
        /// file becomes C:\Tools\RTTSequence_CanReplay.bcg.
        /// </summary>
        private static string FILE_EXTENSION_BCG = ".bcg";
        private static string RTT_SEQUENCEFILE = "RTTSequence_CanReplay";

        /// <summary>
        /// Message count handed to the sequence. It comes from PrepareForReplay when that count is
        /// zero or more; otherwise writeStreamInfo parses it from the converter output.
        /// </summary>
        private int numberOfFreeRawMessages;
        /// <summary>
        /// Data file passed to the sequence: either the given replay path or the path printed by
        /// the converter.
        /// </summary>
        private string matFileNameAndPath;
        private string bcgFilePath;
        private string pythonToolsPath;
        /// <summary>
        /// A new caller is created for each conversion, and Dispose only drops the reference.
        /// </summary>
        private ProcessCaller processCaller;
        /// <summary>
        /// Stored by Initialize and written into the converter's -s argument.
        /// </summary>
        private double modelSampleRate;
        private string controllerName;
        private string startPathFreeRawMessages;

        private IRTSequence sequenceReference;
        /// <summary>
        /// Set by StartCanReplay and cleared by StopCanReplay. It is also written from outside
        /// through IsReplayRunning.
        /// </summary>
        private bool sequenceIsRunning;


        //Replay Settings:
        private bool autoRepeatType;
        private double timeIntervall;
        private long numberOfPasses;
        /// <summary>
        /// Read only by UpdateRecorderSettings to decide whether the interval or the passes are
        /// zeroed. It is not encoded into the sequence parameters.
        /// </summary>
        private long repeatType;

        public string ControllerName {get {return controllerName; } }
        /// <summary>
        /// The public setter lets event handling mark the replay as running when the sequence
        /// reports a start that did not go through StartCanReplay.
        /// </summary>
        public bool IsReplayRunning { get { return sequenceIsRunning; } set { sequenceIsRunning = value; } }
        public IRTSequence Sequence { get { return sequenceReference; } }

        public CanReplayRecorder()
         {
            autoRepeatType = false;
            timeIntervall = 0;
            numberOfPasses = 0;
            repeatType = 0;
         }

        ~CanReplayRecorder()
        {
        }


        /// <summary>
        /// When the server is null, only the sample rate is stored. The paths stay unset and false
        /// is returned, so the caller must not use this recorder further.
        /// </summary>
        public bool Initialize(IRTRealTimeTestManagerServer rttManagerServer, double sampleRate)
        {
            bool retValue = false;
            modelSampleRate = sampleRate;

            if (rttManagerServer != null)
            {
                pythonToolsPath = rttManagerServer.PythonToolsPath;
                bcgFilePath = System.IO.Path.Combine(pythonToolsPath, RTT_SEQUENCEFILE + FILE_EXTENSION_BCG);

                retValue = true;
             }

            return retValue;
        }


        //////////////////////////////////////////////////////////////////////////////////////////
        // @brief   Prepare the replay recorder. 
        // @date    23.01.2018	
        // @param   freeRawMessagePath: start path of the free raw messages
        // @param   replayFilePath: path of the data file
        public bool PrepareForReplay(string controllerName,
                                        string freeRawMessagePath, 
                                        string replayFilePath, 
                                        ReplaySettingsObject replaySettings, 
                                        int numberOfFreeRawMessages)
        {
            try
            {
                this.controllerName = controllerName;
                startPathFreeRawMessages = freeRawMessagePath;
                // Settings are applied before the branch, so both the conversion path and the
                // direct path encode the same interval, passes and auto repeat values.
                UpdateRecorderSettings(replaySettings);

                // A negative count marks replayFilePath as a text recording. The converter then
                // produces the mat file, and writeStreamInfo fills in the path and the count. For
                // example, -1 with a txt file starts a conversion, while 250 with a mat file
                // stores both values as given.
                if (numberOfFreeRawMessages < 0)
                {
                    //Call converter here for the txt file
                    return ConvertToMATFile(replayFilePath);
                }
                else
                {
                    this.numberOfFreeRawMessages = numberOfFreeRawMessages;
                    matFileNameAndPath = replayFilePath;
                }

                return true;
            }
            catch (Exception e)
            {
                // Any exception, including one raised while running the converter, is logged with
                // its message and gives false.
                ErrorHandler.AddToLogFile(Convert.ToInt32(CommonError.Script_PrepareRecorderFailed), Severity.Fatal, e.Message);  
            }

            return false;
        }


        //////////////////////////////////////////////////////////////////////////////////////////
        // @brief   Create the RTTM sequency (bcg file).
        // @date    23.01.2018	
        // 
        public bool CreateRTTSequence(string boardName, IRTBoard board, IRTRealTimeTestManagerServer rttManagerServer)
        {
            IRTSequences rttSequences = null;
            bool retValue = false;
            try
            {
                if (rttManagerServer != null && rttManagerServer != null)
                {
                    //Access the RealTime board here:
                    rttSequences = board.Sequences;

                    //Encode the parameters for the CanReplay:
                    byte[] canReplayParams = rttManagerServer.EncodeToByteStream(new object[] {
                                            numberOfFreeRawMessages,
                                            matFileNameAndPath,
                                            startPathFreeRawMessages,
                                            autoRepeatType,
                                            numberOfPasses,
                                            timeIntervall});

                    //Create the CanReplay sequence:
                    string myErrorMsg = "";

                    //Activate the Replay Sequence
                    sequenceReference = rttSequences.Create(bcgFilePath,
                                                     canReplayParams,
                                                     RTTMSequenceChannel.RTTMSC_ALPHALIB_V3_5,
                                                     (int)RTTMSequenceExecutionMode.RTTMSEM_NORMAL,
                                                     0,
                                                     myErrorMsg);

                    if (sequenceReference != null)
                    {
                        retValue = true;
                    }
                    
                }
            }
            catch (Exception)
            {
                ErrorHandler.AddToLogFile(Convert.ToInt32(CommonError.Script_PrepareFailed), Severity.Fatal, null);    
            }

            return retValue;

        }

        //////////////////////////////////////////////////////////////////////////////////////////
        // @brief   Start the RTTM sequency.
        // @date    25.01.2018	
        // 
        public bool StartCanReplay()
        {
            bool retValue = false;

            try
            {
                // A second start while the flag is set does nothing and returns false.
                if ((sequenceReference != null) && (!sequenceIsRunning))
                {
                    // If Run throws, the flag stays false and the method returns false.
                    sequenceReference.Run(null);
                    retValue = true;
                    sequenceIsRunning = true;
                }
            }
            catch(Exception)
            {
                retValue = false;               
            }

            return retValue;
        }

        //////////////////////////////////////////////////////////////////////////////////////////
        // @brief  Stop the RTTM sequency. 
        //         This method is uses by another to threads. (Replay UI Thread, RTT thread to stop
        //         the sequency (RTT)
        //         To stop the sequency by the replay UI thread we can not call the sequenceReference.Stop()
        //         because its not the owner of the instance.
        // @date    25.01.2018	
        // @param   - isSequenceRunning
        // 
        public bool StopCanReplay(bool isSequenceRunning)
        {
            bool retValue = false;
            try
            {
                // Stop is called only when the caller passes false. Passing true, as event
                // handling does after the board has stopped the sequence itself, only clears the
                // flag.
                if ((sequenceReference != null) && (sequenceIsRunning) && (!isSequenceRunning))
                {
                    sequenceReference.Stop();
                }
                // The flag is cleared whenever no exception occurs, even when there is no
                // sequence, so that case also returns true.
                sequenceIsRunning = false;
                retValue = true;
            }
            catch(Exception)
            {
                retValue = false;
            }

            return retValue;
        }


        /// <summary>
        /// Removes the sequence from the board, releases its COM wrapper and clears the reference.
        /// Returns false when there is no sequence or when a step throws.
        /// </summary>
        public bool RemoveRTTSequence()
        {
            bool retValue = false;
            try
            {
                if (sequenceReference != null)
                {
                    sequenceReference.Remove();
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(sequenceReference);
                    sequenceReference = null;
                    retValue = true;
                }
            }
            catch (Exception)
            {
                retValue = false;
            }

            return retValue;
        }

        //////////////////////////////////////////////////////////////////////////////////////////
        // @brief  Function to convert the txt file from free raw message file to mat file.
        // @date    13.02.2018	
        private bool ConvertToMATFile(string fileNamePath)
        {
            // Check if the tools path and the file name are available.
            if ((pythonToolsPath.Length != 0) && (fileNamePath.Length != 0))
            {
                // The converter executable is expected in the tools directory. With a sample rate
                // of 0.001 and the file C:\data\log.txt, the argument line becomes -c -s 0.001 -f
                // "C:\data\log.txt".
                string matConverterApp = "datarecord2mat.exe";          
                String filePathExe = System.IO.Path.Combine(pythonToolsPath, matConverterApp);

                // Invariant culture always writes a dot as the decimal separator, so the rate is
                // never written as 0,001 under other locales.
                String modelSampleStr = Convert.ToString(modelSampleRate, CultureInfo.InvariantCulture.NumberFormat);
                string printToConsoleParam = "-c ";
                string timeStampDataParam = "-s";
                string timeStampStr = printToConsoleParam + timeStampDataParam + " " + modelSampleStr;

                //Text file path
                String fileParam = timeStampStr + " -f " + "\"" + fileNamePath + "\"";

                return RunMatConverterApplication(filePathExe, fileParam);
            }

            // Reached when the tools path or the file name is empty; no process is started.
            return false;
        }

        //////////////////////////////////////////////////////////////////////////////////////////
        // @brief   Functions to start the converter for creating the mat file. 
        //          Run the process and get data
        // @date    13.02.2018	
        // 
        private bool RunMatConverterApplication(string fileName, string fileParam)
        {
            // Handlers are attached before Start so that output read during the run reaches them.
            processCaller = new ProcessCaller();

            processCaller.fileName = fileName;
            processCaller.arguments = fileParam;
            processCaller.StdErrReceived += new DataReceivedHandler(writeErrorStreamInfo);
            processCaller.StdOutReceived += new DataReceivedHandler(writeStreamInfo);
            // Returns once the process has exited and its lines have been handled, so the mat path
            // and message count from writeStreamInfo are set.
            processCaller.Start();

            // Returns true whatever the converter printed. A failed parse and any error output are
            // only logged.
            return true;
        }


        /// <summary>
        /// Handles one standard output line of the converter by splitting it at the first '|': the
        /// text before it is the message count and the text after it is the mat path. For
        /// 1200|C:\out\rec.mat, the count becomes 1200 and the path becomes C:\out\rec.mat. Lines
        /// without '|' are ignored.
        /// </summary>
        private void writeStreamInfo(object sender, DataReceivedEventArgs e)
        {
            int x = 0;
            string streamMsg = e.Data;
            string numOfMsgStr = "";

            x = streamMsg.IndexOf("|");

            if (x != -1)
            {
                // The path is set before the count is parsed, so it keeps the new value even when
                // parsing fails.
                matFileNameAndPath = streamMsg.Substring(x+1);
                numOfMsgStr = streamMsg.Substring(0,x);
                try
                {
                    // A count that is not a number is logged, and numberOfFreeRawMessages keeps
                    // its previous value.
                    numberOfFreeRawMessages = Convert.ToInt32(numOfMsgStr);
                }

                catch (FormatException ex)
                {
                    ErrorHandler.AddToLogFile(Convert.ToInt32(CommonError.Script_PrepareRecorderFailed), Severity.Fatal, ex.Message);  
                }

            }
        }

        /// <summary>
        /// Every error output line is logged as fatal but does not change the result of the
        /// conversion.
        /// </summary>
        private void writeErrorStreamInfo(object sender, DataReceivedEventArgs e)
        {
            ErrorHandler.AddToLogFile(Convert.ToInt32(CommonError.Script_PrepareRecorderFailed), Severity.Fatal, e.Data); 
        }

        private void processCompletedOrCanceled(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Copies the replay settings and zeroes whichever value does not apply to the chosen
        /// repeat type. A null settings object leaves the previous values in place, and any
        /// exception is swallowed.
        /// </summary>
        private void UpdateRecorderSettings(ReplaySettingsObject replaySettings)
        {
            try
            {
                //Get all values from the current replay session (settings like: single, replay, loop)
                if (replaySettings != null)
                {
                    repeatType = replaySettings.RepeatType;
                    timeIntervall = replaySettings.GeneralInterval;
                    numberOfPasses = replaySettings.GeneralPasses;
                    autoRepeatType = replaySettings.GeneralAutoRepeat;

                    if (autoRepeatType == true)
                    {
                        autoRepeatType = true;
                    }
                    else
                    {
                        autoRepeatType = false;
                    }

                    // Repeat types 0 and 1 clear the interval, type 2 clears the passes, and any
                    // other value keeps both. For example, type 2 with 5 passes and a 0.5 interval
                    // encodes 0 passes and a 0.5 interval.
                    if (repeatType == 0)
                    {
                        timeIntervall = 0;
                    }
                    else if (repeatType == 1)
                    {
                        timeIntervall = 0;
                    }
                    else if (repeatType == 2)
                    {
                        numberOfPasses = 0;
                    }
                }
            }
            catch (Exception)
            {               
            }

        }

        /// <summary>
        /// Removes the sequence if it is still present; after RemoveRTTSequence the reference is
        /// already null, so that step is skipped. Exceptions are swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (sequenceReference != null)
                {
                    sequenceReference.Remove();
                    sequenceReference = null;
                }
                if (processCaller != null)
                {
                    processCaller = null;
                }
            }
            catch (Exception)
            {
            }
        }

    }
}
