/*
 * Shared harness for the "library" collection. Rig makes the run's single Init, routes web
 * requests through a loopback proxy served by ReportServer, and records each debug message in Log
 * and each EventFlinger event as a Seen entry. LibraryTest gives tests helpers that plug stub
 * devices, poll until an event appears and clean up in Dispose. Parallel test runs are turned off
 * because every test shares the library's instance and the stubs' static device lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SharpDX.DirectInput;
using SharpDX.XInput;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalriNo.Tests
{
    /// <summary>
    /// One event as a handler of EventFlinger saw it.
    /// </summary>
    public sealed class Seen
    {
        public string Kind;
        public int Player;
        public int Code;
        public float[] Values;
        public GenericDevice Device;
    }

    /// <summary>
    /// Stands in for the metrics server on 127.0.0.1, reached as the HTTP proxy.
    /// </summary>
    public sealed class ReportServer
    {
        /// <summary>
        /// Port 0 lets the system pick a free loopback port, which Port reads back once the
        /// listener has started.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<string> Requests = new List<string>();

        public ReportServer()
        {
            _listener.Start();
            // A background thread, so the accept loop does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        private void Serve()
        {
            while (true)
            {
                using (var client = _listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    var head = new StringBuilder();
                    // Reads one byte at a time up to the blank line that ends the HTTP header; a
                    // request body, if any, is not read.
                    while (!head.ToString().EndsWith("\r\n\r\n"))
                    {
                        head.Append((char)stream.ReadByte());
                    }
                    int count;
                    lock (Requests)
                    {
                        // Keeps only the request line, for example "GET <uri> HTTP/1.1"; the count
                        // is taken under the same lock.
                        Requests.Add(head.ToString().Split('\r')[0]);
                        count = Requests.Count;
                    }
                    // The body counts requests including this one, so the first answer is "reports
                    // 1". Content-Length and Connection: close let the client read exactly this
                    // body.
                    var body = "reports " + count;
                    var answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body);
                    stream.Write(answer, 0, answer.Length);
                }
            }
        }
    }

    /// <summary>
    /// The one Init of the test run, as a game makes it, with the debug log on and the start report
    /// sent through a proxy on this machine.
    /// </summary>
    public sealed class Rig
    {
        public static readonly ReportServer Server = new ReportServer();
        public readonly List<object> Log = new List<object>();
        public readonly List<Seen> Events = new List<Seen>();

        public Rig()
        {
            // Set before Init so the start report goes to ReportServer.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Server.Port);
            NDebug.DebugMode = true;
            NDebug.Write += o => { lock (Log) Log.Add(o); };
            EventFlinger.ControllerAdd += (id, e) => Record("add", id, 0, null, e.Device);
            EventFlinger.ControllerRemove += (id, e) => Record("remove", id, 0, null, e.Device);
            EventFlinger.ControllerKeyDown += (id, code, e) => Record("down", id, code);
            EventFlinger.ControllerKeyUp += (id, code, e) => Record("up", id, code);
            EventFlinger.ControllerJoystickEvent += (id, e) => Record("joystick", id, 0, e.Values);
            EventFlinger.ControllerMouseEvent += (id, e) => Record("mouse", id, 0, e.Data);
            EventFlinger.ControllerAccelerateEvent += (id, e) => Record("accelerate", id, 0, e.Data);
            EventFlinger.ControllerGyroscopeEvent += (id, e) => Record("gyroscope", id, 0, e.Data);
            EventFlinger.ControllerGestureEvent += (id, e) => Record("gesture", id, 0, e.Data);
            EventFlinger.ControllerBrainwaveEvent += (id, e) => Record("brainwave", id, 0, e.Data);
            EventFlinger.ControllerAttitudeEvent += (id, e) => Record("attitude", id, 0, e.Data);
            // Two players and no poll period, so events in these tests are dispatched only by
            // Poll.
            DalriNo.GetInstance().Init(new DalriNo.AppInfo { PackageName = "com.example.space game", GameName = "Space & Time", Version = "2.1" }, 2);
        }

        private void Record(string kind, int player, int code, float[] values = null, GenericDevice device = null)
        {
            lock (Events)
            {
                // Values is copied with ToArray, so the record keeps the values as they were when
                // the event was raised.
                Events.Add(new Seen { Kind = kind, Player = player, Code = code, Values = values?.ToArray(), Device = device });
            }
        }

        public List<Seen> Seen(string kind)
        {
            lock (Events)
            {
                // Returns a new list, so callers can enumerate it while handlers keep adding
                // events.
                return Events.Where(e => e.Kind == kind).ToList();
            }
        }
    }

    [CollectionDefinition("library")]
    public class LibraryCollection : ICollectionFixture<Rig>
    {
    }

    /// <summary>
    /// Each test starts with the events of earlier tests drained, and ends with its devices unplugged,
    /// their removal seen and the library suspended. The tests' own devices are removed by their tests.
    /// </summary>
    [Collection("library")]
    public abstract class LibraryTest : IDisposable
    {
        protected readonly Rig Rig;
        private readonly List<Guid> _plugged = new List<Guid>();
        private readonly List<UserIndex> _pads = new List<UserIndex>();

        protected LibraryTest(Rig rig)
        {
            Rig = rig;
            // Dispatches events queued by earlier tests before the clear; in the other order they
            // would land in this test's list.
            EventFlinger.GetInstance().DispatchEvents();
            lock (rig.Events) rig.Events.Clear();
        }

        protected static DalriNo Game => DalriNo.GetInstance();

        protected Guid Plug(DeviceType type, string name, int vendorId = 0, int productId = 0)
        {
            var guid = Guid.NewGuid();
            DirectInput.Plug(new DeviceInstance
            {
                InstanceGuid = guid,
                InstanceName = name,
                ProductGuid = new Guid((productId << 16) | vendorId, 0, 0, new byte[8]),
                Type = type,
            });
            _plugged.Add(guid);
            return guid;
        }

        protected void Connect(UserIndex index)
        {
            Controller.Connect(index);
            _pads.Add(index);
        }

        /// <summary>
        /// Suspend then Resume starts a device check at once.
        /// </summary>
        protected static void CheckDevices()
        {
            Game.Suspend();
            Game.Resume();
        }

        protected static void WaitUntil(Func<bool> done, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                // Fails the test after 5 s. Each round sleeps 10 ms and then polls, so queued
                // events get dispatched.
                Assert.True(watch.ElapsedMilliseconds < 5000, "timed out waiting for " + what);
                Thread.Sleep(10);
                Game.Poll();
            }
        }

        /// <summary>
        /// Polls until an event of the kind that matches has been seen, and returns it.
        /// </summary>
        protected Seen WaitFor(string kind, Func<Seen, bool> match)
        {
            WaitUntil(() => Rig.Seen(kind).Any(match), kind);
            // Queries again after the wait and returns the earliest matching event.
            return Rig.Seen(kind).First(match);
        }

        protected Seen WaitForAdd(string name) => WaitFor("add", e => e.Device.Name == name);

        protected Seen Poll(string kind, int code = 0)
        {
            Game.Poll();
            // Events without a code record 0, so Poll("mouse") returns the latest mouse event;
            // null if none has been seen.
            return Rig.Seen(kind).LastOrDefault(e => e.Code == code);
        }

        public void Dispose()
        {
            foreach (var pad in _pads)
            {
                // Puts each pad back at rest so held buttons and sticks are released.
                Controller.SetGamepad(pad, new Gamepad());
            }
            // Resume and Poll deliver those releases even if the test ended suspended.
            Game.Resume();
            Game.Poll();
            _plugged.ForEach(DirectInput.Unplug);
            _pads.ForEach(Controller.Disconnect);
            Game.Poll();
            CheckDevices();
            // Waits until each added device, TestDevice ones left out, has at least as many
            // removals as adds, so a replugged device needs two removals.
            WaitUntil(() => Rig.Seen("add").Where(a => !(a.Device is TestDevice)).GroupBy(a => a.Device).All(g => Rig.Seen("remove").Count(r => r.Device == g.Key) >= g.Count()), "removals");
            Game.Suspend();
        }
    }
}
