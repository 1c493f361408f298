/*
 * Checks that ProcessCaller forwards each line the child process writes, standard output and
 * standard error to separate events. It also checks that one caller can be started twice, with
 * each run's lines delivered in the same way.
 */
using System.Collections.Generic;
using torneTec.BusNavigator.BusNavigatorScriptEngine;
using Xunit;

namespace BusNavigatorScriptEngine.Tests
{
    public class ProcessCallerTests
    {
        [Fact]
        public void ForwardsStandardOutputAndStandardErrorLines()
        {
            List<string> output = new List<string>();
            List<string> errors = new List<string>();
            ProcessCaller caller = new ProcessCaller { fileName = "/bin/sh", arguments = "-c \"echo out; echo err >&2\"" };
            caller.StdOutReceived += (sender, line) => { lock (output) output.Add(line.Data); };
            caller.StdErrReceived += (sender, line) => { lock (errors) errors.Add(line.Data); };

            caller.Start();
            caller.Start();

            // Asserting right after Start relies on Start having delivered both runs' lines before
            // it returns.
            Assert.Equal(new[] { "out", "out" }, output);
            Assert.Equal(new[] { "err", "err" }, errors);
        }
    }
}
