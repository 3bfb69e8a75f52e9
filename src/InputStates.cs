/*
 * Holds one player's input as a 512-bit key set and a 35-slot axis array, each kept twice. The
 * foreground copy is what input sources update through SetKey and SetAxis, and the background copy
 * holds what was last reported. ProcessModification compares the two copies, sends a key event for
 * each flipped bit and one event for each changed axis group through the EventFlinger, and then
 * copies the reported values into the background. GetKey and GetAxis read the foreground, so they
 * see updates before any event for them is sent.
 */
namespace DalriNo
{
    using System;

    public class InputStates
    {
        /// <summary>
        /// Keyboard codes run from 1 to 237 with gaps. Every key and button code must stay below
        /// 512, the number of bits in the key set.
        /// </summary>
        public const int KEY_ESCAPE = 1;
        public const int KEY_1 = 2;
        public const int KEY_2 = 3;
        public const int KEY_3 = 4;
        public const int KEY_4 = 5;
        public const int KEY_5 = 6;
        public const int KEY_6 = 7;
        public const int KEY_7 = 8;
        public const int KEY_8 = 9;
        public const int KEY_9 = 10;
        public const int KEY_0 = 11;
        public const int KEY_MINUS = 12;
        public const int KEY_EQUALS = 13;
        public const int KEY_BACK = 14;
        public const int KEY_TAB = 15;
        public const int KEY_Q = 16;
        public const int KEY_W = 17;
        public const int KEY_E = 18;
        public const int KEY_R = 19;
        public const int KEY_T = 20;
        public const int KEY_Y = 21;
        public const int KEY_U = 22;
        public const int KEY_I = 23;
        public const int KEY_O = 24;
        public const int KEY_P = 25;
        public const int KEY_LBRACKET = 26;
        public const int KEY_RBRACKET = 27;
        public const int KEY_RETURN = 28;
        public const int KEY_LCONTROL = 29;
        public const int KEY_A = 30;
        public const int KEY_S = 31;
        public const int KEY_D = 32;
        public const int KEY_F = 33;
        public const int KEY_G = 34;
        public const int KEY_H = 35;
        public const int KEY_J = 36;
        public const int KEY_K = 37;
        public const int KEY_L = 38;
        public const int KEY_SEMICOLON = 39;
        public const int KEY_APOSTROPHE = 40;
        public const int KEY_GRAVE = 41;
        public const int KEY_LSHIFT = 42;
        public const int KEY_BACKSLASH = 43;
        public const int KEY_Z = 44;
        public const int KEY_X = 45;
        public const int KEY_C = 46;
        public const int KEY_V = 47;
        public const int KEY_B = 48;
        public const int KEY_N = 49;
        public const int KEY_M = 50;
        public const int KEY_COMMA = 51;
        public const int KEY_PERIOD = 52;
        public const int KEY_SLASH = 53;
        public const int KEY_RSHIFT = 54;
        public const int KEY_MULTIPLY = 55;
        public const int KEY_LMENU = 56;
        public const int KEY_SPACE = 57;
        public const int KEY_CAPITAL = 58;
        public const int KEY_F1 = 59;
        public const int KEY_F2 = 60;
        public const int KEY_F3 = 61;
        public const int KEY_F4 = 62;
        public const int KEY_F5 = 63;
        public const int KEY_F6 = 64;
        public const int KEY_F7 = 65;
        public const int KEY_F8 = 66;
        public const int KEY_F9 = 67;
        public const int KEY_F10 = 68;
        public const int KEY_NUMLOCK = 69;
        public const int KEY_SCROLL = 70;
        public const int KEY_NUMPAD7 = 71;
        public const int KEY_NUMPAD8 = 72;
        public const int KEY_NUMPAD9 = 73;
        public const int KEY_SUBTRACT = 74;
        public const int KEY_NUMPAD4 = 75;
        public const int KEY_NUMPAD5 = 76;
        public const int KEY_NUMPAD6 = 77;
        public const int KEY_ADD = 78;
        public const int KEY_NUMPAD1 = 79;
        public const int KEY_NUMPAD2 = 80;
        public const int KEY_NUMPAD3 = 81;
        public const int KEY_NUMPAD0 = 82;
        public const int KEY_DECIMAL = 83;
        public const int KEY_OEM_102 = 86;
        public const int KEY_F11 = 87;
        public const int KEY_F12 = 88;
        public const int KEY_F13 = 100;
        public const int KEY_F14 = 101;
        public const int KEY_F15 = 102;
        public const int KEY_KANA = 112;
        public const int KEY_ABNT_C1 = 115;
        public const int KEY_CONVERT = 121;
        public const int KEY_NOCONVERT = 123;
        public const int KEY_YEN = 125;
        public const int KEY_ABNT_C2 = 126;
        public const int KEY_NUMPADEQUALS = 141;
        public const int KEY_PREVTRACK = 144;
        public const int KEY_AT = 145;
        public const int KEY_COLON = 146;
        public const int KEY_UNDERLINE = 147;
        public const int KEY_KANJI = 148;
        public const int KEY_STOP = 149;
        public const int KEY_AX = 150;
        public const int KEY_UNLABELED = 151;
        public const int KEY_NEXTTRACK = 153;
        public const int KEY_NUMPADENTER = 156;
        public const int KEY_RCONTROL = 157;
        public const int KEY_MUTE = 160;
        public const int KEY_CALCULATOR = 161;
        public const int KEY_PLAYPAUSE = 162;
        public const int KEY_MEDIASTOP = 164;
        public const int KEY_VOLUMEDOWN = 174;
        public const int KEY_VOLUMEUP = 176;
        public const int KEY_WEBHOME = 178;
        public const int KEY_NUMPADCOMMA = 179;
        public const int KEY_DIVIDE = 181;
        public const int KEY_SYSRQ = 183;
        public const int KEY_RMENU = 184;
        public const int KEY_PAUSE = 197;
        public const int KEY_HOME = 199;
        public const int KEY_UP = 200;
        public const int KEY_PRIOR = 201;
        public const int KEY_LEFT = 203;
        public const int KEY_RIGHT = 205;
        public const int KEY_END = 207;
        public const int KEY_DOWN = 208;
        public const int KEY_NEXT = 209;
        public const int KEY_INSERT = 210;
        public const int KEY_DELETE = 211;
        public const int KEY_LWIN = 219;
        public const int KEY_RWIN = 220;
        public const int KEY_APPS = 221;
        public const int KEY_POWER = 222;
        public const int KEY_SLEEP = 223;
        public const int KEY_WAKE = 227;
        public const int KEY_WEBSEARCH = 229;
        public const int KEY_WEBFAVORITES = 230;
        public const int KEY_WEBREFRESH = 231;
        public const int KEY_WEBSTOP = 232;
        public const int KEY_WEBFORWARD = 233;
        public const int KEY_WEBBACK = 234;
        public const int KEY_MYCOMPUTER = 235;
        public const int KEY_MAIL = 236;
        public const int KEY_MEDIASELECT = 237;
        /// <summary>
        /// Mouse buttons start at 256 and gamepad buttons at 272, in the same bit set as keyboard
        /// keys. For example, BTN_15 = 303 falls in word 303 &gt;&gt; 6 = 4.
        /// </summary>
        public const int BTN_MOUSE_LEFT = 256;
        public const int BTN_MOUSE_RIGHT = 257;
        public const int BTN_MOUSE_MIDDLE = 258;
        public const int BTN_MOUSE_0 = 259;
        public const int BTN_MOUSE_1 = 260;
        public const int BTN_MOUSE_2 = 261;
        public const int BTN_MOUSE_3 = 262;
        public const int BTN_MOUSE_4 = 263;
        public const int BTN_A = 272;
        public const int BTN_B = 273;
        public const int BTN_X = 274;
        public const int BTN_Y = 275;
        public const int BTN_L1 = 276;
        public const int BTN_R1 = 277;
        public const int BTN_L2 = 278;
        public const int BTN_R2 = 279;
        public const int BTN_L3 = 280;
        public const int BTN_R3 = 281;
        public const int BTN_DPAD_UP = 282;
        public const int BTN_DPAD_DOWN = 283;
        public const int BTN_DPAD_LEFT = 284;
        public const int BTN_DPAD_RIGHT = 285;
        public const int BTN_START = 286;
        public const int BTN_SELECT = 287;
        public const int BTN_0 = 288;
        public const int BTN_1 = 289;
        public const int BTN_2 = 290;
        public const int BTN_3 = 291;
        public const int BTN_4 = 292;
        public const int BTN_5 = 293;
        public const int BTN_6 = 294;
        public const int BTN_7 = 295;
        public const int BTN_8 = 296;
        public const int BTN_9 = 297;
        public const int BTN_10 = 298;
        public const int BTN_11 = 299;
        public const int BTN_12 = 300;
        public const int BTN_13 = 301;
        public const int BTN_14 = 302;
        public const int BTN_15 = 303;
        /// <summary>
        /// Axis codes index a separate float array, so their values can overlap key codes without
        /// conflict. ProcessAxis groups them into runs: 1 to 3 for the mouse, 8 to 15 from AXIS_X
        /// to AXIS_HAT_Y, 20 to 22 for acceleration, 23 to 25 for the gyroscope, 26 to 31 for
        /// attitude and 32 to 34 for brainwave. An axis outside these runs is stored but never
        /// reported as an event.
        /// </summary>
        public const int AXIS_MOUSE_X = 1;
        public const int AXIS_MOUSE_Y = 2;
        public const int AXIS_MOUSE_Z = 3;
        public const int AXIS_X = 8;
        public const int AXIS_Y = 9;
        public const int AXIS_Z = 10;
        public const int AXIS_RZ = 11;
        public const int AXIS_L2 = 12;
        public const int AXIS_R2 = 13;
        public const int AXIS_HAT_X = 14;
        public const int AXIS_HAT_Y = 15;
        public const int AXIS_ACC_X = 20;
        public const int AXIS_ACC_Y = 21;
        public const int AXIS_ACC_Z = 22;
        public const int AXIS_GYRO_X = 23;
        public const int AXIS_GYRO_Y = 24;
        public const int AXIS_GYRO_Z = 25;
        public const int AXIS_ATTI_X = 26;
        public const int AXIS_ATTI_Y = 27;
        public const int AXIS_ATTI_Z = 28;
        public const int AXIS_ATTI_PITCH = 29;
        public const int AXIS_ATTI_YAW = 30;
        public const int AXIS_ATTI_ROLL = 31;
        public const int AXIS_BRAIN_SIGNAL = 32;
        public const int AXIS_BRAIN_ATTENTION = 33;
        public const int AXIS_BRAIN_MEDIATION = 34;
        /// <summary>
        /// Player id written into every event this instance sends.
        /// </summary>
        private readonly int _player;
        /// <summary>
        /// 8 words x 64 bits = 512 key codes.
        /// </summary>
        private const int KeyCount = 8;
        /// <summary>
        /// One slot per axis code from 0 to 34. AXIS_BRAIN_MEDIATION = 34 is the highest code, so a
        /// larger axis would index past these arrays.
        /// </summary>
        private const int AxisCount = 35;
        /// <summary>
        /// Foreground arrays hold the live state written by input sources. Background arrays hold
        /// the state as of the last ProcessModification and exist only for change detection.
        /// </summary>
        private readonly ulong[] _keyStatesForeground = new ulong[KeyCount];
        private readonly ulong[] _keyStatesBackground = new ulong[KeyCount];
        private readonly float[] _axisStatesForeground = new float[AxisCount];
        private readonly float[] _axisStatesBackground = new float[AxisCount];

