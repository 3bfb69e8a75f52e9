/*
 * Tests the rules of the input library. Key and axis states raise events only when they change.
 * The flinger dispatches queued events, and the device manager announces devices and assigns ids.
 * The dispatcher gives each device to a player with a free feature slot, and pending rumble
 * commands merge. DirectInput buttons follow per-pad maps, hat angles press D-pad keys, and XInput
 * triggers and thumbs are scaled. Events land in a shared Rig log. Dispatched drains the queue and
 * returns only events logged since its previous call, so each test checks what its latest step
 * raised. Device tests resume Game, wait for the add event, then Poll to read sent states.
 */
using System;
using System.Linq;
using SharpDX.DirectInput;
using SharpDX.XInput;
using Xunit;
using static DalriNo.InputStates;

namespace DalriNo.Tests
{
    /// <summary>
    /// A device of the tests' own, for the rules of the device manager and the players.
    /// </summary>
    internal sealed class TestDevice : GenericDevice
    {
        /// <summary>
        /// Counts Init calls, so a test can check that a device added twice is initialised once.
        /// </summary>
        public int Inits;

        public TestDevice(string name, Feature features) : base(features)
        {
            Name = name;
        }

        /// <summary>
        /// Init only counts, and Acquire and Unacquire always succeed, so this device needs no
        /// hardware behind it.
        /// </summary>
        internal override void Init() => Inits++;

        internal override bool Acquire() => true;

        internal override bool Unacquire() => true;
    }

    /// <summary>
    /// The rules the jobs rest on.
    /// </summary>
    public class RuleTests : LibraryTest
    {
        private readonly EventFlinger _flinger = EventFlinger.GetInstance();
        /// <summary>
        /// Number of Rig.Events entries already returned by Dispatched; skipping them makes each
        /// call return only new events.
        /// </summary>
        private int _dispatched;

        public RuleTests(Rig rig) : base(rig)
        {
        }

        /// <summary>
        /// Dispatches the queued events and returns each as kind, player and key code or device name.
        /// </summary>
        private string[] Dispatched()
        {
            _flinger.DispatchEvents();
            // Reading the new slice and the new count under one lock keeps an event added between
            // the two from being skipped by the next call.
            lock (Rig.Events)
            {
                // For example, a key-down for player 7 with code 1 and no device gives "down 7 1",
                // and an add of the device named "motor" to player 1 gives "add 1 motor".
                var seen = Rig.Events.Skip(_dispatched).Select(e => e.Kind + " " + e.Player + " " + (e.Device?.Name ?? e.Code.ToString())).ToArray();
                _dispatched = Rig.Events.Count;
                return seen;
            }
        }

        [Fact]
        public void OnlyChangedKeysRaiseEventsInEveryWord()
        {
            var states = new InputStates(7);
            states.SetKey(KEY_ESCAPE, true);
            states.SetKey(BTN_A, true);
            // Key 511 is read back below, while -1 lies outside the keys and reads as false.
            states.SetKey(511, true);
            states.ProcessModification(_flinger);
            Assert.Equal(new[] { "down 7 1", "down 7 272", "down 7 511" }, Dispatched());

            states.SetKey(BTN_A, false);
            states.SetKey(BTN_B, true);
            // 511 is already down, so setting it again is no change; only BTN_A's release and
            // BTN_B's press are expected.
            states.SetKey(511, true);
            states.ProcessModification(_flinger);
            Assert.Equal(new[] { "up 7 272", "down 7 273" }, Dispatched());

            // Nothing changed since the last call, so no events are raised.
            states.ProcessModification(_flinger);
            Assert.Empty(Dispatched());
            Assert.True(states.GetKey(511));
            Assert.False(states.GetKey(-1));
        }

