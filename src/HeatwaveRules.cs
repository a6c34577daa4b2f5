/*
 * Decides from the weather id and the player's exposure whether heat applies, and returns a state
 * that cuts stamina regeneration, suppresses cold and adds wet time.
 */
namespace CyriBex.World {
  public static class HeatwaveRules {
    public const float StaminaRegenCut = 0.2f;
    public const float ShimmerStrengthMultiplier = 10f;
    public readonly struct State {
      public readonly bool Hot;
      public readonly float WetTimeMultiplier;
      public State(bool hot, float wetTimeMultiplier) {
        Hot = hot;
        WetTimeMultiplier = wetTimeMultiplier;
      }
      public float StaminaMultiplier => Hot ? 1f - StaminaRegenCut : 1f;
      public bool Cold(bool raw) { return raw && !Hot; }
      /// <summary>
      /// Negative dt counts as zero; with multiplier 2, a 0.5 s step adds 0.5 s, and with 1 it adds
      /// nothing.
      /// </summary>
      public float ExtraWetTime(float dt) {
        return System.Math.Max(0f, dt) * (WetTimeMultiplier - 1f);
      }
    }
    public static State Evaluate(string weatherId,
                                  bool localPlayer,
                                  bool outdoors,
                                  bool shaded,
                                  bool wet) {
      // Only the local player outdoors under weather "W1" is exposed; exposure doubles wet time
      // even when shaded or wet, while heat needs neither.
      bool exposed = weatherId == "W1" && localPlayer && outdoors;
      return new State(exposed && !shaded && !wet,
                        exposed ? 2f : 1f);
    }
  }
}
