/*
 * Drives MantraAVDMService through its non-public OnStart, OnStop and OnCustomCommand by
 * reflection and watches it through the RD status endpoint on port 11181, which the constructor
 * selects through AVDM_RD_PORT. xUnit creates a new instance for each test, and Dispose stops the
 * service and kills any MantraAVDMUtilIris processes so the next test starts clean.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Threading;
using Xunit;

namespace LanroRo.Tests
{
    public class ServiceTests : IDisposable
    {
        const string Url = "http://127.0.0.1:11181/";
        const string Ready = "<RDService status=\"READY\"/>";
        const string NotReady = "<RDService status=\"NOTREADY\"/>";
        readonly MantraAVDMService service = new MantraAVDMService();

        public ServiceTests()
        {
            Environment.SetEnvironmentVariable("AVDM_RD_PORT", "11181");
            // Clearing the variable keeps a value set by MissingPolicyAnswersNotReady from
            // carrying into later tests in the same process.
            Environment.SetEnvironmentVariable("AVDM_POLICY", null);
        }

        public void Dispose()
        {
            // OnStop is called here even when the test has already stopped the service, so a
            // second stop must be harmless.
            Call("OnStop");
            foreach (Process utility in Utilities()) utility.Kill();
        }

        void Call(string method, params object[] args)
        {
            typeof(MantraAVDMService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
        }

        static Process[] Utilities()
        {
            return Process.GetProcessesByName("MantraAVDMUtilIris");
        }

        static string Status()
        {
            try
            {
                // A WebException, for example when nothing listens on the port, gives null, so
                // Assert.Null(Status()) means the port is closed.
                using (WebClient client = new WebClient()) return client.DownloadString(Url);
            }
            catch (WebException) { return null; }
        }

        static string WaitForStatus(string expected)
        {
            // Polls up to 400 times at 100 ms (about 40 seconds). It then reads the status once
            // more, so a failing assert shows the actual body.
            for (int i = 0; i < 400 && Status() != expected; i++) Thread.Sleep(100);
            return Status();
        }

        [Fact]
        public void StartAnswersReadyAndStopClosesThePort()
        {
            Call("OnStart", new object[] { new string[0] });
            Assert.Equal(Ready, WaitForStatus(Ready));
            Call("OnStop");
            Assert.Null(Status());
        }

        [Fact]
        public void SecondStartLeavesOneUtility()
        {
            Call("OnStart", new object[] { new string[0] });
            Call("OnStop");
            Call("OnStart", new object[] { new string[0] });
            // After start, stop and start again, exactly one utility process must be running;
            // readiness is not awaited here.
            Assert.Single(Utilities());
        }

        [Fact]
        public void CustomCommandStopStopsTheService()
        {
            Call("OnStart", new object[] { new string[0] });
            Assert.Equal(Ready, WaitForStatus(Ready));
            // The enum value is cast to int to match the command number OnCustomCommand takes. The
            // port must be closed as soon as the call returns, with no polling.
            Call("OnCustomCommand", (int)SvcCommand.Stop);
            Assert.Null(Status());
        }

        [Fact]
        public void MissingPolicyAnswersNotReady()
        {
            Environment.SetEnvironmentVariable("AVDM_POLICY", "/nonexistent/policy.xml");
            Call("OnStart", new object[] { new string[0] });
            Assert.Equal(NotReady, WaitForStatus(NotReady));
        }
    }
}
