/*
 * Drives the library the way a game does: the tests plug, press and unplug stub DirectInput
 * devices and XInput pads, call Resume, Poll and Suspend on the one DalriNo instance, and check
 * the events Rig recorded and the key and axis states read back. Every test except TimedPolling
 * shares Rig's single Init. LibraryTest clears earlier events before each test and undoes the
 * test's devices afterwards. Where an event may come later, WaitFor and WaitForAdd keep polling
 * for up to five seconds. Init with a poll period is tested in a separate AppDomain through
 * TimedPolling, whose result comes back as a string.
 */
using System;
using System.Linq;
using System.Threading;
using System.Web;
using SharpDX.DirectInput;
using SharpDX.XInput;
using Xunit;
using static DalriNo.InputStates;

namespace DalriNo.Tests
{
    /// <summary>
    /// One test for each job of the library, through the calls a game makes.
    /// </summary>
    public class JobTests : LibraryTest
    {
        /// <summary>
        /// xUnit passes in the shared collection fixture; the base constructor drains and clears
        /// the events of earlier tests.
        /// </summary>
        public JobTests(Rig rig) : base(rig)
        {
        }

        [Fact]
        public void InitCreatesPlayersAndSourcesAndLogsThem()
        {
            // Rig's Init passed 2, and the players are expected to be numbered from 1, so the ids
            // must be exactly 1 and 2.
            Assert.Equal(new[] { 1, 2 }, Game.Players.Select(p => p.Id));
            // Log is locked here because the NDebug.Write handler adds to it under the same lock.
            lock (Rig.Log)
            {
                Assert.Contains("Device source added: DalriNo.dinput.DInputSource", Rig.Log);
                Assert.Contains("Device source added: DalriNo.xinput.XInputSource", Rig.Log);
            }
        }

        [Fact]
        public void DevicesGoToTheFirstPlayerWithAFreeSlotAndReplugGetsANewId()
        {
            Connect(UserIndex.One);
            Connect(UserIndex.Two);
            Game.Resume();
            // With two players, one pad each is expected: pad One goes to player 1 and pad Two to
            // player 2.
            var first = WaitForAdd("XBox Controller 1");
            Assert.Equal(1, first.Player);
            Assert.Equal(2, WaitForAdd("XBox Controller 2").Player);
            var id = first.Device.Id;

            Controller.Disconnect(UserIndex.One);
            // Poll lets the library see the pad is gone; CheckDevices, which calls Suspend and
            // then Resume, then starts the device check that raises the removal.
            Game.Poll();
            CheckDevices();
            Assert.Equal(1, WaitFor("remove", e => e.Device == first.Device).Player);

            Controller.Connect(UserIndex.One);
            CheckDevices();
            // Events keep the GenericDevice by reference, so a second add of the same object shows
            // the pad is reused; it must go back to player 1 under a different Id.
            WaitUntil(() => Rig.Seen("add").Count(e => e.Device == first.Device) == 2, "replug");
            Assert.Equal(1, Rig.Seen("add").Last().Player);
            Assert.NotEqual(id, first.Device.Id);
        }

        [Fact]
        public void KeyboardKeysRaiseKeyEventsWithScanCodes()
        {
            var keyboard = Plug(DeviceType.Keyboard, "Keyboard");
            Game.Resume();
            Assert.Equal(1, WaitForAdd("Keyboard").Player);

            // The offset is the scan code and 0x80 is the bit the stub's Keyboard reads as
            // pressed; a value of 0 releases the key.
            DirectInput.Send(keyboard, KEY_A, 0x80);
            Assert.Equal(1, Poll("down", KEY_A).Player);
            Assert.Equal(1, Game.GetKeyState(1, KEY_A));

            DirectInput.Send(keyboard, KEY_A, 0);
            Assert.NotNull(Poll("up", KEY_A));
            Assert.Equal(0, Game.GetKeyState(1, KEY_A));
        }

