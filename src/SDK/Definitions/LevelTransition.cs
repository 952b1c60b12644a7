/*
 * Declares the crestron:LevelTransition record, which carries a target level, a duration and an
 * optional start level for moving a level control.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK.Definitions {
  /// <summary>
  /// Represents the parameters for transition a Level Control to a specific level.
  /// </summary>
  [EntityDataType(Id = "crestron" + ":" + "LevelTransition")]
  public class LevelTransition {
    [EntityProperty] public double                Target                            { get; private set; }
    [EntityProperty] public long                  Duration                          { get; private set; }
    /// <summary>
    /// Nullable so the start level can be left out, while Target and Duration are always present.
    /// </summary>
    [EntityProperty] public double?               Start                             { get; private set; }
    public LevelTransition (double target, long duration, double? start)
    {
            Target = target;
            Duration = duration;
            Start = start;
    } 
  }
}
