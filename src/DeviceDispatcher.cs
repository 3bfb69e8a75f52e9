/*
 * Routes device arrival and removal to players: each device is offered to the players in array
 * order, the first player that accepts it ends the search, and a pooled DeviceEvent carrying that
 * player's Id is queued on the shared EventFlinger.
 */
namespace DalriNo
{
  internal class DeviceDispatcher : IDeviceListener
  {
    private readonly PlayerInterface[] _players;
    private readonly EventFlinger _eventFlinger = EventFlinger.GetInstance();

    public DeviceDispatcher(PlayerInterface[] players)
    {
      _players = players;
    }

    public bool OnDeviceRemoved(GenericDevice d)
    {
      foreach (var player in _players)
      {
        if (player.OnDeviceRemoved(d))
        {
          var ev = _eventFlinger.ObtainEvent<EventFlinger.DeviceEvent>();
          ev.Add = false;
          ev.Device = d;
          ev.PlayerId = player.Id;
          _eventFlinger.SendEvent(ev);
          return true;
        }
      }
      // False means no player accepted the device, so no event was queued; the same rule holds for
      // OnDeviceAdded below.
      return false;
    }

    public bool OnDeviceAdded(GenericDevice d)
    {
      foreach (var player in _players)
      {
        if (player.OnDeviceAdded(d))
        {
          var ev = _eventFlinger.ObtainEvent<EventFlinger.DeviceEvent>();
          ev.Add = true;
          ev.Device = d;
          ev.PlayerId = player.Id;
          _eventFlinger.SendEvent(ev);
          return true;
        }
      }
      return false;
    }
  }
}