        [Fact]
        public void EachAxisGroupRaisesOneEventOfItsKindAndOtherAxesNone()
        {
            var states = new InputStates(7);
            states.SetAxis(AXIS_MOUSE_Z, 8);
            states.SetAxis(AXIS_X, 0.5f);
            states.SetAxis(AXIS_RZ, -1);
            states.SetAxis(AXIS_ACC_Y, 2);
            states.SetAxis(AXIS_GYRO_Z, 3);
            states.SetAxis(AXIS_ATTI_PITCH, 4);
            states.SetAxis(AXIS_ATTI_YAW, 5);
            states.SetAxis(AXIS_ATTI_ROLL, 6);
            states.SetAxis(AXIS_BRAIN_MEDIATION, 7);
            // As the expected values below show, these indices feed none of the six groups, yet
            // GetAxis still returns what was set on them.
            foreach (var outside in new[] { 0, 4, 7, 16, 19 })
            {
                states.SetAxis(outside, 1);
            }
            states.ProcessModification(_flinger);
            // Dispatching here lets Rig.Seen read the values, and Dispatched below still returns
            // these events because it reads the log from its last count, not from the queue.
            _flinger.DispatchEvents();

            Assert.Equal(new[] { 0, 0, 8f }, Rig.Seen("mouse").Single().Values.Take(3));
            // The joystick event carries eight values, with X first and RZ fourth, and the
            // attitude event carries six, with pitch, yaw and roll in the last three.
            Assert.Equal(new[] { 0.5f, 0, 0, -1, 0, 0, 0, 0 }, Rig.Seen("joystick").Single().Values);
            Assert.Equal(new[] { 0, 2f, 0 }, Rig.Seen("accelerate").Single().Values.Take(3));
            Assert.Equal(new[] { 0, 0, 3f }, Rig.Seen("gyroscope").Single().Values.Take(3));
            Assert.Equal(new[] { 0, 0, 0, 4f, 5, 6 }, Rig.Seen("attitude").Single().Values);
            Assert.Equal(new[] { 0, 0, 7f }, Rig.Seen("brainwave").Single().Values.Take(3));
            Assert.Equal(1f, states.GetAxis(16));
            Assert.Equal(0f, states.GetAxis(-1));
            // Each group raises one event for player 7 with code 0, in this fixed order.
            Assert.Equal(new[] { "mouse 7 0", "joystick 7 0", "accelerate 7 0", "gyroscope 7 0", "attitude 7 0", "brainwave 7 0" }, Dispatched());

            states.ProcessModification(_flinger);
            Assert.Empty(Dispatched());
        }

        [Fact]
        public void GestureEventsReachTheirHandlerAndAnEmptyQueueRaisesNothing()
        {
            // The gesture has no device and its code is left at zero, so it shows as "gesture 7
            // 0"; the second Dispatched is empty because the queue is drained.
            var gesture = _flinger.ObtainEvent<EventFlinger.SensorEvent>();
            gesture.Type = GenericDevice.Feature.Gesture;
            gesture.PlayerId = 7;
            _flinger.SendEvent(gesture);
            Assert.Equal(new[] { "gesture 7 0" }, Dispatched());
            Assert.Empty(Dispatched());
        }

        [Fact]
        public void DeviceManagerAnnouncesADeviceOnceAndNeverReusesAnId()
        {
            var manager = DeviceManager.GetInstance();
            var device = new TestDevice("pose", GenericDevice.Feature.AttitudeFeedback);
            Assert.True(manager.OnDeviceAdded(device));
            // A second add of the same device still returns true but does not run Init again.
            Assert.True(manager.OnDeviceAdded(device));
            Assert.Equal(1, device.Inits);
            var id = device.Id;
            Assert.Same(device, manager.GetDevice(id));

            Game.Resume();
            // The add event appears only after Game.Resume, and it goes to player 1.
            Assert.Equal(1, WaitFor("add", e => e.Device == device).Player);
            manager.OnDeviceRemoved(device);
            Assert.Null(manager.GetDevice(id));
            Assert.Equal(1, Rig.Seen("add").Count(e => e.Device == device));

            // Registering the device again gives an id above the old one, so a removed id is not
            // handed out again; unregistering keeps it out of later tests.
            Assert.True(manager.RegisterDevice(device) > id);
            manager.UnregisterDevice(device);
        }

        [Fact]
        public void DeviceGoesToTheFirstPlayerWithAFreeSlotForOneOfItsFeatures()
        {
            var players = new PlayerInterface[2];
            var dispatcher = new DeviceDispatcher(players);
            for (var i = 0; i < players.Length; i++)
            {
                players[i] = new PlayerInterface(i + 1, dispatcher);
                players[i].Init();
            }
            var motor = new TestDevice("motor", GenericDevice.Feature.Motor);
            var secondMotor = new TestDevice("second", GenericDevice.Feature.Motor);
            var motorAndPose = new TestDevice("both", GenericDevice.Feature.Motor | GenericDevice.Feature.AttitudeFeedback);
            var thirdMotor = new TestDevice("third", GenericDevice.Feature.Motor);

            // Trace: motor goes to player 1 and second to player 2. Both goes to player 1 through
            // its attitude slot, since player 1's motor slot is taken. Third is refused because
            // both motor slots are full, then goes to player 2 once second is removed. Removing
            // second again returns false.
            Assert.True(dispatcher.OnDeviceAdded(motor));
            Assert.True(dispatcher.OnDeviceAdded(secondMotor));
            Assert.True(dispatcher.OnDeviceAdded(motorAndPose));
            Assert.False(dispatcher.OnDeviceAdded(thirdMotor));
            Assert.True(dispatcher.OnDeviceRemoved(secondMotor));
            Assert.False(dispatcher.OnDeviceRemoved(secondMotor));
            Assert.True(dispatcher.OnDeviceAdded(thirdMotor));
            Assert.Equal(new[] { "add 1 motor", "add 2 second", "add 1 both", "remove 2 second", "add 2 third" }, Dispatched());
            // A player handed a Key-only device throws ArgumentException.
            Assert.Throws<ArgumentException>(() => players[0].OnDeviceAdded(new TestDevice("keys", GenericDevice.Feature.Key)));
        }

