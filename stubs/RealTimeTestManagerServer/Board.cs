// Plain stand-in for the real-time board behind the real-time test manager server: it keeps the
// sequences created on it and reports their state changes to the advised event sinks, on the
// calling thread. Nothing is replayed on hardware; the board's side ends or pauses a sequence
// through Sequence.ChangeState.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using torneTec.RealTimeTesting.CmnDsRTTMServerInterfacesLib;

namespace RealTimeTestManagerServer
{
    public class Board : IRTBoard
    {
        private static readonly Dictionary<string, Board> s_Boards = new Dictionary<string, Board>();
        private readonly Sequences m_Sequences = new Sequences();

        /// <summary>
        /// One board per name, shared by every server instance as the hardware is.
        /// </summary>
        public static Board Get(string BoardName)
        {
            lock (s_Boards)
            {
                Board board;
                if (!s_Boards.TryGetValue(BoardName, out board))
                {
                    board = new Board();
                    s_Boards.Add(BoardName, board);
                }
                return board;
            }
        }

        public IRTSequences Sequences
        {
            get { return m_Sequences; }
        }
    }

    public class Sequences : IRTSequences, IEnumerable<Sequence>, IConnectionPointContainer, IConnectionPoint
    {
        private readonly List<Sequence> m_Sequences = new List<Sequence>();
        private readonly Dictionary<int, _IRTSequencesEvents> m_Sinks = new Dictionary<int, _IRTSequencesEvents>();
        private int m_Created;
        private int m_NextCookie;

        public int Count
        {
            get { return m_Sequences.Count; }
        }

        public IRTSequence Item(string Name)
        {
            return m_Sequences.Find(sequence => sequence.Name == Name);
        }

        public IRTSequence Create(string SequenceFile, byte[] Parameters, RTTMSequenceChannel Channel, int ExecutionMode, int Priority, string ErrorMessage)
        {
            m_Created++;
            Sequence sequence = new Sequence(this, Path.GetFileNameWithoutExtension(SequenceFile) + "_" + m_Created, Parameters);
            m_Sequences.Add(sequence);
            return sequence;
        }

        internal void Remove(Sequence Sequence)
        {
            if (m_Sequences.Remove(Sequence))
            {
                Report(sink => sink.OnRemove(Sequence.Name));
            }
        }

        // As with a COM event, what a sink throws does not reach the caller.
        internal void Report(Action<_IRTSequencesEvents> Callback)
        {
            foreach (_IRTSequencesEvents sink in new List<_IRTSequencesEvents>(m_Sinks.Values))
            {
                try
                {
                    Callback(sink);
                }
                catch (Exception)
                {
                }
            }
        }

        public IEnumerator<Sequence> GetEnumerator()
        {
            return m_Sequences.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        // The one connection point is the collection itself; nothing here enumerates it.
        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
        {
            ppEnum = null;
        }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            ppCP = riid == typeof(_IRTSequencesEvents).GUID ? this : null;
        }

        public void GetConnectionInterface(out Guid pIID)
        {
            pIID = typeof(_IRTSequencesEvents).GUID;
        }

        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC)
        {
            ppCPC = this;
        }

        public void Advise(object pUnkSink, out int pdwCookie)
        {
            pdwCookie = m_NextCookie++;
            m_Sinks.Add(pdwCookie, (_IRTSequencesEvents)pUnkSink);
        }

        public void Unadvise(int dwCookie)
        {
            m_Sinks.Remove(dwCookie);
        }

        public void EnumConnections(out IEnumConnections ppEnum)
        {
            ppEnum = null;
        }
    }

    public class Sequence : IRTSequence
    {
        private readonly Sequences m_Sequences;
        private readonly string m_Name;
        private readonly byte[] m_Parameters;

        internal Sequence(Sequences Sequences, string Name, byte[] Parameters)
        {
            m_Sequences = Sequences;
            m_Name = Name;
            m_Parameters = Parameters;
        }

        public string Name
        {
            get { return m_Name; }
        }

        /// <summary>
        /// The parameter bytes the sequence was created with, as the board holds them.
        /// </summary>
        public byte[] Parameters
        {
            get { return m_Parameters; }
        }

        public void Run(object Arguments)
        {
            ChangeState(RTTMSequenceState.RTTMSC_RUNNING);
        }

        public void Stop()
        {
            ChangeState(RTTMSequenceState.RTTMSC_FINISHED);
        }

        public void Remove()
        {
            m_Sequences.Remove(this);
        }

        /// <summary>
        /// Reports a new state to the sinks; the board's side ends a running sequence by itself
        /// with RTTMSC_AL_STOP or pauses it with RTTMSC_PAUSED.
        /// </summary>
        public void ChangeState(RTTMSequenceState State)
        {
            m_Sequences.Report(sink => sink.OnStateChanged(this, State));
        }
    }
}
