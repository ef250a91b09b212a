using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using PrilaDex;
using Xunit;

// NorriTecAPI keeps its state in statics and timers, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrilaDex.Tests
{
    /// <summary>
    /// Starts the device stand-ins of stubs/ for one test and stops them after it. Serial ones run
    /// behind a socat pseudo-terminal; the LAN gateway runs in the namespace named by LAMP_GW_NETNS
    /// on the address LAMP_GW_IP (both set by test.sh).
    /// </summary>
    public abstract class StubTest : IDisposable
    {
        public const int GatewayPort = 3000;
        public static readonly string GatewayIp = Environment.GetEnvironmentVariable("LAMP_GW_IP");
        public static readonly string PcIp = Environment.GetEnvironmentVariable("LAMP_PC_IP");
        static readonly string StubDir = FindStubDir();
        static DateTime controlWindowEnd = DateTime.MinValue;
        readonly List<Process> processes = new List<Process>();
        readonly List<NorriTecComm> comms = new List<NorriTecComm>();
        /// <summary>The lines the LAN gateway stand-in writes, one an event.</summary>
        protected readonly ConcurrentQueue<string> GatewayLog = new ConcurrentQueue<string>();
        protected readonly ConcurrentQueue<(ushort node, RouterStatus status)> Events = new ConcurrentQueue<(ushort, RouterStatus)>();

        protected StubTest()
        {
            NorriTecAPI.SetRouterStatusEventHandler((node, status) => Events.Enqueue((node, status)));
        }

        static string FindStubDir()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs");
        }

        /// <summary>Starts serial.js in the given mode and returns the port path to open.</summary>
        protected string Serial(string mode, string config = "")
        {
            string port = Path.Combine(Path.GetTempPath(), "prila-" + mode + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Start("socat", "pty,raw,echo=0,link=" + port, ("EXEC:node " + Path.Combine(StubDir, "serial.js") + " " + mode + " " + config).Trim());
            Assert.True(Until(() => File.Exists(port)), "socat made no port");
            return port;
        }

        /// <summary>Connects a NorriTecComm as a caller does; the replies it parses go to the queue.</summary>
        protected NorriTecComm Comm(ConnType type, string address, int baudrateOrPort, ConcurrentQueue<RFMessage> replies)
        {
            var comm = new NorriTecComm(null);
            Assert.True(comm.Connect(type, address, baudrateOrPort));
            comm.RegistReceivedDelegate((c, msg) => { if (msg != null) replies.Enqueue(msg); });
            comms.Add(comm);
            return comm;
        }

        /// <summary>Starts gateway.js on LAMP_GW_IP and waits until it listens.</summary>
        protected void LanGateway()
        {
            Assert.False(string.IsNullOrEmpty(GatewayIp), "LAMP_GW_IP is not set: run the tests with ./test.sh");
            Start("ip", "netns", "exec", Environment.GetEnvironmentVariable("LAMP_GW_NETNS"),
                  "node", Path.Combine(StubDir, "gateway.js"), GatewayIp);
            Assert.True(Until(() => GatewayLog.Any(l => l.StartsWith("listening"))), "the gateway stand-in did not start");
        }

        /// <summary>A config file like devices.json with one router renamed.</summary>
        protected static string ConfigWithRouterName(ushort nodeId, string name)
        {
            var json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(StubDir, "devices.json")));
            json["routers"].First(r => (int)r["nodeId"] == nodeId)["name"] = name;
            string file = Path.Combine(Path.GetTempPath(), "prila-config-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, json.ToString());
            return file;
        }

        void Start(string file, params string[] args)
        {
            var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string a in args)
                info.ArgumentList.Add(a);
            var p = Process.Start(info);
            p.OutputDataReceived += (s, e) => { if (e.Data != null) GatewayLog.Enqueue(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            processes.Add(p);
        }

        /// <summary>
        /// NorriTecAPI drops path and scan replies for ten seconds after each control send, and
        /// ControlRoutersLED/Sound repeat theirs; RFMessage.Parse drops them for 1.5 s after
        /// SelectedLedControl and SoundControl(Router). Tests that need those replies wait this out.
        /// </summary>
        protected static void ControlSent(double seconds = 11.5)
        {
            controlWindowEnd = DateTime.Now.AddSeconds(seconds);
        }

        protected static void WaitOutControlWindow()
        {
            TimeSpan left = controlWindowEnd - DateTime.Now;
            if (left > TimeSpan.Zero)
                Thread.Sleep(left);
        }

        /// <summary>
        /// Polls the condition. NorriTecAPI's lists are changed on receive threads while a test reads
        /// them, so a read that throws counts as not yet.
        /// </summary>
        public static bool Until(Func<bool> condition, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!Holds(condition))
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        static bool Holds(Func<bool> condition)
        {
            try
            {
                return condition();
            }
            catch (Exception)
            {
                return false;
            }
        }

        protected bool EventFor(ushort node, Func<RouterStatus, bool> match, int milliseconds = 5000)
        {
            return Until(() => Events.Any(e => e.node == node && match(e.status)), milliseconds);
        }

        /// <summary>
        /// Switches router 201 of group 20 through NorriTecAPI, which routes it through the
        /// controller whose group id is 20, and waits for the new state.
        /// </summary>
        protected void ControlRouterOfGroup20()
        {
            NorriTecAPI.DeleteRouterList(201);
            Assert.True(NorriTecAPI.AddRouterListManually(201, 20));
            ControlSent();
            Assert.True(NorriTecAPI.ControlRoutersLED(new ushort[] { 201 }, LEDState.OFF, LEDState.ON, LEDState.OFF, LEDState.OFF, LEDState.BLINK));
            Assert.True(EventFor(201, s => s.Orange == LEDState.ON && s.White == LEDState.BLINK));
        }

        public void Dispose()
        {
            NorriTecAPI.SetScanInterval(0);
            NorriTecAPI.DisconnectAndClearAllConnection();
            comms.ForEach(c => c.Disconnect());
            foreach (var p in processes)
            {
                p.Kill(true);
                p.WaitForExit();
            }
        }
    }
}
