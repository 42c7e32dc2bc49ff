/*
 * These xUnit tests drive Dme7Client without a network. Host plays the program's part: it records
 * every handler call as a text line and feeds device replies straight into parseData. Most tests
 * take the client through the handshake with Host.Connect, then compare the sent lines or reported
 * values with what they expect. Tests that wait on the client's timers poll with WaitFor in real
 * time. They sit in nested classes so the assembly setting lets them wait in parallel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using Yamaha_Dme7_V._1._0._0;

// The timer tests mostly wait: let all four test classes run at once.
[assembly: CollectionBehavior(MaxParallelThreads = 4)]

namespace Dme7ClientTests
{
    // Does the host's part for one test: every handler assigned, each call recorded as a line.
    class Host
    {
        public readonly Dme7Client Client = new Dme7Client();
        /// <summary>
        /// The client's timer threads add lines (keepalive and retry messages) while the test
        /// thread reads them, so every access to this list takes its lock.
        /// </summary>
        readonly List<string> lines = new List<string>();

        public Host()
        {
            Client.OnError = msg => add("error: " + msg);
            Client.OnMessage = msg => add("message: " + msg);
            Client.OnConnect = () => add("connected");
            Client.OnDisconnect = () => add("disconnected");
            Client.OnValueChange = (index, value) => add("value " + index + " = " + value);
            Client.OnTx = msg => add("tx: " + msg);
            Client.OnBusy = () => add("busy");
            Client.OnIdle = () => add("idle");
            Client.OnPreset = preset => add("preset " + preset);
            Client.OnProtVersion = text => add("protocol version: " + text);
            Client.OnParamVersion = text => add("parameter set version: " + text);
            Client.OnSerialNmbr = text => add("serial number: " + text);
            Client.OnDeviceId = text => add("device id: " + text);
            Client.initialize();
        }

        void add(string line)
        {
            lock (lines)
                lines.Add(line);
        }

        public string[] Lines
        {
            // Returns a copy, so a test can enumerate it while timer threads keep adding lines.
            get { lock (lines) return lines.ToArray(); }
        }

        public string[] Sent
        {
            // Keeps only the OnTx lines. Tests count these to tell when a timer has sent
            // something, since fed replies never show up here.
            get { return Lines.Where(line => line.StartsWith("tx: ")).ToArray(); }
        }

        public void Clear()
        {
            lock (lines)
                lines.Clear();
        }

        /// <summary>
        /// Each reply goes through parseData in order on the calling thread, so its handler lines
        /// are recorded before Feed returns.
        /// </summary>
        public void Feed(params string[] replies)
        {
            foreach (string reply in replies)
                Client.parseData(reply);
        }

        public Host Connect()
        {
            Client.doConnect();
            // These four replies answer, in order, the devstatus runmode question and the three
            // scpmode lines the client sends during the handshake. The last one completes the
            // connection.
            Feed("OK devstatus runmode \"normal\"", "OK scpmode valuetype normalized",
                "OK scpmode resolution 65535", "OK scpmode keepalive 10000");
            return this;
        }

        public void AssertSaw(params string[] expected)
        {
            // Only checks that each expected line is present. Order, duplicates and any extra
            // lines are ignored.
            Assert.Superset(new HashSet<string>(expected), new HashSet<string>(Lines));
        }

        public async Task<bool> WaitFor(Func<bool> seen, int ms)
        {
            // Checks every 20 ms until ms have passed. The final check after the loop catches a
            // condition that became true during the last delay. A timeout returns false, so
            // Assert.True fails.
            for (Stopwatch watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < ms; await Task.Delay(20))
            {
                if (seen())
                    return true;
            }
            return seen();
        }
    }

    public class Dme7ClientTests
    {
        /// <summary>
        /// The lines a test expects when the client clears its info: the four texts empty and
        /// preset 0.
        /// </summary>
        static readonly string[] clearedInfo =
        {
            "protocol version: ", "parameter set version: ", "serial number: ", "device id: ", "preset 0"
        };

        [Fact]
        public void ConnectRunsTheHandshakeChainToOnConnect()
        {
            Host host = new Host();
            host.Client.doConnect();
            host.Feed("OK devstatus runmode \"normal\"", "OK scpmode valuetype normalized", "OK scpmode resolution 65535");
            // Three of the four handshake replies are not enough; OnConnect waits for the
            // keepalive reply.
            Assert.DoesNotContain("connected", host.Lines);

            host.Feed("OK scpmode keepalive 10000");
            Assert.Equal(new[] { "tx: devstatus runmode\n", "tx: scpmode valuetype normalized\n",
                "tx: scpmode resolution 65535\n", "tx: scpmode keepalive 10000\n" }, host.Sent.Take(4));
            Assert.Contains("connected", host.Lines);
            Assert.Contains(host.Lines, line => line.StartsWith("message: Starting"));
            Assert.Contains(host.Lines, line => line.StartsWith("message: ") && line.Contains("Normal"));
        }

        [Fact]
        public void ConnectedClientAsksForAndReportsDeviceInfo()
        {
            Host host = new Host().Connect();
            // Skip(4) passes over the handshake lines. The 0 in "sscurrent_ex 0" is the parameter
            // set, which becomes 2 after setParameterSet(2) in the recall test.
            Assert.Equal(new[] { "tx: devinfo protocolver\n", "tx: devinfo paramsetver\n", "tx: devinfo serialno\n",
                "tx: devinfo deviceid\n", "tx: sscurrent_ex 0\n" }, host.Sent.Skip(4));

            host.Feed("OK devinfo protocolver \"1.0\"", "OK devinfo paramsetver \"PROC:2.1.0\"",
                "OK devinfo serialno \"SN42\"", "OK devinfo deviceid \"dsp1\"", "OK sscurrent_ex 0 3");
            // The quotes are stripped from each reply. The parameter set version "PROC:2.1.0" is
            // reported as "2.1.0".
            host.AssertSaw("protocol version: 1.0", "parameter set version: 2.1.0", "serial number: SN42",
                "device id: dsp1", "preset 3");
        }

        [Fact]
        public void SetValueSendsSetnOnlyOnceConnected()
        {
            Host host = new Host();
            host.Client.doConnect();
            host.Feed("OK devstatus runmode \"normal\"");
            // The handshake is only at runmode here, so this call must send no setn. The second
            // call, after the keepalive reply, sends "setn PROC:Remote/3 0 0 1000".
            host.Client.setValue(3, 1000);
            Assert.DoesNotContain(host.Lines, line => line.StartsWith("tx: setn"));

            host.Feed("OK scpmode valuetype normalized", "OK scpmode resolution 65535", "OK scpmode keepalive 10000");
            host.Client.setValue(3, 1000);
            Assert.Contains("tx: setn PROC:Remote/3 0 0 1000\n", host.Lines);
        }

        [Fact]
        public void ValueRepliesAndNotificationsReportTheValue()
        {
            Host host = new Host().Connect();
            // Four reply forms each report a value: the index comes from the number after
            // PROC:Remote/, and the value is the last word.
            host.Feed("OK setn PROC:Remote/1 0 0 100", "OKm setn PROC:Remote/2 0 0 200",
                "OK getn PROC:Remote/3 0 0 300", "NOTIFY setn PROC:Remote/4 0 0 400");
            host.AssertSaw("value 1 = 100", "value 2 = 200", "value 3 = 300", "value 4 = 400");
        }

        [Fact]
        public void OutOfRangeValuesAreClampedAndAPlainSetAsksForNormalizedMode()
        {
            Host host = new Host().Connect();
            host.Clear();
            // With resolution 65535, -20 is reported as 0 and 70000 as 65535. A "set" reply (not
            // setn) reports no value; instead the client sends scpmode valuetype normalized again.
            host.Feed("OK setn PROC:Remote/1 0 0 -20", "OK setn PROC:Remote/2 0 0 70000", "OK set PROC:Remote/3 0 0 -12.5");
            host.AssertSaw("value 1 = 0", "value 2 = 65535", "tx: scpmode valuetype normalized\n");
            Assert.DoesNotContain(host.Lines, line => line.StartsWith("value 3"));
        }

        [Fact]
        public async Task PollAsksForEnabledChannelsOnlyAndIsBusyForHalfASecond()
        {
            Host host = new Host().Connect();
            // Only index 1 and index 4 are expected to be polled. Entry 0 is 1 but is never asked
            // for, and the 2 at index 3 does not count as enabled.
            host.Client.setPollArray(new ushort[] { 1, 1, 0, 2, 1 });
            host.Clear();
            Stopwatch watch = Stopwatch.StartNew();
            host.Client.doPoll();
            // Equal checks the exact order: busy is raised before the getn lines are sent.
            Assert.Equal(new[] { "busy", "tx: getn PROC:Remote/1 0 0\n", "tx: getn PROC:Remote/4 0 0\n" }, host.Lines);

            Assert.True(await host.WaitFor(() => host.Lines.Contains("idle"), 1500));
            // Idle must follow the poll after roughly half a second, no sooner than 450 ms and
            // within 1500 ms.
            Assert.InRange(watch.ElapsedMilliseconds, 450, 1500);
        }

        [Fact]
        public void RecallSendsThePresetAndOkAndNotifyLinesReportIt()
        {
            Host host = new Host().Connect();
            host.Client.setParameterSet(2);
            host.Client.setNewPreset(5);
            host.Client.recallPreset();
            host.Feed("OK sscurrent_ex 2 5", "NOTIFY sscurrent_ex 2 7");
            // A recall sends ssrecall_ex with the set and preset, then sscurrent_ex for the set.
            // Both OK and NOTIFY replies report the preset.
            host.AssertSaw("tx: ssrecall_ex 2 5\n", "tx: sscurrent_ex 2\n", "preset 5", "preset 7");
        }

        [Fact]
        public void AutoPollPollsOnPresetReportsOnlyWhenSetToOne()
        {
            Host host = new Host().Connect();
            host.Client.setPollArray(new ushort[] { 0, 1 });
            host.Client.setAutoPoll(1);
            host.Feed("NOTIFY sscurrent_ex 0 2");
            host.Client.setAutoPoll(2);
            host.Feed("OK sscurrent_ex 0 3");
            // Under autopoll 1, the NOTIFY preset report triggers a poll. Under autopoll 2, the OK
            // report does not. Single requires exactly one getn, for index 1 of {0,1}.
            Assert.Single(host.Sent, "tx: getn PROC:Remote/1 0 0\n");
        }

        [Fact]
        public void SynchronizationStatusReportsBusyAndIdle()
        {
            Host host = new Host();
            // Synchronization notifications are reported even before any connect.
            host.Feed("NOTIFY event MTX:SynchronizationSetStatus \"active\"");
            Assert.Equal(new[] { "busy" }, host.Lines);
            host.Feed("NOTIFY event MTX:SynchronizationSetStatus \"inactive\"");
            Assert.Equal(new[] { "busy", "idle" }, host.Lines);
        }

        // The timer tests below each stand in a class of their own, so that they wait side by side.
        public class RunModeErrors
        {
            [Fact]
            public async Task UpdateAndEmergencyStopTheHandshakeAndRunModeIsAskedAgain()
            {
                Host host = new Host();
                host.Client.doConnect();
                // Update and emergency run modes each give an error and send no scpmode line.
                host.Feed("OK devstatus runmode \"update\"", "OK devstatus runmode \"emergency\"");
                Assert.Contains(host.Lines, line => line.StartsWith("error: ") && line.Contains("Update"));
                Assert.Contains(host.Lines, line => line.StartsWith("error: ") && line.Contains("Emergency"));

                // Within 16 s the client asks for the run mode once more (two sends counting the
                // first). A "normal" answer then resumes the handshake.
                Assert.True(await host.WaitFor(() => host.Sent.Length == 2, 16000));
                Assert.Equal(new[] { "tx: devstatus runmode\n", "tx: devstatus runmode\n" }, host.Sent);
                host.Feed("OK devstatus runmode \"normal\"");
                Assert.Equal("tx: scpmode valuetype normalized\n", host.Sent.Last());
            }
        }

        public class LinkLoss
        {
            [Fact]
            public async Task AnsweredKeepaliveHoldsTheLinkAndASilentOneRestartsTheHandshake()
            {
                Host host = new Host().Connect();
                host.Clear();
                // After the handshake set keepalive 10000, an empty line is expected within 8.5 s
                // as the keepalive.
                Assert.True(await host.WaitFor(() => host.Lines.Contains("tx: \n"), 8500));
                // Any reply, even an ERROR line, counts as an answer, so no disconnect follows.
                host.Feed("ERROR unknown command");
                await Task.Delay(2500);
                Assert.DoesNotContain("disconnected", host.Lines);

                // This is the next keepalive, and it goes unanswered. Between 1.5 s and 3 s later
                // the client must clear its info, report disconnected and ask for the run mode
                // again.
                Assert.True(await host.WaitFor(() => host.Sent.Length == 2, 8500));
                Stopwatch watch = Stopwatch.StartNew();
                // The timer thread raises OnDisconnect before it sends runmode: wait for that line.
                Assert.True(await host.WaitFor(() => host.Sent.Length == 3, 3000));
                Assert.InRange(watch.ElapsedMilliseconds, 1500, 3000);
                host.AssertSaw(clearedInfo.Append("disconnected").ToArray());
                Assert.Equal("tx: devstatus runmode\n", host.Sent.Last());
            }
        }

        public class Disconnect
        {
            [Fact]
            public async Task DisconnectClearsTheInfoAndRetriesNothing()
            {
                Host host = new Host().Connect();
                host.Clear();
                // doDisconnect reports everything at once: the cleared info, the stop message and
                // disconnected.
                host.Client.doDisconnect();
                host.AssertSaw(clearedInfo.Append("message: Stop Connection...").Append("disconnected").ToArray());

                // 10.5 s is longer than the 10000 keepalive interval, yet nothing is expected to
                // be sent: no keepalive and no run-mode retry.
                await Task.Delay(10500);
                Assert.Empty(host.Sent);
            }
        }
    }
}
