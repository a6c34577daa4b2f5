/*
 * Decides whether an owned transform should send a full update, from how far each channel moved
 * since the last publish and how long ago that was.
 */
namespace CyriBex.World {
  public static class MovementPayloadRules {
    // Small enough not to miss visible physically meaningful motion.
    public const double PositionThreshold = 0.02;
    /// <summary>
    /// Degrees, as Quaternion.Angle gives at the caller.
    /// </summary>
    public const double RotationThreshold = 0.5;
    public const double VelocityThreshold = 0.02;
    public const double AngularVelocityThreshold = 0.02;
    /// <summary>
    /// ShouldPublish returns true once this many seconds have passed since the last publish.
    /// </summary>
    public const double MaximumStaleness = 0.1;
    public struct Change {
      public double Position;
      public double Rotation;
      public double Velocity;
      public double AngularVelocity;
      public bool Stopped;
      public bool ContextChanged;
    }
    // Locally owned time remains authoritative; only quantity reduction is
    // allowed to remain payload-dependent.
    public static bool ShouldPublish(Change change,
                                     double elapsed,
                                     bool forced) {
      if (forced || change.Stopped || change.ContextChanged)
        return true;
      // Non-finite or negative elapsed time also forces a send, so a clock anomaly never holds
      // updates back.
      if (!Finite(elapsed) || elapsed < 0 || elapsed >= MaximumStaleness)
        return true;
      // Any single channel reaching its threshold suffices: at 0.05 s, a 0.01 move with a 0.6
      // degree turn publishes on rotation alone.
      return Reached(change.Position, PositionThreshold)
          || Reached(change.Rotation, RotationThreshold)
          || Reached(change.Velocity, VelocityThreshold)
          || Reached(change.AngularVelocity, AngularVelocityThreshold);
    }
    static bool Reached(double value, double threshold) {
      // NaN, infinity and negative values count as reached.
      return !Finite(value) || value < 0 || value >= threshold;
    }
    public static bool Stopped(double previousSpeedSquared,
                               double speedSquared) {
      // True when speed falls from above 0.001 to at most 0.001 (1e-6 squared).
      return previousSpeedSquared > 0.000001
          && speedSquared <= 0.000001;
    }
    static bool Finite(double value) {
      return !double.IsNaN(value) && !double.IsInfinity(value);
    }
  }
}
