/*
 * Collects input events from producer threads and delivers them as static C# events when
 * DispatchEvents is called. Producers take an event object with ObtainEvent, fill it and hand it
 * to SendEvent, which appends it to a background queue. DispatchEvents swaps that queue with the
 * foreground queue, then drains it on the calling thread, picking a handler by event class and by
 * its Action or Type field. Delivered events go back to a small per-type pool so later ObtainEvent
 * calls can reuse them. All producers share one instance through GetInstance.
 */
using System;
using System.Collections.Generic;

namespace DalriNo
{
  public class EventFlinger
  {
    public delegate void ControllerAddHandler(int id, DeviceEvent e);
    public delegate void ControllerAxisEventHandler(int id, AxisEvent e);
    public delegate void ControllerKeyDownHandler(int id, int keyCode, KeyEvent e);
    public delegate void ControllerKeyUpHandler(int id, int keyCode, KeyEvent e);
    public delegate void ControllerRawEventHandler(int id, RawEvent e);
    public delegate void ControllerRemoveHandler(int id, DeviceEvent e);
    public delegate void ControllerSensorEventHandler(int id, SensorEvent e);

    public static EventFlinger GetInstance()
    {
      return Instance;
    }

    /// <summary>
    /// Created during type initialization; with the private constructor below, this is the only
    /// instance GetInstance can return.
    /// </summary>
    private static readonly EventFlinger Instance
       = new EventFlinger();

    private readonly EventPool _eventPool = new EventPool();

    /// <summary>
    /// Held for a whole DispatchEvents call, so two callers cannot drain the foreground queue at
    /// the same time.
    /// </summary>
    private readonly object _processSync = new object();

    /// <summary>
    /// Guards the background queue and the swap of the two queue references, so SendEvent is held
    /// up only for a single enqueue or swap.
    /// </summary>
    private readonly object _backgroundSync = new object();

    /// <summary>
    /// Double buffering: producers fill the background queue while the foreground one is drained,
    /// and the two trade places on each DispatchEvents call.
    /// </summary>
    private Queue<InputEvent> _foregroundQueue = new Queue<InputEvent>();

    private Queue<InputEvent> _backgroundQueue = new Queue<InputEvent>();

    private EventFlinger()
    {
    }

    public abstract class InputEvent
    {
      protected InputEvent()
      {
      }

      public long TimeStamp { get; set; }

      public int PlayerId { get; set; }
    }

    public class DeviceEvent : InputEvent
    {
      public bool Add { get; set; }

      public GenericDevice Device { get; set; }
    }

    public class KeyEvent : InputEvent
    {
      public const int ACTION_UP = 0;

      public const int ACTION_DOWN = 1;

      public int KeyCode { get; set; }

      public int Action { get; set; }
    }

    public class AxisEvent : InputEvent
    {
      public const int AXIS_X = 0;
      public const int AXIS_Y = 1;
      public const int AXIS_Z = 2;
      public const int AXIS_RZ = 3;
      public const int AXIS_L2 = 4;
      public const int AXIS_R2 = 5;
      public const int AXIS_HAT_X = 6;
      public const int AXIS_HAT_Y = 7;

      /// <summary>
      /// AXIS_MAX is the highest axis index (HAT_Y), so AXIS_COUNT is 8 and sizes Values.
      /// </summary>
      public const int AXIS_MAX = 7;
      public const int AXIS_COUNT = AXIS_MAX + 1;

      /// <summary>
      /// The array is allocated once per object; a pooled event handed out again still holds its
      /// previous values until the producer overwrites them.
      /// </summary>
      public float[] Values { get; } = new float[AXIS_COUNT];

      public override string ToString()
      {
        return string.Format("X: {0}, Y: {1}, Z: {2}, RZ: {3}, L2: {4}, R2: {5}, HAT_X: {6}, HAT_Y: {7}", Values[AXIS_X],
          Values[AXIS_Y], Values[AXIS_Z], Values[AXIS_RZ], Values[AXIS_L2],
          Values[AXIS_R2], Values[AXIS_HAT_X], Values[AXIS_HAT_Y]);
      }
    }

    public class SensorEvent : InputEvent
    {
      public const int X = 0;
      public const int Y = 1;
      public const int Z = 2;
      public const int PITCH = 3;
      public const int YAW = 4;
      public const int ROLL = 5;

      public const int GESTURE = 0;
      public const int SIGNAL = 0;
      public const int ATTENTION = 1;
      public const int MEDIATION = 2;

      public GenericDevice.Feature Type { get; set; }

      /// <summary>
      /// Six slots indexed by the X to ROLL constants.
      /// </summary>
      public float[] Data { get; } = new float[6];
    }

    public class RawEvent : InputEvent
    {
      public GenericDevice.Feature Type { get; set; }
      public int Length { get; set; }
      public byte[] RawData { get; set; }
    }

    private class EventPool
    {
      public EventPool()
      {
        // These five classes are the only ones pooled; ObtainEvent for any other InputEvent type
        // returns null.
        foreach (var c in new[] { typeof(DeviceEvent), typeof(KeyEvent), typeof(AxisEvent), typeof(SensorEvent), typeof(RawEvent) })
        {
          _pool[c] = new Queue<InputEvent>();
        }
      }

      private readonly Dictionary<Type, Queue<InputEvent>> _pool = new Dictionary<Type, Queue<InputEvent>>();

