/*
 * Drives the engine through one full cycle: initialise it with settings and a slot provider,
 * choose board and connection, reserve an experimental message slot, and add the log file as a
 * replay client. The client is then started and stopped, each inside a
 * ReplayConfigurationChanging/ReplayConfigurationChanged pair. Finally the client and the message
 * are removed and the engine is disposed. Each boolean result is printed as done or refused, and
 * the run goes on after a refusal.
 */
using System;
using torneTec.BusNavigator.BusNavigatorScriptEngine;
using torneTec.BusNavigator.Internal;

namespace Example
{
    // Does the host application's part: hands the engine its objects and replays one log file.
    public class Program
    {
        public static int Main(string[] args)
        {
            // Exactly the log file and the start path are expected; exit code 2 marks wrong usage.
            if (args.Length != 2)
            {
                Console.WriteLine("usage: Example <log file (csv, asc or mat)> <start path for free raw messages>");
                return 2;
            }

            IBnBusNavigatorScriptEngine engine = new DsBusNavigatorScriptEngine();
            Replay replay = new Replay { FilePath = args[0], StartPathFreeRawMessages = args[1] };
            Variable variable = new Variable();

            // Runs first, so the engine holds the settings and the slot provider before any other
            // call.
            Print("InitScriptEngine", engine.InitScriptEngine(new Settings(), new FreeRawMessageProvider()));
            engine.SetBoard("Board1");
            engine.SetConnection(1);
            Console.WriteLine("SetBoard Board1, SetConnection 1");
            Print("CreateExperimentalMessage", engine.CreateExperimentalMessage(true, args[1], variable));
            // Shows the slot path that the reservation wrote into the variable.
            Console.WriteLine("  slot: " + variable.TrcPath);
            Print("AddReplayClient " + args[0], engine.AddReplayClient(replay));

            // Start and stop are each bracketed by the Changing/Changed pair, as the tests do too.
            engine.ReplayConfigurationChanging();
            Print("StartReplayForClient", engine.StartReplayForClient(replay));
            engine.ReplayConfigurationChanged();
            // The engine reports running state on the host's own Replay object, so it is read from
            // there.
            Console.WriteLine("RunningReplayClients: " + engine.RunningReplayClients + ", IsReplayRunning: " + replay.IsReplayRunning);

            engine.ReplayConfigurationChanging();
            Print("StopReplayForClient", engine.StopReplayForClient(replay));
            engine.ReplayConfigurationChanged();
            Console.WriteLine("IsReplayRunning: " + replay.IsReplayRunning);

            // The client and the message are released before the engine is disposed.
            Print("RemoveReplayClient", engine.RemoveReplayClient(replay));
            Print("RemoveExperimentalMessage", engine.RemoveExperimentalMessage(variable));
            ((IDisposable)engine).Dispose();
            Console.WriteLine("Dispose: done");
            return 0;
        }

        private static void Print(string step, bool result)
        {
            Console.WriteLine(step + ": " + (result ? "done" : "refused"));
        }
    }
}
