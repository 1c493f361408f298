// Stand-in for the host application's interop library (torneTec.BusNavigator.Internal): the
// interfaces through which the host drives the script engine, with only the members used here.
using torneTec.BusNavigator.Automation.Internal;

namespace torneTec.BusNavigator.Internal
{
    public enum Severity
    {
        Info,
        Warning,
        Fatal,
        SEVERITY_ERROR
    }

    public enum ReplayClientUpdateType
    {
        REPLAYCLIENT_UPDATE_INVALID,
        REPLAYCLIENT_UPDATE_SETTINGS,
        REPLAYCLIENT_UPDATE_FILE
    }

    public interface IBnBusNavigatorScriptEngineSettings
    {
        double SamplingRate { get; }
        string RTPlayerTemplatePath { get; }
        string RTLibSearchPath { get; }
    }

    public interface IBnFreeRawMessageProvider
    {
        bool AllocateFreeRawMessages(IBnVariable Variable, string StartPath, int NumberOfMessages);
        bool DeAllocateFreeRawMessages(IBnVariable Variable);
    }

    public interface IBnMPHelper
    {
        string GetBoardName(string ProcessorPath);
    }

    public interface IBnBusNavigatorScriptEngine
    {
        bool InitScriptEngine(IBnBusNavigatorScriptEngineSettings ScriptEngineSettings, IBnFreeRawMessageProvider FreeRawMessageProvider);
        bool CreateExperimentalMessage(bool TXMessage, string StartPath, IBnVariable VariablePath);
        bool RemoveExperimentalMessage(IBnVariable VariablePath);
        bool AddReplayClient(IBnReplay ReplayInfo);
        bool RemoveReplayClient(IBnReplay ReplayInfo);
        bool UpdateReplayClient(IBnReplay ReplayInfo, ReplayClientUpdateType UpdateType);
        void ReplayConfigurationChanged();
        void ReplayConfigurationChanging();
        bool StartReplayForClient(IBnReplay ReplayInfo);
        bool StopReplayForClient(IBnReplay ReplayInfo);
        void SetBoard(string BoardName);
        void SetConnection(int Connection);
        int RunningReplayClients { get; }
        int ActiveReplayClients { get; }
    }
}
