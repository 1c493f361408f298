// Stand-in for the host application's automation interop library (torneTec.BusNavigator.Automation
// and its Internal part): the replay and variable objects the host hands to the script engine.
namespace torneTec.BusNavigator.Automation
{
    public enum RepeatType
    {
        REPEATTYPE_AUTO,
        REPEATTYPE_PASSES,
        REPEATTYPE_DURATION
    }
}

namespace torneTec.BusNavigator.Automation.Internal
{
    public interface IBnReplay
    {
        string FilePath { get; }
        string StartPathFreeRawMessages { get; }
        bool IsReplayRunning { get; set; }
        double Duration { get; }
        torneTec.BusNavigator.Automation.RepeatType RepeatType { get; }
        int NumberOfPasses { get; }
    }

    public interface IBnCompuScale
    {
    }

    public interface IBnCompuConst
    {
    }

    public interface IBnVariable
    {
        string Name { get; set; }
        string TrcPath { get; set; }
        string DisplayName { get; set; }
        string Type { get; set; }
        bool Tunable { get; set; }
        IBnCompuScale CompuScale { get; set; }
        IBnCompuConst CompuConst { get; set; }
    }
}
