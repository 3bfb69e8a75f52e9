using System;

namespace DalriNo
{
  /// <summary>
  /// Base for input and output devices: a fixed set of Feature flags given at construction, a
  /// settable Name and Id, and abstract Init, Acquire and Unacquire for subclasses.
  /// </summary>
  public abstract class GenericDevice
  {
    /// <summary>
    /// Lists each individual flag once, twelve entries, leaving out None.
    /// </summary>
    public static readonly Feature[] AllFeatures
       = new[]
         {
           Feature.Key,
           Feature.Joystick,
           Feature.Acceleration,
           Feature.Gyroscope,
           Feature.Gesture,
           Feature.Brainwave,
           Feature.Attitude,

           Feature.Motion,

           Feature.Mouse,
           Feature.Keyboard,
           Feature.Motor,
           Feature.AttitudeFeedback,
         };

    /// <summary>
    /// Combines the ten input bits; Motor and AttitudeFeedback are outputs and are left out.
    /// </summary>
    public static readonly Feature AllInputFeature
       = Feature.Key | Feature.Joystick | Feature.Acceleration | Feature.Gyroscope | Feature.Gesture |
         Feature.Brainwave | Feature.Attitude | Feature.Motion | Feature.Mouse | Feature.Keyboard;

    [Flags]
    public enum Feature : uint
    {
      None = 0,
      /// <summary>
      /// Input capabilities use bits 0 to 9 and feedback outputs use bits 24 and 25, so a device
      /// can combine both kinds in one value.
      /// </summary>
      Key = 1 << 0,
      Joystick = 1 << 1,
      Acceleration = 1 << 2,
      Gyroscope = 1 << 3,
      Gesture = 1 << 4,
      Brainwave = 1 << 5,
      Attitude = 1 << 6,

      Motion = 1 << 7,

      Mouse = 1 << 8,
      Keyboard = 1 << 9,

      Motor = 1 << 24,
      AttitudeFeedback = 1 << 25,
    }

    internal GenericDevice(Feature features)
    {
      this.Features = features;
    }

    public string Name { get; set; }

    /// <summary>
    /// Starts at -1 until an identifier is assigned.
    /// </summary>
    public int Id { get; set; } = -1;

    public Feature Features { get; }

    internal abstract void Init();

    internal abstract Boolean Acquire();
    internal abstract Boolean Unacquire();
  }
}