        internal InputStates(int player)
        {
            this._player = player;
        }

        /// <summary>
        /// The low 6 bits choose the bit and the rest choose the word. Example: keyCode 200
        /// (KEY_UP) gives index 200 &amp; 63 = 8 and word 200 &gt;&gt; 6 = 3, so bit 8 of word 3 is
        /// set or cleared. keyCode must be 0 to 511, because there is no range check here and any
        /// other value indexes outside the array and throws.
        /// </summary>
        internal void SetKey(int keyCode, bool down)
        {
            int index = keyCode & 0x3f;
            int word = keyCode >> 6;
            ulong mask = 1UL << index;
            if (down)
            {
                this._keyStatesForeground[word] |= mask;
            }
            else
            {
                this._keyStatesForeground[word] &= ~mask;
            }
        }

        /// <summary>
        /// There is no range check, so axis must be 0 to 34. Only the foreground is written, so the
        /// change stays pending until ProcessModification reports it.
        /// </summary>
        internal void SetAxis(int axis, float value)
        {
            this._axisStatesForeground[axis] = value;
        }

        /// <summary>
        /// Negative codes read as released. Codes of 512 and above are not checked and index past
        /// the array.
        /// </summary>
        internal bool GetKey(int keyCode)
        {
            if (keyCode < 0)
            {
                return false;
            }
            int index = keyCode & 0x3f;
            int word = keyCode >> 6;
            ulong mask = 1UL << index;
            return ((this._keyStatesForeground[word] & mask) != 0L);
        }

