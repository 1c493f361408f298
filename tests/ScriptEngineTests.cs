/*
 * Checks that InitScriptEngine refuses a null settings or provider object and that slots are
 * reserved and released through the host's provider. It also checks that ScriptEngineInternalClass
 * exposes the host settings and writes the sampling rate to the shared log file.
 */
using System.IO;
using torneTec.BusNavigator.BusNavigatorScriptEngine;
using torneTec.BusNavigator.BusScriptGeneratorInterfaces;
using torneTec.BusNavigator.Internal;
using Example;
using Xunit;

namespace BusNavigatorScriptEngine.Tests
{
    public class ScriptEngineTests
    {
        [Fact]
        public void InitScriptEngineTakesTheHostsObjectsAndRefusesNull()
        {
            IBnBusNavigatorScriptEngine engine = new DsBusNavigatorScriptEngine();

            Assert.False(engine.InitScriptEngine(null, new FreeRawMessageProvider()));
            Assert.False(engine.InitScriptEngine(new Settings(), null));
            Assert.True(engine.InitScriptEngine(new Settings(), new FreeRawMessageProvider()));
        }

        [Fact]
        public void ExperimentalMessageReservesAndReleasesASlot()
        {
            IBnBusNavigatorScriptEngine engine = new DsBusNavigatorScriptEngine();
            // One slot only, so the second reservation must fail.
            engine.InitScriptEngine(new Settings(), new FreeRawMessageProvider(1));
            Variable first = new Variable();
            Variable second = new Variable { TrcPath = "stale" };

            Assert.True(engine.CreateExperimentalMessage(true, "BusSystems/CAN/1", first));
            Assert.Equal("BusSystems/CAN/1/Message0", first.TrcPath);
            Assert.False(engine.CreateExperimentalMessage(true, "BusSystems/CAN/1", second));
            // After the refusal the stale path is expected to be cleared to an empty string.
            Assert.Equal("", second.TrcPath);

            Assert.True(engine.RemoveExperimentalMessage(first));
            // The provider no longer holds the path, so the second release is refused.
            Assert.False(engine.RemoveExperimentalMessage(first));
            // The freed Message0 slot is handed out again.
            Assert.True(engine.CreateExperimentalMessage(true, "BusSystems/CAN/1", second));
            Assert.Equal("BusSystems/CAN/1/Message0", second.TrcPath);
        }

        [Fact]
        public void InternalClassReadsTheSettingsAndLogsTheSamplingRate()
        {
            Settings settings = new Settings { SamplingRate = 0.0005, RTPlayerTemplatePath = "templates", RTLibSearchPath = "libs" };
            IScriptEngineInternal_dNET internalClass = new ScriptEngineInternalClass(settings, new FreeRawMessageProvider());
            string logFile = Path.Combine(Path.GetTempPath(), "BusNavigator.log");
            // The log is shared and only appended to, so the length is read beforehand and only
            // text written after it is checked.
            long logged = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;

            Assert.Equal(0.0005, internalClass.SamplingRate);
            Assert.Equal("templates", internalClass.RTPlayerTemplatePath);
            Assert.Equal("libs", internalClass.RTLibSearchPath);
            // ReadWrite sharing lets the file be read while another writer may still have it open.
            using (FileStream log = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                log.Seek(logged, SeekOrigin.Begin);
                Assert.Contains("0.0005", new StreamReader(log).ReadToEnd());
            }
        }
    }
}