        [Fact]
        public void RumbleCommandsReplacePendingOnesForTheSameMotorOrAll()
        {
            Connect(UserIndex.One);
            Game.Resume();
            WaitForAdd("XBox Controller 1");
            Feedback.StartMotor(1, Feedback.Motor.Right, 0.5f, 0);
            Feedback.SyncOnce();

            // All at full speed replaces the pending right command, and the left stop then
            // overrides the left part, so after the sync the left motor reads 0 and the right
            // 32767.
            Feedback.StartMotor(1, Feedback.Motor.All, 1f, 0);
            Feedback.StopMotor(1, Feedback.Motor.Left);
            Feedback.SyncOnce();
            var vibration = Controller.GetVibration(UserIndex.One);
            Assert.Equal(new[] { 0, 32767 }, new int[] { vibration.LeftMotorSpeed, vibration.RightMotorSpeed });
        }

        [Theory]
        [InlineData(0x045e, 0x028e, JoystickOffset.Buttons6, BTN_SELECT)]
        [InlineData(0x11c2, 0x2208, JoystickOffset.Buttons4, BTN_Y)]
        [InlineData(0x11c0, 0x5506, JoystickOffset.Buttons2, BTN_A)]
        [InlineData(0x1234, 0x5678, JoystickOffset.Buttons8, BTN_SELECT)]
        public void GamepadButtonsFollowTheMapOfTheirVendorAndProduct(int vendorId, int productId, JoystickOffset button, int key)
        {
            var pad = Plug(DeviceType.Joystick, "Joystick", vendorId, productId);
            Game.Resume();
            WaitForAdd("Joystick");
            DirectInput.Send(pad, (int)button, 0x80);
            // On pads other than Xbox, a raw Z of 0 reads as -1 on AXIS_Z.
            DirectInput.Send(pad, (int)JoystickOffset.Z, 0);
            Game.Poll();
            Assert.Equal(new[] { "down 1 " + key }, Dispatched().Where(e => e.StartsWith("down")));
            // The Xbox layout ignores Z, which holds both of its triggers.
            Assert.Equal(vendorId == 0x045e ? 0f : -1f, Game.GetAxis(1, AXIS_Z));

            // Releases the button and moves Z, then polls so the change is read.
            DirectInput.Send(pad, (int)button, 0);
            DirectInput.Send(pad, (int)JoystickOffset.Z, 32767);
            Game.Poll();
        }

        [Fact]
        public void HatAnglesPressTheirDirections()
        {
            var pad = Plug(DeviceType.Gamepad, "Gamepad");
            Game.Resume();
            WaitForAdd("Gamepad");
            // Angles are in hundredths of a degree, and -1 is centred, so 4500 presses up and
            // right, giving "1100".
            var pressed = new[] { -1, 0, 4500, 9000, 13500, 18000, 22500, 27000, 31500, -1 }.Select(angle =>
            {
                DirectInput.Send(pad, (int)JoystickOffset.PointOfViewControllers1, angle);
                Game.Poll();
                // Each string lists the up, right, down and left states in that order.
                return string.Concat(new[] { BTN_DPAD_UP, BTN_DPAD_RIGHT, BTN_DPAD_DOWN, BTN_DPAD_LEFT }.Select(k => Game.GetKeyState(1, k)));
            });
            Assert.Equal(new[] { "0000", "1000", "1100", "0100", "0110", "0010", "0011", "0001", "1001", "0000" }, pressed);
        }

        [Fact]
        public void XInputTriggersPressPast99PercentAndThumbYIsInverted()
        {
            Connect(UserIndex.Three);
            Game.Resume();
            WaitForAdd("XBox Controller 3");
            // 252/255 is about 0.988, so L2 stays up, while 253/255 is about 0.992, past 99
            // percent, so R2 is pressed. Thumb Y is inverted: -32768 reads as exactly 1, and 16384
            // gives -16384/32767.
            Controller.SetGamepad(UserIndex.Three, new Gamepad { LeftTrigger = 252, RightTrigger = 253, LeftThumbY = -32768, RightThumbY = 16384 });
            Game.Poll();
            Assert.Equal(0, Game.GetKeyState(1, BTN_L2));
            Assert.Equal(1, Game.GetKeyState(1, BTN_R2));
            Assert.Equal(252 / 255f, Game.GetAxis(1, AXIS_L2));
            Assert.Equal(1f, Game.GetAxis(1, AXIS_Y));
            Assert.Equal(-16384 / 32767f, Game.GetAxis(1, AXIS_RZ));
        }
    }
}
