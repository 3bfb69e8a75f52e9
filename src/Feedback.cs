/*
 * Queues feedback requests for players (pose, motor speed, speed and generic events) and applies
 * them in batches. Each public method takes a 1-based player number, converts it to a 0-based
 * index, builds an event and files it through SendEvent under that index and the event's kind.
 * Filing first removes earlier queued events of the same kind that the new one conflicts with, so
 * only the latest relevant request survives. SyncOnce later walks the players array from
 * DalriNo.GetInstance(), applies each queued event to the player at the matching index and empties
 * the lists. The Events lock is shared by filing and syncing.
 */
using System.Collections.Generic;
using System.Linq;

namespace DalriNo
{
  public static class Feedback
  {
    public enum Event
    {
      Shot = 1,
      Collision
    }
    public enum Motor : byte
    {
      /// <summary>
      /// Left side motor
      /// </summary>
      Left = 0,
      /// <summary>
      /// Right side motor
      /// </summary>
      Right,
      /// <summary>
      /// All motor, this is invalid at some device
      /// </summary>
      All = 0xFF
    }

    /// <summary>
    /// Player index, then event kind, then pending events in the order they were filed.
    /// </summary>
    private static readonly Dictionary<int, Dictionary<EventType, List<FeedbackEventBase>>> Events
       = new Dictionary<int, Dictionary<EventType, List<FeedbackEventBase>>>();

    private enum EventType
    {
      Pose,
      Motor,
      Speed,
      GenericEvent
    }

    private abstract class FeedbackEventBase
    {
      protected FeedbackEventBase(EventType type)
      {
        Type = type;
      }

      internal abstract void ApplyEvent(PlayerInterface player);
      internal EventType Type { get; }
      internal int Player { get; set; }

      /// <summary>
      /// The default of true means a new event of the same kind replaces every earlier one still
      /// queued for that player.
      /// </summary>
      internal virtual bool ConflictWith(FeedbackEventBase prev)
      {
        return true;
      }

      internal void Recycle()
      {
      }
    }

    private class PoseEvent : FeedbackEventBase
    {
      private float _x;
      private float _y;
      private float _z;
      private float _yaw;
      private float _roll;
      private float _pitch;

      public PoseEvent()
       : base(EventType.Pose)
      {
      }

      public void Set(int player, float x, float y, float z, float yaw, float roll, float pitch)
      {
        Player = player;
        _x = x;
        _y = y;
        _z = z;
        _yaw = yaw;
        _roll = roll;
        _pitch = pitch;
      }

      internal override void ApplyEvent(PlayerInterface player)
      {
        // SendAttitude takes pitch before yaw and roll, so the stored angles are passed in a
        // different order from Set.
        player.SendAttitude(_x, _y, _z, _pitch, _yaw, _roll);
      }
    }

    public static void SetPoseState(int player, float x, float y, float z, float yaw, float roll, float pitch)
    {
      var ev = ObtainEvent<PoseEvent>();
      // Public player numbers start at 1; player 1 is stored under index 0, the index SyncOnce
      // reads from the players array.
      ev.Set(player - 1, x, y, z, yaw, roll, pitch);
      SendEvent(ev);
    }

    private class MotorEvent : FeedbackEventBase
    {
      private Motor _motor;
      private float _speed;
      private long _duration;
      public MotorEvent()
       : base(EventType.Motor)
      {
      }

      public void Set(int player, Motor motor, float speed, long duration)
      {
        Player = player;
        _motor = motor;
        _speed = speed;
        _duration = duration;
      }

      internal override void ApplyEvent(PlayerInterface player)
      {
        player.SetMotorSpeed(_motor, _speed);
      }

      /// <summary>
      /// prev always comes from the Motor list, so the cast holds. Example: Left then Right are
      /// both kept; a later All removes both, and a Left after an All removes the All.
      /// </summary>
      internal override bool ConflictWith(FeedbackEventBase prev)
      {
        var motorEvent = prev as MotorEvent;
        return _motor == motorEvent._motor
               || _motor == Motor.All
               || motorEvent._motor == Motor.All;
      }
    }

    public static void StartMotor(int player, Motor motor, float speed, long duration)
    {
      var ev = ObtainEvent<MotorEvent>();
      ev.Set(player - 1, motor, speed, duration);
      SendEvent(ev);
    }

