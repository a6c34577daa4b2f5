/*
 * Describes one weather type as an immutable record. It holds where the weather may occur, how
 * long it lasts, how severe it is, and the effects it applies to stamina, movement, cold, damage,
 * growth, sight and other values. AllowsBiome and IsSevere are the checks the alert logic relies
 * on.
 */
namespace CyriBex.World
{
    public readonly struct WeatherDef
    {
        public readonly string Id;
        public readonly string Name;          // display name for the HUD.
        public readonly string Tag;
        public readonly int Biomes;           // biome bits this weather is allowed in; 0 allows any.
        public readonly WeatherWhen When;
        public readonly int Severity;         // severity 3 and above counts as severe.
        public readonly bool Benign;          // exempts a high-severity weather from being severe.
        public readonly bool Permanent;
        public readonly bool Implemented;
        /// <summary>
        /// A Begun alert's start time is worked back by subtracting this value from the weather's
        /// end time.
        /// </summary>
        public readonly float DurationSec;    // duration in seconds.
        public readonly float StaminaRegen;
        public readonly float MoveSpeed;
        public readonly float ColdMult;
        public readonly float Damage;
        public readonly float DamageEvery;
        public readonly WeatherDamage DamageKind;
        public readonly float GrowthMult;
        public readonly float SightMeters;
        public readonly float NoiseMult;
        public readonly float RestedMult;
        public readonly float EitrRegen;
        public readonly float RunStaminaMult;
        public readonly float SailMult;
        public readonly float FishBite;
        public readonly int ForageBonus;
        /// <summary>
        /// The last three parameters default to neutral values of 1, 1 and 0. Entries that do not
        /// affect sailing, fishing or foraging can leave them out.
        /// </summary>
        public WeatherDef(string id, string name, string tag, int biomes, WeatherWhen when, int severity,
            bool benign, bool permanent, bool implemented, float durationSec, float staminaRegen, float moveSpeed,
            float coldMult, float damage, float damageEvery, WeatherDamage damageKind, float growthMult, float sightMeters, float noiseMult,
            float restedMult, float eitrRegen, float runStaminaMult, float sailMult = 1f, float fishBite = 1f, int forageBonus = 0)
        {
            Id = id; Name = name; Tag = tag; Biomes = biomes; When = when; Severity = severity;
            Benign = benign; Permanent = permanent; Implemented = implemented;
            DurationSec = durationSec; StaminaRegen = staminaRegen; MoveSpeed = moveSpeed;
            ColdMult = coldMult; Damage = damage; DamageEvery = damageEvery; DamageKind = damageKind;
            GrowthMult = growthMult; SightMeters = sightMeters; NoiseMult = noiseMult;
            RestedMult = restedMult; EitrRegen = eitrRegen; RunStaminaMult = runStaminaMult;
            SailMult = sailMult; FishBite = fishBite; ForageBonus = forageBonus;
        }
        /// <summary>
        /// Biomes is a bit mask. With Biomes 0b0110, biome 0b0100 passes and biome 0b0001 fails,
        /// and a mask of 0 allows every biome.
        /// </summary>
        public bool AllowsBiome(int biome) { return Biomes == 0 || (Biomes & biome) != 0; }
        /// <summary>True for severity 3 and above unless benign.</summary>
        public bool IsSevere { get { return Severity >= 3 && !Benign; } }
    }
}
