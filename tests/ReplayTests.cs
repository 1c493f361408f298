using System;
using System.IO;
using System.Linq;
using System.Text;
using RealTimeTestManagerServer;
using torneTec.BusNavigator.BusNavigatorScriptEngine;
using torneTec.BusNavigator.Internal;
using torneTec.RealTimeTesting.CmnDsRTTMServerInterfacesLib;
using Example;
using Xunit;

namespace BusNavigatorScriptEngine.Tests
{
    public class ReplayTests : IDisposable
    {
        /// <summary>
        /// Two header lines, then three message lines.
        /// </summary>
        private const string CsvLog = "version\ndummy\n0.001,0x10,8,01\n0.002,0x20,8,02\n0.003,0x10,8,03\n";

        private readonly string m_Folder = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Board.Get shares boards by name across all instances, so a fresh name keeps each test's
        /// sequences apart from the others'.
        /// </summary>
        private readonly string m_BoardName = Guid.NewGuid().ToString();
        private readonly IBnBusNavigatorScriptEngine m_Engine = new DsBusNavigatorScriptEngine();

        public ReplayTests()
        {
            // xUnit builds a new instance per test, so every test starts with a freshly
            // initialised engine.
            m_Engine.InitScriptEngine(new Settings(), new FreeRawMessageProvider());
        }

        /// <summary>
        /// The engine is disposed before the folder is deleted, releasing its clients and their
        /// .mat files first.
        /// </summary>
        public void Dispose()
        {
            ((IDisposable)m_Engine).Dispose();
            Directory.Delete(m_Folder, true);
        }

        private Replay Log(string fileName, string text)
        {
            string path = Path.Combine(m_Folder, fileName);
            File.WriteAllText(path, text);
            // The replay keeps the default start path BusSystems/CAN/1.
            return new Replay { FilePath = path };
        }

        private string MatBeside(Replay replay)
        {
            // The converted file is expected beside the log, with the same name and a .mat
            // extension.
            return Path.ChangeExtension(replay.FilePath, "mat");
        }

        private Sequences OnBoard(string boardName)
        {
            return (Sequences)Board.Get(boardName).Sequences;
        }

        private void Replay(Replay replay, bool start)
        {
            m_Engine.ReplayConfigurationChanging();
            Assert.True(start ? m_Engine.StartReplayForClient(replay) : m_Engine.StopReplayForClient(replay));
            m_Engine.ReplayConfigurationChanged();
        }

        [Fact]
        public void CsvLogIsConvertedAndReplayedOnTheBoard()
        {
            m_Engine.SetBoard(m_BoardName);
            m_Engine.SetConnection(1);
            Replay replay = Log("log.csv", CsvLog);

            Assert.True(m_Engine.AddReplayClient(replay));
            // The .mat is expected to hold every line of the csv except the two header lines.
            Assert.Equal(File.ReadAllLines(replay.FilePath).Skip(2), File.ReadAllLines(MatBeside(replay)));
            string[] parameters = Encoding.UTF8.GetString(OnBoard(m_BoardName).Single().Parameters).Split(';');
            Assert.Equal("2", parameters[0]);
            Assert.Equal(MatBeside(replay), parameters[1]);

            Replay(replay, true);
            Assert.True(replay.IsReplayRunning);
            Assert.Equal(1, m_Engine.RunningReplayClients);

            Replay(replay, false);
            Assert.False(replay.IsReplayRunning);
        }

        [Fact]
        public void AscLogIsRefusedBeforeABoardIsSetAndAddedAfter()
        {
            Replay replay = Log("log.asc", "date\nbase hex\n0.001 1 10 Rx d 1 01\n");

            // With no board set, the asc log is refused and nothing lands on a board.
            Assert.False(m_Engine.AddReplayClient(replay));
            m_Engine.SetBoard(m_BoardName);
            Assert.True(m_Engine.AddReplayClient(replay));
            Assert.Single(OnBoard(m_BoardName));
        }