        [Fact]
        public void MouseMovesOfOnePollAddUpAndButtonsRaiseKeyEvents()
        {
            var mouse = Plug(DeviceType.Mouse, "Mouse");
            Game.Resume();
            WaitForAdd("Mouse");

            // Two X moves in one poll are expected to sum, 5 + 2 = 7; Y and wheel pass through as
            // -3 and 120.
            DirectInput.Send(mouse, (int)MouseOffset.X, 5);
            DirectInput.Send(mouse, (int)MouseOffset.X, 2);
            DirectInput.Send(mouse, (int)MouseOffset.Y, -3);
            DirectInput.Send(mouse, (int)MouseOffset.Z, 120);
            // Buttons0 is expected as BTN_MOUSE_LEFT and Buttons3 as BTN_MOUSE_0, each raising one
            // key-down event.
            DirectInput.Send(mouse, (int)MouseOffset.Buttons0, 0x80);
            DirectInput.Send(mouse, (int)MouseOffset.Buttons3, 0x80);
            Assert.Equal(new[] { 7f, -3f, 120f }, Poll("mouse").Values.Take(3));
            Assert.Equal(-3f, Game.GetAxis(1, AXIS_MOUSE_Y));
            Assert.NotNull(Rig.Seen("down").Single(e => e.Code == BTN_MOUSE_LEFT));
            Assert.NotNull(Rig.Seen("down").Single(e => e.Code == BTN_MOUSE_0));

            DirectInput.Send(mouse, (int)MouseOffset.Buttons0, 0);
            DirectInput.Send(mouse, (int)MouseOffset.Buttons3, 0);
            Assert.NotNull(Poll("up", BTN_MOUSE_LEFT));
            // A poll with only button releases is expected to report zero movement on all three
            // axes.
            Assert.Equal(new[] { 0f, 0f, 0f }, Rig.Seen("mouse").Last().Values.Take(3));
        }

        [Fact]
        public void GamepadButtonsSticksAndHatReachThePlayer()
        {
            var pad = Plug(DeviceType.Gamepad, "Gamepad", 0x1234, 0x5678);
            Game.Resume();
            WaitForAdd("Gamepad");

            // Buttons2 is expected as BTN_A. Axis values run 0 to 65535, so X 65535 must read 1
            // and Y 0 must read -1. POV 9000 is 90 degrees in DirectInput's hundredths, which must
            // press the d-pad right.
            DirectInput.Send(pad, (int)JoystickOffset.Buttons2, 0x80);
            DirectInput.Send(pad, (int)JoystickOffset.X, 65535);
            DirectInput.Send(pad, (int)JoystickOffset.Y, 0);
            DirectInput.Send(pad, (int)JoystickOffset.PointOfViewControllers0, 9000);
            Assert.NotNull(Poll("down", BTN_A));
            Assert.NotNull(Rig.Seen("down").Single(e => e.Code == BTN_DPAD_RIGHT));
            Assert.Equal(new[] { 1f, -1f }, Rig.Seen("joystick").Single().Values.Take(2));
            Assert.Equal(1f, Game.GetAxis(1, AXIS_X));

            DirectInput.Send(pad, (int)JoystickOffset.Buttons2, 0);
            // 32767, the middle of the range, must read exactly 0, and a POV of -1 means centred,
            // which releases the d-pad.
            DirectInput.Send(pad, (int)JoystickOffset.X, 32767);
            DirectInput.Send(pad, (int)JoystickOffset.Y, 32767);
            DirectInput.Send(pad, (int)JoystickOffset.PointOfViewControllers0, -1);
            Assert.NotNull(Poll("up", BTN_DPAD_RIGHT));
            Assert.Equal(0, Game.GetKeyState(1, BTN_A));
            Assert.Equal(0f, Game.GetAxis(1, AXIS_X));
        }

        [Fact]
        public void XInputPadSetsButtonsAxesAndIsRemovedWhenDisconnected()
        {
            Connect(UserIndex.One);
            Game.Resume();
            var added = WaitForAdd("XBox Controller 1");

            // Stick up on XInput is positive, yet AXIS_Y is expected at -1. RightThumbX -32768
            // maps to AXIS_Z -1, and a full right trigger must give both AXIS_R2 1 and a pressed
            // BTN_R2.
            Controller.SetGamepad(UserIndex.One, new Gamepad
            {
                Buttons = GamepadButtonFlags.A,
                LeftThumbY = 32767,
                RightThumbX = -32768,
                RightTrigger = 255,
            });
            Assert.NotNull(Poll("down", BTN_A));
            Assert.Equal(1, Game.GetKeyState(1, BTN_R2));
            Assert.Equal(-1f, Game.GetAxis(1, AXIS_Y));
            Assert.Equal(-1f, Game.GetAxis(1, AXIS_Z));
            Assert.Equal(1f, Game.GetAxis(1, AXIS_R2));

            Controller.Disconnect(UserIndex.One);
            Game.Poll();
            CheckDevices();
            Assert.Equal(1, WaitFor("remove", e => e.Device == added.Device).Player);
        }