        /// <summary>
        /// Negative axes read as 0. The value returned is the latest one written, even if no event
        /// for it has been sent yet.
        /// </summary>
        internal float GetAxis(int axis)
        {
            if (axis < 0)
            {
                return 0f;
            }
            return this._axisStatesForeground[axis];
        }

        /// <summary>
        /// Keys are reported before axes within one call. Both passes leave the background equal to
        /// the foreground, so a second call with no new input sends nothing.
        /// </summary>
        internal void ProcessModification(EventFlinger eventFlinger)
        {
            this.ProcessKeys(eventFlinger);
            this.ProcessAxis(eventFlinger);
        }

        /// <summary>
        /// keyCode follows the code of the bit under examination across all words. It advances by 1
        /// for each bit inside a changed word and by 64 for a whole unchanged word, so it always
        /// equals word * 64 + bit. Example: word 3 was 0 and is now 1UL &lt;&lt; 8; bits 0 to 7
        /// match and bit 8 differs, so a KeyEvent with KeyCode 3 * 64 + 8 = 200 and Action 1 is
        /// sent.
        /// </summary>
        private void ProcessKeys(EventFlinger eventFlinger)
        {
            int keyCode = 0;
            for (int i = 0; i < KeyCount; i++)
            {
                // Whole 64-bit words are compared first, so a word with no changed key costs one
                // comparison.
                ulong current = this._keyStatesForeground[i];
                ulong previous = this._keyStatesBackground[i];
                if (current != previous)
                {
                    // The snapshot is updated before the bit scan. The scan reads only the local
                    // copies current and previous.
                    this._keyStatesBackground[i] = current;
                    ulong mask = 1L;
                    for (int j = 0; j < 0x40; j++)
                    {
                        ulong currentBit = current & mask;
                        ulong previousBit = previous & mask;
                        if (currentBit != previousBit)
                        {
                            // Events are taken from the EventFlinger and handed back through
                            // SendEvent. They are delivered when DalriNo.Poll calls DispatchEvents
                            // after every player has polled.
                            EventFlinger.KeyEvent keyEvent = eventFlinger.ObtainEvent<EventFlinger.KeyEvent>();
                            keyEvent.KeyCode = keyCode;
                            // Action is 1 when the key is now down and 0 when it is now up.
                            keyEvent.Action = (currentBit == 0L) ? 0 : 1;
                            keyEvent.PlayerId = this._player;
                            eventFlinger.SendEvent(keyEvent);
                        }
                        keyCode++;
                        mask = mask << 1;
                    }
                }
                else
                {
                    keyCode += 0x40;
                }
            }
        }

