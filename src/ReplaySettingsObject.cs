/*
 * Exposes the replay settings of an IBnReplay as properties, reading each one from the wrapped
 * object on every access, so later changes to that IBnReplay show through.
 */
using torneTec.BusNavigator.Automation.Internal;


namespace torneTec.BusNavigator.BusNavigatorScriptEngine
{
    public class ReplaySettingsObject
    {
        private IBnReplay m_ReplayInfo;
        
        public ReplaySettingsObject(IBnReplay ReplayInfo)
        {
            m_ReplayInfo = ReplayInfo;
        }

        public double GeneralInterval
        {
            get
            {
                return m_ReplayInfo.Duration;
            }
        }
        public bool GeneralAutoRepeat
        {
            get
            {
                // True only when RepeatType equals the enum's default, zero value.
                return m_ReplayInfo.RepeatType == default(torneTec.BusNavigator.Automation.RepeatType);
            }
        }
        public int GeneralPasses
        {
            get
            {
                return m_ReplayInfo.NumberOfPasses;
            }
        }
        public int RepeatType
        {
            get
            {
                return (int)m_ReplayInfo.RepeatType;
            }
        }
    }
}
