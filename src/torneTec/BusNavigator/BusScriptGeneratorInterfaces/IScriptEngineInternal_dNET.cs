/*
 * Declares a dual COM interface with a read-only sampling rate, template path and library search
 * path, plus calls that allocate a free raw message from a start path, returning its path, and
 * deallocate it.
 */
using System;
using System.Runtime.InteropServices;


namespace torneTec.BusNavigator.BusScriptGeneratorInterfaces
{
    [Guid("DE056793-E5EF-4098-972F-33DE5B33D342")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IScriptEngineInternal_dNET
    {
        double SamplingRate
        {
            get;
        }

        string RTPlayerTemplatePath
        {
            get;

        }
        string RTLibSearchPath
        {
            get;

        }
        bool AllocateFreeRawMessage(string StartPathFreeRawMessages, out string FoundFreeRawMessagePath);
        bool DeallocateFreeRawMessage(string FreeRawMessagePath);
    };
}