        /// <summary>
        /// Each changed axis triggers one event that carries every value of its group, not just the
        /// changed one. CheckAndSetRange copies the rest of the group into the background, so later
        /// members of the same group compare equal in this loop and cannot send a second event.
        /// Earlier members were either equal already or would have sent the event themselves.
        /// Example: if AXIS_Y (9) and AXIS_HAT_X (14) both change, i = 9 sends one AxisEvent with
        /// all eight values and syncs 9 to 15, so i = 14 is skipped.
        /// </summary>
        private void ProcessAxis(EventFlinger eventFlinger)
        {
            for (int i = 0; i < AxisCount; i++)
            {
                float current = this._axisStatesForeground[i];
                float previous = this._axisStatesBackground[i];
                if (current != previous)
                {
                    this._axisStatesBackground[i] = current;
                    EventFlinger.InputEvent inputEvent;
                    if (this.CheckAndSetRange(i, AXIS_MOUSE_X, AXIS_MOUSE_Z))
                    {
                        EventFlinger.SensorEvent mouseEvent = eventFlinger.ObtainEvent<EventFlinger.SensorEvent>();
                        mouseEvent.Type = GenericDevice.Feature.Mouse;
                        // Values are read from the foreground, so group members that did not
                        // change are sent with their current values as well.
                        mouseEvent.Data[0] = this._axisStatesForeground[AXIS_MOUSE_X];
                        mouseEvent.Data[1] = this._axisStatesForeground[AXIS_MOUSE_Y];
                        mouseEvent.Data[2] = this._axisStatesForeground[AXIS_MOUSE_Z];
                        inputEvent = mouseEvent;
                    }
                    else if (this.CheckAndSetRange(i, AXIS_X, AXIS_HAT_Y))
                    {
                        EventFlinger.AxisEvent axisEvent = eventFlinger.ObtainEvent<EventFlinger.AxisEvent>();
                        axisEvent.Values[0] = this._axisStatesForeground[AXIS_X];
                        axisEvent.Values[1] = this._axisStatesForeground[AXIS_Y];
                        axisEvent.Values[2] = this._axisStatesForeground[AXIS_Z];
                        axisEvent.Values[3] = this._axisStatesForeground[AXIS_RZ];
                        axisEvent.Values[4] = this._axisStatesForeground[AXIS_L2];
                        axisEvent.Values[5] = this._axisStatesForeground[AXIS_R2];
                        axisEvent.Values[6] = this._axisStatesForeground[AXIS_HAT_X];
                        axisEvent.Values[7] = this._axisStatesForeground[AXIS_HAT_Y];
                        inputEvent = axisEvent;
                    }
                    else if (this.CheckAndSetRange(i, AXIS_ACC_X, AXIS_ACC_Z))
                    {
                        EventFlinger.SensorEvent accelerationEvent = eventFlinger.ObtainEvent<EventFlinger.SensorEvent>();
                        accelerationEvent.Type = GenericDevice.Feature.Acceleration;
                        accelerationEvent.Data[0] = this._axisStatesForeground[AXIS_ACC_X];
                        accelerationEvent.Data[1] = this._axisStatesForeground[AXIS_ACC_Y];
                        accelerationEvent.Data[2] = this._axisStatesForeground[AXIS_ACC_Z];
                        inputEvent = accelerationEvent;
                    }
                    else if (this.CheckAndSetRange(i, AXIS_GYRO_X, AXIS_GYRO_Z))
                    {
                        EventFlinger.SensorEvent gyroscopeEvent = eventFlinger.ObtainEvent<EventFlinger.SensorEvent>();
                        gyroscopeEvent.Type = GenericDevice.Feature.Gyroscope;
                        gyroscopeEvent.Data[0] = this._axisStatesForeground[AXIS_GYRO_X];
                        gyroscopeEvent.Data[1] = this._axisStatesForeground[AXIS_GYRO_Y];
                        gyroscopeEvent.Data[2] = this._axisStatesForeground[AXIS_GYRO_Z];
                        inputEvent = gyroscopeEvent;
                    }
                    else if (this.CheckAndSetRange(i, AXIS_ATTI_X, AXIS_ATTI_ROLL))
                    {
                        EventFlinger.SensorEvent attitudeEvent = eventFlinger.ObtainEvent<EventFlinger.SensorEvent>();
                        attitudeEvent.Type = GenericDevice.Feature.Attitude;
                        attitudeEvent.Data[0] = this._axisStatesForeground[AXIS_ATTI_X];
                        attitudeEvent.Data[1] = this._axisStatesForeground[AXIS_ATTI_Y];
                        attitudeEvent.Data[2] = this._axisStatesForeground[AXIS_ATTI_Z];
                        attitudeEvent.Data[3] = this._axisStatesForeground[AXIS_ATTI_PITCH];
                        // The data layout is x, y, z, pitch, yaw, roll in slots 0..5. Roll
                        // and yaw are written out of order but still land in slots 5 and 4.
                        attitudeEvent.Data[5] = this._axisStatesForeground[AXIS_ATTI_ROLL];
                        attitudeEvent.Data[4] = this._axisStatesForeground[AXIS_ATTI_YAW];
                        inputEvent = attitudeEvent;
                    }
                    else if (this.CheckAndSetRange(i, AXIS_BRAIN_SIGNAL, AXIS_BRAIN_MEDIATION))
                    {
                        EventFlinger.SensorEvent brainwaveEvent = eventFlinger.ObtainEvent<EventFlinger.SensorEvent>();
                        brainwaveEvent.Type = GenericDevice.Feature.Brainwave;
                        brainwaveEvent.Data[0] = this._axisStatesForeground[AXIS_BRAIN_SIGNAL];
                        brainwaveEvent.Data[1] = this._axisStatesForeground[AXIS_BRAIN_ATTENTION];
                        brainwaveEvent.Data[2] = this._axisStatesForeground[AXIS_BRAIN_MEDIATION];
                        inputEvent = brainwaveEvent;
                    }
                    else
                    {
                        // Axes 0, 4 to 7 and 16 to 19 belong to no group. The new value is stored
                        // in the background so it stops comparing as changed, but no event is
                        // sent.
                        this._axisStatesBackground[i] = this._axisStatesForeground[i];
                        continue;
                    }
                    // Only the events built above reach this point, and the player id is set here
                    // once for every event type.
                    inputEvent.PlayerId = this._player;
                    eventFlinger.SendEvent(inputEvent);
                }
            }
        }

        /// <summary>
        /// Returns whether index lies in start to end inclusive. On a hit it copies foreground to
        /// background from index to end, not from start, because indices below index were already
        /// compared in this pass. Example: index 22 with range 20 to 22 copies only slot 22.
        /// </summary>
        private bool CheckAndSetRange(int index, int start, int end)
        {
            if ((index < start) || (index > end))
            {
                return false;
            }
            for (int i = index; i <= end; i++)
            {
                this._axisStatesBackground[i] = this._axisStatesForeground[i];
            }
            return true;
        }
    }
}
