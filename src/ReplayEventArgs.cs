using System;

namespace torneTec.BusNavigator.BusNavigatorScriptEngine
{
    /// <summary>
    /// A simple class implementing the EventArgs and contains the status vars to be triggered 
    /// whenever a change occurs.
    /// </summary>
    public class ReplayEventArgs : System.EventArgs
    {
        private bool stateChanged;
        public bool StateChanged
        {
            get
            {
                return stateChanged;
            }
        }

        /// <summary>
        /// This method creates a new instance of the Event Args specific to the BN Replay,
        /// based on the state to be notified to the calling method/UI.
        /// </summary>
        /// <param name="stateChanged">
        /// A <see cref="System.Boolean"/> as Status of the replay being notified to other 
        /// modules (typically to the UI TaskBars).
        /// </param>
        public ReplayEventArgs(bool stateChanged)
        {
            // Fixed at construction; the event args are read-only afterwards.
            this.stateChanged = stateChanged;
        }
    }
}