        [Fact]
        public void MatLogNeedsAValidCompanionTxt()
        {
            m_Engine.SetBoard(m_BoardName);
            Replay replay = Log("log.mat", "matrix");

            // Refused while no companion txt exists, and again while it holds text that is not a
            // number or holds 0; accepted once it holds 12, and the .mat itself is kept.
            Assert.False(m_Engine.AddReplayClient(replay));
            Log("log.txt", "none\n");
            Assert.False(m_Engine.AddReplayClient(replay));
            Log("log.txt", "0\n");
            Assert.False(m_Engine.AddReplayClient(replay));
            Log("log.txt", "12\n");
            Assert.True(m_Engine.AddReplayClient(replay));
            Assert.Single(OnBoard(m_BoardName));
            Assert.True(File.Exists(replay.FilePath));
        }

        [Fact]
        public void EmptyLogIsRefused()
        {
            m_Engine.SetBoard(m_BoardName);

            // A file with only the two header lines has no messages and is refused without
            // creating a sequence.
            Assert.False(m_Engine.AddReplayClient(Log("log.csv", "version\ndummy\n")));
            Assert.Empty(OnBoard(m_BoardName));
        }

        [Fact]
        public void CsvLogHoldingMoreThanItsHeaderDeclaresIsRefused()
        {
            m_Engine.SetBoard(m_BoardName);
            string single = "NumMessages,1,0,SIZE,0,0,0,0\ndummy\n0.001,0x10,8,01\n";
            // SIZE becomes the block's own length in four hex digits: 29 + 6 + 16 = 51 characters,
            // written as 0033, so the length is unchanged by the replacement.
            single = single.Replace("SIZE", single.Length.ToString("X4"));

            // The file holds two 51-character blocks while its header declares one, and is
            // expected to be refused; the single block is accepted.
            Assert.False(m_Engine.AddReplayClient(Log("multi.csv", "\uFEFF" + single + single)));
            Assert.True(m_Engine.AddReplayClient(Log("single.csv", "\uFEFF" + single)));
        }

        [Fact]
        public void StartPathOfAProcessorTakesItsBoardFromTheHost()
        {
            string processor = Guid.NewGuid().ToString();
            m_Engine.SetBoard(m_BoardName);
            Replay replay = Log("log.csv", CsvLog);
            // A processor name in front of the bus path: the provider returns it unchanged as the
            // board name, so the sequence is expected on that board rather than on the set one.
            replay.StartPathFreeRawMessages = processor + "/BusSystems/CAN/1";

            Assert.True(m_Engine.AddReplayClient(replay));
            Assert.Single(OnBoard(processor));
            Assert.Empty(OnBoard(m_BoardName));
        }

        [Fact]
        public void StartOrStopOfAControllerThatWasNotPreparedAddsNoRecorder()
        {
            CanScriptEngine engine = new CanScriptEngine();
            // Prepares controller "0" only, on the engine class used directly.
            Assert.True(engine.PrepareForReplay(m_BoardName, "0", "BusSystems/CAN/1", null, Log("log.mat", "matrix").FilePath, 12));

            // Controller "1" was never prepared, so starting it fails and the recorder count stays
            // at the one from preparation.
            Assert.False(engine.StartCanReplay("1", m_BoardName, 1));
            Assert.Equal(1, engine.GetActiveRecorder());
            engine.StopCanReplay("1");
            Assert.Equal(1, engine.GetActiveRecorder());
        }

        [Fact]
        public void BoardEndingOrPausingAReplayIsNotRestarted()
        {
            m_Engine.SetBoard(m_BoardName);
            Replay replay = Log("log.csv", CsvLog);
            m_Engine.AddReplayClient(replay);

            // For each board-side ending or pause, the flag must drop and a later configuration
            // change pair must not restart the replay.
            foreach (RTTMSequenceState state in new[] { RTTMSequenceState.RTTMSC_AL_STOP, RTTMSequenceState.RTTMSC_PAUSED })
            {
                Replay(replay, true);
                Assert.True(replay.IsReplayRunning);
                OnBoard(m_BoardName).Single().ChangeState(state);
                Assert.False(replay.IsReplayRunning);
                m_Engine.ReplayConfigurationChanging();
                m_Engine.ReplayConfigurationChanged();
                Assert.False(replay.IsReplayRunning);
            }
        }

