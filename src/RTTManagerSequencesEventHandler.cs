using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using torneTec.RealTimeTesting.CmnDsRTTMServerInterfacesLib;
using torneTec.BusNavigator.BusConfigurationDocument;
using torneTec.BusNavigator.Internal;


namespace torneTec.BusNavigator.BusNavigatorScriptEngine
{
    /// <summary>
    /// COM sink for the board's sequence collection. Each callback is turned into a
    /// SequenceEventArgs with a fixed caller number: 1 remove, 3 state change, 4 reset, 5 error, 6
    /// create.
    /// </summary>
    public class RTTManagerSequencesEventHandler : _IRTSequencesEvents
    {
        public delegate void SequenceUpdateHandler(Object objSequence, SequenceEventArgs e);
        public event SequenceUpdateHandler OnSequenceUpdate;

    
        private int m_NumberOfAdvisedObjects = 0;
        private System.Runtime.InteropServices.ComTypes.IConnectionPoint connectionPoint;
        /// <summary>
        /// -1 means not advised. Disconnect skips Unadvise until Connect has stored a valid cookie.
        /// </summary>
        private int iCookie = -1;


        /// <summary>
        /// Returns false when the collection is not a connection point container, or when
        /// FindConnectionPoint or Advise throws.
        /// </summary>
        public bool Connect(IRTSequences rtSequences)
        {
            bool retValue = false;

            System.Runtime.InteropServices.ComTypes.IConnectionPointContainer cpc = rtSequences as System.Runtime.InteropServices.ComTypes.IConnectionPointContainer;
            if (cpc != null)
            {
                Guid sinkid = typeof(_IRTSequencesEvents).GUID;
                try
                {
                    System.Runtime.InteropServices.ComTypes.IEnumConnectionPoints cpenum;
                    cpc.EnumConnectionPoints(out cpenum);

                    cpc.FindConnectionPoint(ref sinkid, out connectionPoint);
                    connectionPoint.Advise(this, out iCookie);
                    m_NumberOfAdvisedObjects++;
                    retValue = true;
                }
                catch (Exception)
                {
             
                }
             }
            return retValue ;
        }


        public bool Disconnect()
        {
            if ((connectionPoint != null) && (iCookie >= 0))
            {
                try
                {
                    connectionPoint.Unadvise(iCookie);
                    m_NumberOfAdvisedObjects--;
                    // The connection point is dropped only when the advise count reaches zero. The
                    // cookie keeps its last value.
                    if (m_NumberOfAdvisedObjects == 0)
                        connectionPoint = null;
                }
                catch (Exception)
                {             
                }
            }

            return true;
        }



        /** @brief
        * When a sequence was created, this method will be called.
        *
        * @param Sequence The new sequence.
        */
        public void OnCreate(IRTSequence Sequence)
        {
            if (OnSequenceUpdate != null)
            {
                RTTMSequenceState state1 = RTTMSequenceState.RTTMSC_IDLE;
                SequenceEventArgs seqEventArgs = new SequenceEventArgs(state1, Sequence.Name, 6);
                OnSequenceUpdate(Sequence, seqEventArgs);
            }
        }

        /** @brief
        * When a sequence has a stop by error, this method will be called.
        *
        * @param Sequence The sequence that stops by error.
        */
        public void OnError(IRTSequence Sequence)
        {
            if (OnSequenceUpdate != null)
            {
                RTTMSequenceState state1 = RTTMSequenceState.RTTMSC_FINISHED;
                SequenceEventArgs seqEventArgs = new SequenceEventArgs(state1, Sequence.Name, 5);
                OnSequenceUpdate(Sequence, seqEventArgs);
            }
        }

        /** @brief
         * When a sequence will be removed this method will be called.
         *
         * @param Name The name of the sequence to be removed.
         */
        public void OnRemove(string Name)
        {
            if (OnSequenceUpdate != null)
            {
                RTTMSequenceState state = RTTMSequenceState.RTTMSC_FINISHED;
                SequenceEventArgs seqEventArgs = new SequenceEventArgs(state, Name, 1);
                // The sequence object is gone by now, so only its name is passed and the sender is
                // null.
                OnSequenceUpdate(null, seqEventArgs);
            }
        }

        /** @brief
         * When the complete test engine gets initially reset or reinitialized this method will be
         * called.
         *
         */
        public void OnResetTestEngine()
        {
            if(OnSequenceUpdate != null)
            {
                RTTMSequenceState valueState = RTTMSequenceState.RTTMSC_AL_STOP;
                // A reset has no single sequence, so the name is empty and no recorder will match
                // it.
                SequenceEventArgs seqEventArgs = new SequenceEventArgs(valueState, string.Empty, 4);
                OnSequenceUpdate(null, seqEventArgs);
            }
        }


        /** @brief
         * When the state of sequence has changed this method will be called.
         *
         * @param Sequence The changed sequence.
         *
         * @param NewState The ACTUALLY state of the sequence.
         */
        public void OnStateChanged(IRTSequence Sequence,
                                   RTTMSequenceState NewState)
        {
            if (OnSequenceUpdate != null)
            {
                SequenceEventArgs seqEventArgs = new SequenceEventArgs(NewState, Sequence.Name, 3);
                OnSequenceUpdate(Sequence, seqEventArgs);
           }
        }

        /** @brief
        * When the sequence has written own logs this method will be called
        *
        * @param Sequence The sequence that has written logs.
        *
        * @param Output The output that was written by the sequence.
        */
        public void OnWrite(IRTSequence Sequence, string Output)
        {
        }
    }
}
