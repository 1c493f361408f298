using System;
using System.Diagnostics;
using System.Threading;

namespace torneTec.BusNavigator.BusNavigatorScriptEngine
{   
    public delegate void DataReceivedHandler(object sender, DataReceivedEventArgs outLine);
    /// <summary>
    /// Runs one command-line process and blocks the calling thread until it exits. Each non-empty
    /// standard output or standard error line is forwarded to StdOutReceived or StdErrReceived
    /// subscribers as it arrives.
    /// </summary>
    public class ProcessCaller
    {
        // string variable to store the user specified file path
        string FileName;
        string Arguments;        
        string WorkingDirectory;

        bool isRunning = false;

        public string fileName
        {
            get
            {
                return FileName;
            }
            set
            {
                FileName = value;
            }
        }

        public string arguments
        {
            get
            {
                return Arguments;
            }
            set
            {
                Arguments = value;
            }
        }
        
        public string workingDirectory
        {
            get
            {
                return WorkingDirectory;
            }
            set
            {
                WorkingDirectory = value;                
            }
        }

               
        public event DataReceivedHandler StdOutReceived;
        public event DataReceivedHandler StdErrReceived;
        public int SleepTime = 100;
        Process process;
       

        /// <summary>
        /// Default constructor
        /// </summary>
        public ProcessCaller(){
                       
        }

        /// <summary>
        /// Start the process.
        /// </summary>
        public void Start()
        {
            // The check and the set happen under one lock, so of two concurrent Start calls only
            // one gets through and the other throws.
            lock (this)
            {
                if (isRunning)
                    throw new ApplicationException("Asynchronous operation already running");

                isRunning = true;
            }

            // DoWork runs on the caller's thread, so Start only returns after the process has
            // exited; the instance can then be started again.
            DoWork();
            isRunning = false;
        }

        public void DoWork()
        {

            StartProcess();
            // Polls HasExited every SleepTime milliseconds (100 by default), then waits until the
            // redirected output and error have been read to their end, so every line has been
            // handled when DoWork returns.
            while (!process.HasExited)
            {
                Thread.Sleep(SleepTime);
            }
            process.WaitForExit();
            process.Dispose();
        }

        /// <summary>
        /// Start the Command line Process
        /// </summary>
        protected virtual void StartProcess()
        {            
           //Start the command line process 
           process = new Process();
           // UseShellExecute must be false for standard output and standard error to be
           // redirected.
           process.StartInfo.UseShellExecute = false; //Don't use shell execute
           process.StartInfo.RedirectStandardOutput = true; //Redirect the output
           process.StartInfo.RedirectStandardError = true; //Redirect the Error
           process.StartInfo.CreateNoWindow = true; //Create no window
           //Set the File Name
           process.StartInfo.FileName = FileName;
           process.StartInfo.Arguments = Arguments;
           process.StartInfo.WorkingDirectory = WorkingDirectory;
           //Start the Process
           process.Start();
           // The handler is attached before BeginOutputReadLine. No lines are raised until the
           // asynchronous read begins, so none are missed between Start and this line.
           process.OutputDataReceived += new DataReceivedEventHandler(ReadStdOut);           
           process.BeginOutputReadLine();
           process.ErrorDataReceived += new DataReceivedEventHandler(ReadStdErr);
           process.BeginErrorReadLine();
        }

        // Forwards the incoming standard output line to the subscribers.
        private void ReadStdOut(object sender, DataReceivedEventArgs outLine)
        {
            
            // A null Data marks the end of the stream. Empty lines are dropped as well, so
            // subscribers only ever see non-empty text.
            if (!string.IsNullOrEmpty(outLine.Data))
            {
                // Copying to a local first means a subscriber removed on another thread cannot
                // leave a null delegate between the check and the call.
                DataReceivedHandler handler = StdOutReceived;
                if (handler != null)
                    handler(this, outLine);
            }
        }

        // Forwards the incoming standard error line to the subscribers.
        private void ReadStdErr(object sender, DataReceivedEventArgs outLine)
        {
            if (!string.IsNullOrEmpty(outLine.Data))
            {
                DataReceivedHandler handler = StdErrReceived;
                if (handler != null)
                    handler(this, outLine);
            }
        }
    }
}
