/*
 * Hooks console output to the debug log and to every controller event, then initialises the
 * library and keeps it resumed until Enter is pressed. Pressing A on a player's pad starts all of
 * that player's motors at full strength, and releasing A stops them. Each motor change is followed
 * by SyncOnce. Suspend is called once Enter has been read.
 */
using System;

namespace DalriNo.Example
{
    /// <summary>
    /// A game's part: prints what the players do and rumbles a player's pad while A is held.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            NDebug.DebugMode = true;
            NDebug.Write += message => Console.WriteLine("debug: " + message);

            EventFlinger.ControllerAdd += (player, e) => Console.WriteLine("player " + player + " added " + e.Device.Name);
            EventFlinger.ControllerRemove += (player, e) => Console.WriteLine("player " + player + " removed " + e.Device.Name);
            EventFlinger.ControllerKeyDown += (player, keyCode, e) =>
            {
                Console.WriteLine("player " + player + " key down " + keyCode);
                if (keyCode == InputStates.BTN_A)
                {
                    Feedback.StartMotor(player, Feedback.Motor.All, 1f, 0);
                    Feedback.SyncOnce();
                }
            };
            EventFlinger.ControllerKeyUp += (player, keyCode, e) =>
            {
                Console.WriteLine("player " + player + " key up " + keyCode);
                if (keyCode == InputStates.BTN_A)
                {
                    Feedback.StopMotor(player, Feedback.Motor.All);
                    Feedback.SyncOnce();
                }
            };
            EventFlinger.ControllerJoystickEvent += (player, e) => Console.WriteLine("player " + player + " joystick " + e);
            EventFlinger.ControllerMouseEvent += (player, e) =>
                Console.WriteLine("player " + player + " mouse " + e.Data[0] + ", " + e.Data[1] + ", " + e.Data[2]);

            var game = DalriNo.GetInstance();
            game.Init(new DalriNo.AppInfo { PackageName = "com.example.dalrino", GameName = "DalriNo Example", Version = "1.0" }, 2, 16);
            game.Resume();
            Console.WriteLine("Press Enter to quit.");
            Console.ReadLine();
            game.Suspend();
        }
    }
}
