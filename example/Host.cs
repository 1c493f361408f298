/*
 * Gives the script engine the host's objects in their simplest form: settings with fixed defaults,
 * a provider of free raw message slots, and plain variable and replay records.
 * FreeRawMessageProvider keeps one set of taken paths of the form StartPath/MessageN, with N below
 * its slot count. Allocation writes the first free path into the variable's TrcPath, and
 * deallocation frees whatever path the variable holds. The variable therefore carries the
 * reservation from one call to the other.
 */
using System.Collections.Generic;
using torneTec.BusNavigator.Automation;
using torneTec.BusNavigator.Automation.Internal;
using torneTec.BusNavigator.Internal;

namespace Example
{
    // The host application's objects in their plainest form.
    public class Settings : IBnBusNavigatorScriptEngineSettings
    {
        public double SamplingRate { get; set; } = 1e-3;
        public string RTPlayerTemplatePath { get; set; } = "";
        public string RTLibSearchPath { get; set; } = "";
    }

    // Hands out one slot under the start path per allocation, up to its number of slots; the
    // processor part of a start path names its board.
    public class FreeRawMessageProvider : IBnFreeRawMessageProvider, IBnMPHelper
    {
        private readonly int m_Slots;
        /// <summary>
        /// Paths reserved so far, across every start path; a path is free again only after
        /// DeAllocateFreeRawMessages removes it.
        /// </summary>
        private readonly HashSet<string> m_Allocated = new HashSet<string>();

        public FreeRawMessageProvider(int Slots = 16)
        {
            m_Slots = Slots;
        }

        /// <summary>
        /// Reserves one slot per call: it tries Message0 up to Message(m_Slots-1) and takes the
        /// first path not yet in the set. For example, with 2 slots and Message0 taken, the
        /// variable gets StartPath/Message1. With every slot taken it returns false and leaves
        /// TrcPath unchanged.
        /// </summary>
        public bool AllocateFreeRawMessages(IBnVariable Variable, string StartPath, int NumberOfMessages)
        {
            for (int index = 0; index < m_Slots; index++)
            {
                string path = StartPath + "/Message" + index;
                if (m_Allocated.Add(path))
                {
                    Variable.TrcPath = path;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false when the variable's path is not reserved, so a second call for the same
        /// variable is refused.
        /// </summary>
        public bool DeAllocateFreeRawMessages(IBnVariable Variable)
        {
            return m_Allocated.Remove(Variable.TrcPath);
        }

        public string GetBoardName(string ProcessorPath)
        {
            return ProcessorPath;
        }
    }

    public class Variable : IBnVariable
    {
        public string Name { get; set; }
        public string TrcPath { get; set; }
        public string DisplayName { get; set; }
        public string Type { get; set; }
        public bool Tunable { get; set; }
        public IBnCompuScale CompuScale { get; set; }
        public IBnCompuConst CompuConst { get; set; }
    }

    public class Replay : IBnReplay
    {
        public string FilePath { get; set; }
        /// <summary>
        /// Start path used when the host sets none.
        /// </summary>
        public string StartPathFreeRawMessages { get; set; } = "BusSystems/CAN/1";
        public bool IsReplayRunning { get; set; }
        public double Duration { get; set; }
        public RepeatType RepeatType { get; set; }
        public int NumberOfPasses { get; set; } = 1;
    }
}
