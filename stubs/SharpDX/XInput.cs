// Stand-in for SharpDX.XInput and for the XInput pads connected to this machine: tests and runs
// connect, disconnect and drive them through Controller.Connect, Disconnect and SetGamepad, and read
// the rumble back with Controller.GetVibration.
using System;

namespace SharpDX.XInput
{
    public enum UserIndex
    {
        One = 0,
        Two = 1,
        Three = 2,
        Four = 3,
        Any = 255,
    }

    [Flags]
    public enum GamepadButtonFlags : ushort
    {
        None = 0,
        DPadUp = 0x1,
        DPadDown = 0x2,
        DPadLeft = 0x4,
        DPadRight = 0x8,
        Start = 0x10,
        Back = 0x20,
        LeftThumb = 0x40,
        RightThumb = 0x80,
        LeftShoulder = 0x100,
        RightShoulder = 0x200,
        A = 0x1000,
        B = 0x2000,
        X = 0x4000,
        Y = 0x8000,
    }

    public struct Gamepad
    {
        public GamepadButtonFlags Buttons;
        public byte LeftTrigger;
        public byte RightTrigger;
        public short LeftThumbX;
        public short LeftThumbY;
        public short RightThumbX;
        public short RightThumbY;
    }

    public struct State
    {
        public int PacketNumber;
        public Gamepad Gamepad;
    }

    public struct Vibration
    {
        public ushort LeftMotorSpeed;
        public ushort RightMotorSpeed;
    }

    public class Controller
    {
        private static readonly Pad[] Pads = { new Pad(), new Pad(), new Pad(), new Pad() };
        private readonly UserIndex _userIndex;

        public Controller(UserIndex userIndex)
        {
            _userIndex = userIndex;
        }

        public bool GetState(out State state)
        {
            var pad = Pads[(int)_userIndex];
            lock (pad)
            {
                state = pad.State;
                return pad.Connected;
            }
        }

        public void SetVibration(Vibration vibration)
        {
            var pad = Pads[(int)_userIndex];
            lock (pad)
            {
                if (!pad.Connected)
                {
                    throw new SharpDXException(new ResultDescriptor(unchecked((int)0x8007048F), "SharpDX.XInput",
                        "ERROR_DEVICE_NOT_CONNECTED", "DeviceNotConnected", "The device is not connected."));
                }
                pad.Vibration = vibration;
            }
        }

        public static void Connect(UserIndex userIndex)
        {
            var pad = Pads[(int)userIndex];
            lock (pad)
            {
                // A pad plugged in anew starts from rest, with its motors off.
                pad.Connected = true;
                pad.State = new State();
                pad.Vibration = new Vibration();
            }
        }

        public static void Disconnect(UserIndex userIndex)
        {
            var pad = Pads[(int)userIndex];
            lock (pad)
            {
                pad.Connected = false;
            }
        }

        /// <summary>
        /// Stores the pad's new state and advances its packet number, as a pad does on any change.
        /// </summary>
        public static void SetGamepad(UserIndex userIndex, Gamepad gamepad)
        {
            var pad = Pads[(int)userIndex];
            lock (pad)
            {
                pad.State.Gamepad = gamepad;
                // The packet number goes up on every call here, even when the new gamepad equals
                // the old one; XInput changes it only when the state changes.
                pad.State.PacketNumber++;
            }
        }

        public static Vibration GetVibration(UserIndex userIndex)
        {
            var pad = Pads[(int)userIndex];
            lock (pad)
            {
                return pad.Vibration;
            }
        }

        private class Pad
        {
            public bool Connected;
            public State State;
            public Vibration Vibration;
        }
    }
}