        [Fact]
        public void WithoutAPollPeriodEventsWaitForPoll()
        {
            var keyboard = Plug(DeviceType.Keyboard, "Keyboard");
            Game.Resume();
            WaitForAdd("Keyboard");

            DirectInput.Send(keyboard, KEY_SPACE, 0x80);
            // Rig's Init passes no poll period, so within 200 ms no key event may arrive until
            // Poll is called.
            Thread.Sleep(200);
            Assert.Empty(Rig.Seen("down"));
            Assert.NotNull(Poll("down", KEY_SPACE));
            // Releases the key and polls so it is not left down for the tests that follow.
            DirectInput.Send(keyboard, KEY_SPACE, 0);
            Game.Poll();
        }

        [Fact]
        public void WithAPollPeriodResumeStartsPollingAndSuspendStopsIt()
        {
            // Statics are separate per AppDomain, including the library instance and the stubs'
            // device lists. The port of the shared report server is therefore handed over with
            // SetData, and the result is read back with GetData.
            var domain = AppDomain.CreateDomain("timed", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("port", Rig.Server.Port);
                domain.DoCallBack(TimedPolling.Run);
                // Exactly an add and a down are expected; the release sent after Suspend must not
                // produce an up.
                Assert.Equal("add down", domain.GetData("seen"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void SuspendReadsZeroAndStopsTheDevicesUntilResume()
        {
            var keyboard = Plug(DeviceType.Keyboard, "Keyboard");
            Connect(UserIndex.One);
            Game.Resume();
            WaitForAdd("Keyboard");
            WaitForAdd("XBox Controller 1");
            DirectInput.Send(keyboard, KEY_Q, 0x80);
            Controller.SetGamepad(UserIndex.One, new Gamepad { LeftThumbX = 32767 });
            // Poll takes in the pressed key and the full stick before the library is suspended.
            Game.Poll();

            Game.Suspend();
            Assert.Equal(0, Game.GetKeyState(1, KEY_Q));
            Assert.Equal(0f, Game.GetAxis(1, AXIS_X));
            // The stub queues updates only on acquired devices. If the library unacquired the
            // keyboard at Suspend, this release is lost, and after Resume the key is expected to
            // read as held again.
            DirectInput.Send(keyboard, KEY_Q, 0);
            Game.Poll();

            Game.Resume();
            Assert.Equal(1, Game.GetKeyState(1, KEY_Q));
            Assert.Equal(1f, Game.GetAxis(1, AXIS_X));
            DirectInput.Send(keyboard, KEY_Q, 0);
            Assert.NotNull(Poll("up", KEY_Q));
        }

        [Fact]
        public void RumbleReachesThePlayersPad()
        {
            Connect(UserIndex.One);
            Game.Resume();
            WaitForAdd("XBox Controller 1");

            // Player 2 has no pad; only pad One, owned by player 1, is checked. A strength of 1f
            // is expected as the full 65535 on both motors.
            Feedback.StartMotor(1, Feedback.Motor.All, 1f, 100);
            Feedback.StartMotor(2, Feedback.Motor.All, 1f, 100);
            Feedback.SyncOnce();
            var vibration = Controller.GetVibration(UserIndex.One);
            Assert.Equal(new[] { 65535, 65535 }, new int[] { vibration.LeftMotorSpeed, vibration.RightMotorSpeed });

            // Stopping only the Right motor must zero the right speed and leave the left one
            // running.
            Feedback.StopMotor(1, Feedback.Motor.Right);
            Feedback.SyncOnce();
            vibration = Controller.GetVibration(UserIndex.One);
            Assert.Equal(new[] { 65535, 0 }, new int[] { vibration.LeftMotorSpeed, vibration.RightMotorSpeed });
        }

        [Fact]
        public void StartReportCarriesTheAppAndDevice()
        {
            // The report server answers "reports N", and the library is expected to log that
            // answer before the request is inspected.
            WaitUntil(() => { lock (Rig.Log) return Rig.Log.OfType<string>().Any(m => m.StartsWith("reports ")); }, "the answer");
            // The package name's space arrives as '+' in the query. Because the request went
            // through a proxy, the request line carries the absolute URI, so request[1] parses as
            // a full Uri.
            var request = Rig.Server.Requests.First(r => r.Contains("space+game")).Split(' ');
            Assert.Equal("GET", request[0]);
            var url = new Uri(request[1]);
            Assert.Equal("http://metrics-staging.example:8080/PelvomexPropell/checkpushmessage", url.GetLeftPart(UriPartial.Path));
            var query = HttpUtility.ParseQueryString(url.Query);
            Assert.Equal("com.example.space game", query["packagename"]);
            // tag, windowsVersion and packagename are expected to carry GameName, Version and
            // PackageName from Rig's AppInfo, decoded from the query.
            Assert.Equal("Space & Time", query["tag"]);
            Assert.Equal("2.1", query["windowsVersion"]);
            Assert.Equal(platform.SoftKey.GetDeviceIdent(), query["uid"]);
            Assert.Equal("1", query["sdk_version"]);
        }

        [Fact]
        public void DebugLogReceivesMessagesOnlyInDebugMode()
        {
            Connect(UserIndex.One);
            Game.Resume();
            WaitForAdd("XBox Controller 1");
            // The pad is disconnected without a device check, so player 1 is expected to keep it
            // and the stub's SetVibration throws ERROR_DEVICE_NOT_CONNECTED.
            Controller.Disconnect(UserIndex.One);
            var before = Rig.Log.Count;
            try
            {
                NDebug.DebugMode = false;
                Feedback.StartMotor(1, Feedback.Motor.All, 1f, 0);
                Feedback.SyncOnce();
                Assert.Equal(before, Rig.Log.Count);
            }
            finally
            {
                // Restored in finally because Rig and the other tests depend on debug mode being
                // on.
                NDebug.DebugMode = true;
            }
            Feedback.StartMotor(1, Feedback.Motor.All, 1f, 0);
            Feedback.SyncOnce();
            // With debug mode on, the same failure must add exactly one log entry that names the
            // error.
            Assert.Contains("ERROR_DEVICE_NOT_CONNECTED", Rig.Log.Skip(before).Single().ToString());
        }
    }

    /// <summary>
    /// Runs in an AppDomain of its own, since the library's one Init there takes a poll period.
    /// </summary>
    public static class TimedPolling
    {
        /// <summary>
        /// Runs as a callback inside the new domain with its own handlers, its own keyboard and an
        /// Init with a poll period of 10. No Poll is called, so the add and the down must come from
        /// the library's own timing.
        /// </summary>
        public static void Run()
        {
            var domain = AppDomain.CurrentDomain;
            System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy("127.0.0.1", (int)domain.GetData("port"));
            var seen = new System.Collections.Concurrent.ConcurrentQueue<string>();
            EventFlinger.ControllerAdd += (id, e) => seen.Enqueue("add");
            EventFlinger.ControllerKeyDown += (id, code, e) => seen.Enqueue("down");
            EventFlinger.ControllerKeyUp += (id, code, e) => seen.Enqueue("up");
            var keyboard = Guid.NewGuid();
            DirectInput.Plug(new DeviceInstance { InstanceGuid = keyboard, InstanceName = "Keyboard", Type = DeviceType.Keyboard });
            var game = DalriNo.GetInstance();
            game.Init(new DalriNo.AppInfo { PackageName = "timed" }, 1, 10);
            game.Resume();
            // SpinUntil returns false on its 5000 ms timeout rather than throwing, so a missed
            // event shows only as a shorter string in "seen".
            SpinWait.SpinUntil(() => seen.Count == 1, 5000);
            DirectInput.Send(keyboard, KEY_W, 0x80);
            SpinWait.SpinUntil(() => seen.Count == 2, 5000);
            game.Suspend();
            DirectInput.Send(keyboard, KEY_W, 0);
            // Gives a running poll 200 ms to catch the release, so an up after Suspend would
            // appear in the result.
            Thread.Sleep(200);
            domain.SetData("seen", string.Join(" ", seen));
        }
    }
}
