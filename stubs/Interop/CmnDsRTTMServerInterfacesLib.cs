// Stand-in for the real-time test manager server's interop library
// (torneTec.RealTimeTesting.CmnDsRTTMServerInterfacesLib): plain interfaces and enums with only the
// members used here.
namespace torneTec.RealTimeTesting.CmnDsRTTMServerInterfacesLib
{
    public enum RTTMSequenceState
    {
        RTTMSC_IDLE,
        RTTMSC_START,
        RTTMSC_RUNNING,
        RTTMSC_PAUSED,
        RTTMSC_FINISHED,
        RTTMSC_AL_STOP
    }

    public enum RTTMSequenceChannel
    {
        RTTMSC_ALPHALIB_V3_5
    }

    public enum RTTMSequenceExecutionMode
    {
        RTTMSEM_NORMAL
    }

    public interface IRTRealTimeTestManagerServer
    {
        string Version { get; }
        string PythonToolsPath { get; }
        IRTBoard AccessBoard(string BoardName);
        byte[] EncodeToByteStream(object[] Values);
    }

    public interface IRTBoard
    {
        IRTSequences Sequences { get; }
    }

    public interface IRTSequences
    {
        int Count { get; }
        IRTSequence Item(string Name);
        IRTSequence Create(string SequenceFile, byte[] Parameters, RTTMSequenceChannel Channel, int ExecutionMode, int Priority, string ErrorMessage);
    }

    public interface IRTSequence
    {
        string Name { get; }
        void Run(object Arguments);
        void Stop();
        void Remove();
    }

    public interface _IRTSequencesEvents
    {
        void OnCreate(IRTSequence Sequence);
        void OnError(IRTSequence Sequence);
        void OnRemove(string Name);
        void OnResetTestEngine();
        void OnStateChanged(IRTSequence Sequence, RTTMSequenceState NewState);
        void OnWrite(IRTSequence Sequence, string Output);
    }
}