    public static void StopMotor(int player, Motor motor)
    {
      var ev = ObtainEvent<MotorEvent>();
      // Stopping is a speed-0 request, so it replaces any queued start for the same motor.
      ev.Set(player - 1, motor, 0, 0);
      SendEvent(ev);
    }

    private class SpeedEvent : FeedbackEventBase
    {
      public SpeedEvent()
       : base(EventType.Speed)
      {
      }

      public void Set(int player, float[] speed, float[] gspeed)
      {
        this.Player = player;
      }

      internal override void ApplyEvent(PlayerInterface player)
      {
      }
    }

    public static void SetSpeed(int player, float speed, float gspeed)
    {
      var ev = ObtainEvent<SpeedEvent>();
      ev.Set(player - 1, new[] { speed }, new[] { gspeed });
      SendEvent(ev);
    }

    public static void SetSpeed(int player, float[] speed, float[] gspeed)
    {
      var ev = ObtainEvent<SpeedEvent>();
      ev.Set(player - 1, speed, gspeed);
      SendEvent(ev);
    }

    private class GenericEvent : FeedbackEventBase
    {
      private Event _event;

      public GenericEvent()
       : base(EventType.GenericEvent)
      {
      }

      public void Start(int player, Event e, float strength)
      {
        Player = player;
        _event = e;
      }

      public void Start(int player, Event e, float[] axis, float strength)
      {
        Player = player;
        _event = e;
      }

      public void End(int player, Event e)
      {
        Player = player;
        _event = e;
      }

      internal override void ApplyEvent(PlayerInterface player)
      {
      }

      /// <summary>
      /// Only earlier queued events with the same Event value are replaced; a Shot and a Collision
      /// stay queued together.
      /// </summary>
      internal override bool ConflictWith(FeedbackEventBase prev)
      {
        var genericEvent = prev as GenericEvent;
        return _event == genericEvent._event;
      }
    }

    public static void StartEvent(int player, Event e, float strength)
    {
      var ev = ObtainEvent<GenericEvent>();
      ev.Start(player - 1, e, strength);
      SendEvent(ev);
    }

    public static void StartEvent(int player, Event e, float[] axis, float strength)
    {
      var ev = ObtainEvent<GenericEvent>();
      ev.Start(player - 1, e, axis, strength);
      SendEvent(ev);
    }

    public static void EndEvent(int player, Event e)
    {
      var ev = ObtainEvent<GenericEvent>();
      ev.End(player - 1, e);
      SendEvent(ev);
    }

    public static void SyncOnce()
    {
      // Players with no entry in Events are skipped, and entries at indexes beyond players.Length
      // are never applied.
      var players = DalriNo.GetInstance().Players;
      lock (Events)
      {
        for (var p = 0; p < players.Length; p++)
        {
          if (Events.ContainsKey(p))
          {
            var player = players[p];
            foreach (var feedbackEvents in Events[p].Select(ev => ev.Value))
            {
              foreach (var feedbackEvent in feedbackEvents)
              {
                feedbackEvent.ApplyEvent(player);
                feedbackEvent.Recycle();
              }
              // The list object stays in the dictionary and is reused by the next SendEvent for
              // that player and kind.
              feedbackEvents.Clear();
            }
          }
        }
      }
    }

    /// <summary>
    /// Allocates a new event on every call; nothing is pooled here.
    /// </summary>
    private static T ObtainEvent<T>() where T : FeedbackEventBase, new()
    {
      return new T();
    }

    private static void SendEvent(FeedbackEventBase ev)
    {
      lock (Events)
      {
        var player = ev.Player;
        Dictionary<EventType, List<FeedbackEventBase>> evs;
        if (Events.ContainsKey(player))
        {
          evs = Events[player];
        }
        else
        {
          evs = new Dictionary<EventType, List<FeedbackEventBase>>();
          Events[player] = evs;
        }

        var type = ev.Type;
        List<FeedbackEventBase> events;
        if (evs.ContainsKey(type))
        {
          events = evs[type];
        }
        else
        {
          events = new List<FeedbackEventBase>();
          evs[type] = events;
        }
        // RemoveAll calls ev.ConflictWith with each earlier queued event as prev, so conflicts are
        // judged by the newer event's rule.
        events.RemoveAll(ev.ConflictWith);
        events.Add(ev);
      }
    }
  }
}
