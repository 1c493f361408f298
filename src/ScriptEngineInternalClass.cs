/*
 * COM-visible implementation of IScriptEngineInternal_dNET that forwards to two objects supplied
 * at construction. The script engine settings provide the sampling rate and the template and
 * library paths, and the free raw message provider allocates and releases free raw messages.
 * Because the provider works with IBnVariable objects, allocation and release wrap a bare path in
 * a throwaway DummyVariable and then read or pass its TrcPath.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

using torneTec.BusNavigator;
using torneTec.BusNavigator.Internal;
using torneTec.BusNavigator.Automation;
using torneTec.BusNavigator.Automation.Internal;
using torneTec.BusNavigator.BusConfigurationDocument;
using torneTec.BusNavigator.BusScriptGeneratorInterfaces;

namespace torneTec.BusNavigator.BusNavigatorScriptEngine
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IScriptEngineInternal_dNET))]
    [ComVisible(true)]
    public class ScriptEngineInternalClass : IScriptEngineInternal_dNET
    {
        /// <summary>
        /// Minimal IBnVariable used as a carrier for a TrcPath: its strings start empty, Tunable
        /// reads false, CompuScale and CompuConst read null, and writes to those three are ignored.
        /// </summary>
        [ComVisible(false)]
        protected class DummyVariable : torneTec.BusNavigator.Automation.Internal.IBnVariable
        {
            private string m_Name = string.Empty;
            private string m_TrcPath = string.Empty;
            private string m_DisplayName = string.Empty;
            private string m_Type = string.Empty;

            public string Name
            { get { return m_Name; } set { m_Name = value; } }
            public string TrcPath
            { get { return m_TrcPath; } set { m_TrcPath = value; } }
            public string DisplayName
            { get { return m_DisplayName; } set { m_DisplayName = value; } }
            public string Type
            { get { return m_Type; } set { m_Type = value; } }

            bool torneTec.BusNavigator.Automation.Internal.IBnVariable.Tunable
            {
                get { return false; }
                set { }
            }

            torneTec.BusNavigator.Automation.Internal.IBnCompuScale torneTec.BusNavigator.Automation.Internal.IBnVariable.CompuScale
            {
                get { return null; }
                set { }
            }

            torneTec.BusNavigator.Automation.Internal.IBnCompuConst torneTec.BusNavigator.Automation.Internal.IBnVariable.CompuConst
            {
                get { return null; }
                set { }
            }
        }
        //----------------------------------------------------------
        // Local Vars
        DummyVariable m_DummyVariable;
        //----------------------------------------------------------

        IBnBusNavigatorScriptEngineSettings m_objScriptEngineSettings;

        IBnFreeRawMessageProvider m_objFreeRawMessageProvider;


        public ScriptEngineInternalClass(IBnBusNavigatorScriptEngineSettings ScriptEngineSettings, IBnFreeRawMessageProvider FreeRawMessageProvider)
        {
            m_objScriptEngineSettings = ScriptEngineSettings;
            m_objFreeRawMessageProvider = FreeRawMessageProvider;
        }
        //-----------------------------------------------------
        // Interface IScriptEngineInternal_dNET
        //-----------------------------------------------------
        bool IScriptEngineInternal_dNET.AllocateFreeRawMessage(string StartPathFreeRawMessages, out string FoundFreeRawMessagePath)
        {
            // A fresh carrier is made on each call. The provider is asked for exactly one message
            // under the start path, and on success the allocated path is read back from the
            // carrier's TrcPath; on failure the out path is empty.
            m_DummyVariable = new DummyVariable();

            if (m_objFreeRawMessageProvider.AllocateFreeRawMessages(m_DummyVariable, StartPathFreeRawMessages, 1))
            {
                FoundFreeRawMessagePath = m_DummyVariable.TrcPath;
                return true;
            }
            FoundFreeRawMessagePath = "";
            return false;
        }
        bool IScriptEngineInternal_dNET.DeallocateFreeRawMessage(string FreeRawMessagePath)
        {
            // The path to release travels to the provider in the TrcPath of a new carrier, and the
            // provider's result is returned as is.
            m_DummyVariable = new DummyVariable();
            m_DummyVariable.TrcPath = FreeRawMessagePath;

            if (m_objFreeRawMessageProvider.DeAllocateFreeRawMessages(m_DummyVariable))
            {
                return true;
            }
            return false;
        }
        double IScriptEngineInternal_dNET.SamplingRate
        {
            get
            {
                // The configured rate is converted with the invariant number format, so text such
                // as 0.5 parses the same under any system locale. The value found is logged on
                // every read before it is returned.
                System.Globalization.NumberFormatInfo numberFormat = System.Globalization.CultureInfo.InvariantCulture.NumberFormat;
                double sampRate = System.Convert.ToDouble(m_objScriptEngineSettings.SamplingRate, numberFormat);
                ErrorHandler.AddToLogFile(System.Convert.ToInt32(CommonError.BNAVCOMMON_SAMPLERATE_FOUND), Severity.Info, new string[] { sampRate.ToString(numberFormat) });
                return sampRate;
            }
        }
        string IScriptEngineInternal_dNET.RTPlayerTemplatePath
        {
            get
            {
                return m_objScriptEngineSettings.RTPlayerTemplatePath;
            }
        }
        string IScriptEngineInternal_dNET.RTLibSearchPath
        {
            get
            {
                return m_objScriptEngineSettings.RTLibSearchPath;
            }
        }
    }
}
