using System.Collections.Generic;
using System.Threading;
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

            // Lines are read on other threads and may still arrive after the process has exited.
            Assert.True(SpinWait.SpinUntil(() => output.Count > 0 && errors.Count > 0, 5000));
            Assert.Equal(new[] { "out" }, output);
            Assert.Equal(new[] { "err" }, errors);
        }
    }
}
