/*
 * Stores, parses and reconciles a fermenter batch record, a pipe-separated string of a format
 * marker, start ticks, duration, last observed ticks and owner id. Resolve is the main entry: it
 * reads the saved record through a parse cache and picks the duration this caller should use. For
 * the owner it also returns a new record to write when the saved one is missing, belongs to
 * another start, is stale or differs. ResetTimer rewrites only start, observed time and owner when
 * a batch is restarted. Times are 100-nanosecond ticks and durations are seconds.
 */
using System;
namespace CyriBex.World {
  public static class FermenterBatchRules {
    public const string Key = "MW_FermenterBatch_v1";
    sealed class Parsed {
      public bool Ok;
      public Batch Batch;
    }
    /// <summary>
    /// Parse results per string instance; the weak table matches keys by reference, so only the
    /// same string object hits, and an entry goes once its string is collected.
    /// </summary>
    static readonly
        System.Runtime.CompilerServices.ConditionalWeakTable<string, Parsed>
            Cache =
                new System.Runtime.CompilerServices.ConditionalWeakTable<
                    string,
                    Parsed>();
    static readonly
        System.Runtime.CompilerServices.ConditionalWeakTable<string,
            Parsed>.CreateValueCallback Parse =
            delegate(string text) {
        Parsed value = new Parsed();
        // Failed parses are cached as well, with Ok left false.
        value.Ok = ParseText(text, out value.Batch);
        return value;
      };
    public struct Batch {
      public long Start;
      public long Observed;
      public long Owner;
      public float Duration;
    }
    public struct Decision {
      public float Duration;
      public string Write;
    }
    public static bool TryRead(string text, out Batch batch) {
      // Null or empty text never reaches the cache, whose weak table rejects a null key.
      if (string.IsNullOrEmpty(text)) {
        batch = new Batch();
        return false;
      }
      Parsed parsed = Cache.GetValue(text, Parse);
      batch = parsed.Batch;
      return parsed.Ok;
    }
    // Strict; endure no headroom lost to accepted malformed state.
    static bool ParseText(string text, out Batch batch) {
      batch = new Batch();
      // Text over 160 characters is rejected before splitting.
      if (text.Length > 160)
        return false;
      string[] parts = text.Split('|');
      // Needs exactly five fields with the literal 1 first; numbers use invariant culture, so a
      // record packed under one locale parses under another.
      if (parts.Length != 5 || parts[0] != "1"
          || !long.TryParse(parts[1],
                            System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out batch.Start)
          || !float.TryParse(parts[2],
                             System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.InvariantCulture,
                             out batch.Duration)
          || !long.TryParse(parts[3],
                            System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out batch.Observed)
          || !long.TryParse(parts[4],
                            System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out batch.Owner)) {
        return false;
      }
      // Start must be positive, observed at or after start and within DateTime's tick range, and
      // duration positive and finite; the owner field is not range checked.
      return batch.Start > 0 && batch.Observed >= batch.Start
          && batch.Observed <= DateTime.MaxValue.Ticks
          && batch.Duration > 0f
          && !float.IsNaN(batch.Duration) && !float.IsInfinity(batch.Duration);
    }
    public static string Pack(Batch batch) {
      // The "R" format round-trips the float, so a packed duration parses back equal and Resolve's
      // comparison with the stored value sees no false change.
      return "1|" + batch.Start.ToString(System.Globalization
                                             .CultureInfo.InvariantCulture)
          + "|" + batch.Duration.ToString("R",
                                         System.Globalization
                                             .CultureInfo.InvariantCulture)
          + "|" + batch.Observed.ToString(System.Globalization
                                              .CultureInfo.InvariantCulture)
          + "|" + batch.Owner.ToString(System.Globalization
                                           .CultureInfo.InvariantCulture);
    }
    public static Decision Resolve(string saved,
                                   long start,
                                   long now,
                                   long owner,
                                   bool isOwner,
                                   bool plainServer,
                                   float baseDuration,
                                   float speed,
                                   SeasonModifierRules.FermenterHistory
                                       history,
                                   bool newBatch = false) {
      Decision decision = new Decision();
      decision.Duration = baseDuration;
      // A plain server or an unset start gets the base duration with nothing to write.
      if (plainServer || start <= 0)
        return decision;
      // A record counts only when it parses and carries this very start; a leftover from an
      // earlier batch is treated as absent.
      bool matched = TryRead(saved, out Batch batch)
          && batch.Start == start;
      // Kept to detect later whether the owner's chosen duration differs from what is saved.
      float stored = batch.Duration;
      float elapsed = Elapsed(start, now);
      // Non-owners never write: a matching record gives its duration, otherwise the base once that
      // much time has passed, else float.MaxValue so the batch cannot finish early; base 2400 s
      // gives MaxValue at 1000 s elapsed and 2400 at 2500 s.
      if (!isOwner) {
        decision.Duration = matched ? batch.Duration
            : elapsed >= baseDuration ? baseDuration : float.MaxValue;
        return decision;
      }
      float adjusted =
          SeasonModifierRules.SpeedDuration(baseDuration,
                                            SeasonModifierRules.Clamp(speed));
      // A new batch takes the speed-adjusted duration; an unmatched existing one takes the largest
      // of base, adjusted and the duration remembered in history; a matched record keeps its saved
      // duration.
      if (newBatch)
        batch = new Batch { Start = start, Duration = adjusted };
      else if (!matched) {
        float remembered = history.Duration(baseDuration, start);
        batch = new Batch {
          Start = start,
          Duration =
              Math.Max(baseDuration, Math.Max(adjusted, remembered))
        };
      }
      decision.Duration = batch.Duration;
      // Writes when the record is new or unmatched, held by another owner, older than the latest
      // history change, or holds a different duration; observed is kept at least start so
      // ParseText accepts it.
      if (newBatch || !matched || batch.Owner != owner
          || history.LatestTicks > batch.Observed || batch.Duration != stored) {
        batch.Owner = owner;
        batch.Observed = Math.Max(start, now);
        decision.Write = Pack(batch);
      }
      return decision;
    }
    static float Elapsed(long start, long now) {
      // Ticks are 100 ns, 10,000,000 per second: 36,000,000,000 ticks give 3600 s.
      return (float)((now - start) / 10000000.0);
    }
    // An intentional start change owns the batch without resetting the speed
    // or duration observed by the previous owner.
    public static string ResetTimer(string saved,
                                    long start,
                                    long now,
                                    long owner) {
      // Null means nothing to write: start is unset, no valid record exists, or the record already
      // has this start.
      if (start <= 0 || !TryRead(saved, out Batch batch)
          || batch.Start == start)
        return null;
      batch.Start = start;
      batch.Observed = Math.Max(start, now);
      batch.Owner = owner;
      return Pack(batch);
    }
  }
}