      /// <summary>
      /// The pool is chosen by the type argument T, not by the runtime class of e, and once a queue
      /// already holds more than 10 events further ones are dropped, so at most 11 are kept per
      /// type.
      /// </summary>
      public void RecycleEvent<T>(T e) where T : InputEvent
      {
        var type = typeof(T);
        if (!_pool.ContainsKey(type))
        {
          return;
        }

        var queue = _pool[type];
        // Each type's queue is its own lock, so recycling one type does not contend with another.
        lock (queue)
        {
          if (queue.Count > 10)
          {
            return;
          }
          queue.Enqueue(e);
        }
      }

      public T ObtainEvent<T>() where T : InputEvent, new()
      {
        var type = typeof(T);
        if (!_pool.ContainsKey(type))
        {
          return default(T);
        }
        var queue = _pool[type];
        lock (queue)
        {
          if (queue.Count > 0)
          {
            return queue.Dequeue() as T;
          }
        }
        // An empty pool falls back to a fresh object, created outside the lock.
        return new T();
      }
    }

    /// <summary>
    /// Static events, so subscribers attach without holding the instance.
    /// </summary>
    public static event ControllerAddHandler ControllerAdd;
    public static event ControllerRemoveHandler ControllerRemove;
    public static event ControllerKeyDownHandler ControllerKeyDown;
    public static event ControllerKeyUpHandler ControllerKeyUp;
    public static event ControllerAxisEventHandler ControllerJoystickEvent;
    public static event ControllerSensorEventHandler ControllerMouseEvent;
    public static event ControllerSensorEventHandler ControllerAccelerateEvent;
    public static event ControllerSensorEventHandler ControllerGyroscopeEvent;
    public static event ControllerSensorEventHandler ControllerGestureEvent;
    public static event ControllerSensorEventHandler ControllerBrainwaveEvent;
    public static event ControllerSensorEventHandler ControllerAttitudeEvent;
    //Raw motion event, should be transformed into other type event
    public static event ControllerRawEventHandler ControllerMotionEvent;

    /// <summary>
    /// Does nothing when no event has been sent since the last call. Handlers run while only
    /// _processSync is held, so an event sent from inside a handler lands in the new background
    /// queue and is delivered on the next call.
    /// </summary>
    public void DispatchEvents()
    {
      lock (_processSync)
      {
        lock (_backgroundSync)
        {
          if (_backgroundQueue.Count == 0)
          {
            return;
          }

          var f = _foregroundQueue;
          _foregroundQueue = _backgroundQueue;
          _backgroundQueue = f;
        }

        // The do-while body may run before checking the count because the swapped-in queue is
        // known to be non-empty.
        do
        {
          var ev = _foregroundQueue.Dequeue();
          var player = ev.PlayerId;

          // Events with no matching handler, such as a KeyEvent whose Action is neither 0 nor 1 or
          // a SensorEvent of an unlisted Feature, are dequeued without any callback.
          if (ev is KeyEvent)
          {
            var e = (KeyEvent)ev;
            switch (e.Action)
            {
              case KeyEvent.ACTION_UP:
                ControllerKeyUp?.Invoke(player, e.KeyCode, e);
                break;
              case KeyEvent.ACTION_DOWN:
                ControllerKeyDown?.Invoke(player, e.KeyCode, e);
                break;
            }
          }
          else if (ev is AxisEvent)
          {
            AxisEvent e = (AxisEvent)ev;
            ControllerJoystickEvent?.Invoke(player, e);
          }
          else if (ev is SensorEvent)
          {
            var e = (SensorEvent)ev;
            switch (e.Type)
            {
              case GenericDevice.Feature.Mouse:
                ControllerMouseEvent?.Invoke(player, e);
                break;
              case GenericDevice.Feature.Acceleration:
                ControllerAccelerateEvent?.Invoke(player, e);
                break;
              case GenericDevice.Feature.Gyroscope:
                ControllerGyroscopeEvent?.Invoke(player, e);
                break;
              case GenericDevice.Feature.Gesture:
                ControllerGestureEvent?.Invoke(player, e);
                break;
              case GenericDevice.Feature.Brainwave:
                ControllerBrainwaveEvent?.Invoke(player, e);
                break;
              case GenericDevice.Feature.Attitude:
                ControllerAttitudeEvent?.Invoke(player, e);
                break;
            }
          }
          else if (ev is RawEvent)
          {
            var e = (RawEvent)ev;
            switch (e.Type)
            {
              // Motion is the only raw type delivered; other Feature values are consumed silently.
              case GenericDevice.Feature.Motion:
                ControllerMotionEvent?.Invoke(player, e);
                break;
            }
          }
          else if (ev is DeviceEvent)
          {
            var e = (DeviceEvent)ev;
            if (e.Add)
              ControllerAdd?.Invoke(player, e);
            else
              ControllerRemove?.Invoke(player, e);
          }
          _eventPool.RecycleEvent(ev);
        } while (_foregroundQueue.Count > 0);
      }
    }

    internal T ObtainEvent<T>() where T : InputEvent, new()
    {
      return _eventPool.ObtainEvent<T>();
    }

    /// <summary>
    /// With timeSt true the caller's TimeStamp is overwritten with 0; passing false keeps whatever
    /// the producer set.
    /// </summary>
    internal void SendEvent<T>(T ev, Boolean timeSt = true) where T : InputEvent
    {
      if (timeSt)
        ev.TimeStamp = 0;
      lock (_backgroundSync)
      {
        _backgroundQueue.Enqueue(ev);
      }
    }
  }
}