        [Fact]
        public void UpdateRebuildsAnIdleClientForItsNewFile()
        {
            m_Engine.SetBoard(m_BoardName);
            Replay replay = Log("first.csv", CsvLog);
            m_Engine.AddReplayClient(replay);
            string firstMat = MatBeside(replay);
            Sequence first = OnBoard(m_BoardName).Single();

            replay.FilePath = Log("second.csv", CsvLog).FilePath;
            // For an idle client, the test expects the old .mat to be deleted, a new one to be
            // written and a new sequence to replace the old one.
            Assert.True(m_Engine.UpdateReplayClient(replay, ReplayClientUpdateType.REPLAYCLIENT_UPDATE_FILE));
            Assert.False(File.Exists(firstMat));
            Assert.True(File.Exists(MatBeside(replay)));
            Assert.NotSame(first, OnBoard(m_BoardName).Single());
        }

        [Fact]
        public void UpdateOfARunningClientIsSwappedInWhenItStops()
        {
            m_Engine.SetBoard(m_BoardName);
            Replay replay = Log("first.csv", CsvLog);
            m_Engine.AddReplayClient(replay);
            Replay(replay, true);
            Sequence first = OnBoard(m_BoardName).Single();

            replay.FilePath = Log("second.csv", CsvLog).FilePath;
            Assert.True(m_Engine.UpdateReplayClient(replay, ReplayClientUpdateType.REPLAYCLIENT_UPDATE_FILE));
            // While the first sequence runs, the new one is created beside it, so two are on the
            // board.
            Assert.Equal(2, OnBoard(m_BoardName).Count);

            Replay(replay, false);
            // After the stop only one sequence remains, and it is not the first.
            Sequence second = OnBoard(m_BoardName).Single();
            Assert.NotSame(first, second);
            Replay(replay, true);
            Assert.True(replay.IsReplayRunning);
        }

        [Fact]
        public void RemoveRefusesARunningClientAndRemovesAnIdleOneWithItsMat()
        {
            m_Engine.SetBoard(m_BoardName);
            Replay replay = Log("log.csv", CsvLog);
            m_Engine.AddReplayClient(replay);
            Replay(replay, true);

            // A running client is refused; the same client is removed once stopped.
            Assert.False(m_Engine.RemoveReplayClient(replay));
            Replay(replay, false);
            Assert.True(m_Engine.RemoveReplayClient(replay));
            Assert.False(File.Exists(MatBeside(replay)));
            Assert.Empty(OnBoard(m_BoardName));
        }

        [Fact]
        public void ClientCountsFollowTheSequencesOnTheBoard()
        {
            m_Engine.SetBoard(m_BoardName);
            Replay first = Log("first.csv", CsvLog);
            m_Engine.AddReplayClient(first);
            m_Engine.AddReplayClient(Log("second.csv", CsvLog));
            // Both counts are 2 though neither client was started, so they follow the sequences on
            // the board rather than the running state.
            Assert.Equal(2, m_Engine.RunningReplayClients);
            Assert.Equal(2, m_Engine.ActiveReplayClients);

            m_Engine.RemoveReplayClient(first);
            Assert.Equal(1, m_Engine.RunningReplayClients);
            Assert.Equal(1, m_Engine.ActiveReplayClients);
        }

        [Fact]
        public void DisposeReleasesEveryClient()
        {
            m_Engine.SetBoard(m_BoardName);
            Replay first = Log("first.csv", CsvLog);
            m_Engine.AddReplayClient(first);
            m_Engine.AddReplayClient(Log("second.asc", "date\nbase hex\n0.001 1 10 Rx d 1 01\n"));
            Assert.Equal(2, OnBoard(m_BoardName).Count);

            ((IDisposable)m_Engine).Dispose();
            Assert.Empty(OnBoard(m_BoardName));
            Assert.False(File.Exists(MatBeside(first)));
        }
    }
}
