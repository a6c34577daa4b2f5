/*
 * Holds the trophy-to-aura table, picks which auras a set of trophies grants, checks the aura
 * radius, and builds the localized name and effect text. Select maps trophy names through Table,
 * keeps the strongest entry of each kind, and returns at most three of those by strength. Shown
 * and Tooltip turn a chosen AuraDef into display strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World
{
    /// <summary>One aura: the trophy it comes from and the effect it grants.</summary>
    public sealed class AuraDef
    {
        public readonly string Trophy, Name;
        public readonly AuraKind Kind;
        /// <summary>
        /// Either a fraction shown as a percentage, a multiplier for the 300-unit carry figure, or
        /// 1 for the resistance kinds, where the value is not displayed.
        /// </summary>
        public readonly float Strength;
        public AuraDef(string trophy, string name, AuraKind kind, float strength)
        { Trophy = trophy; Name = name; Kind = kind; Strength = strength; }
    }

    public static class AuraRules
    {
        /// <summary>
        /// Several kinds repeat (Stamina four times; Run, Health and Carry twice each), so Select
        /// has to pick among them.
        /// </summary>
        public static readonly IReadOnlyList<AuraDef> Table = new[]
        {
            new AuraDef("TrophyEikthyr",     "Eikthyr's stride",  AuraKind.Run,         0.05f),
            new AuraDef("TrophyBonemass",    "Bonemass's ward",   AuraKind.Poison,      1f),
            new AuraDef("TrophyDragonQueen", "Moder's shelter",   AuraKind.Frost,       1f),
            new AuraDef("TrophyGoblinKing",  "Yagluth's embers",  AuraKind.FireDamage,  0.05f),
            new AuraDef("TrophySeekerQueen", "Queen's resolve",   AuraKind.Stamina,     0.10f),
            new AuraDef("TrophyFader",       "Fader's ward",      AuraKind.Fire,        1f),
            new AuraDef("TrophyDeer",        "Deer's grace",      AuraKind.Move,        0.05f),
            new AuraDef("TrophyBoar",        "Boar's vigor",      AuraKind.Health,      0.05f),
            new AuraDef("TrophyNeck",        "Neck's vigor",      AuraKind.Stamina,     0.03f),
            new AuraDef("TrophyGreydwarf",   "Forest vigor",      AuraKind.Stamina,     0.05f),
            new AuraDef("TrophyForestTroll", "Troll's burden",    AuraKind.Carry,       0.05f),
            new AuraDef("TrophyDraugr",      "Swamp vigor",       AuraKind.Health,      0.07f),
            new AuraDef("TrophyWolf",        "Wolf's stride",     AuraKind.Run,         0.03f),
            new AuraDef("TrophyLox",         "Lox's burden",      AuraKind.Carry,       0.07f),
            new AuraDef("TrophySeeker",      "Seeker's resolve",  AuraKind.Stamina,     0.07f)
        }.AsReadOnly();

        /// <summary>The strongest of each kind, three in all.</summary>
        public static AuraDef[] Select(IEnumerable<string> trophies)
        {
            // A null sequence counts as empty, unknown trophies are dropped, and grouping by kind
            // collapses duplicates. Ties in strength are broken by ordinal trophy name. For
            // example, Eikthyr, Wolf, Boar, Greydwarf and Bonemass give Bonemass at 1, then Boar,
            // Eikthyr and Greydwarf tied at 0.05 in name order, and Take(3) keeps Bonemass, Boar
            // and Eikthyr.
            return (trophies ?? new string[0])
                   .Select(t => Table.FirstOrDefault(d => d.Trophy == t))
                   .Where(d => d != null)
                   .GroupBy(d => d.Kind)
                   .Select(g => g.OrderByDescending(d => (double)d.Strength).ThenBy(d => d.Trophy,
                                StringComparer.Ordinal).First())
                   .OrderByDescending(d => (double)d.Strength).ThenBy(d => d.Trophy,
                                StringComparer.Ordinal).Take(3).ToArray();
        }

        /// <summary>
        /// Compares against the squared radius, so no square root is needed. A zero or negative
        /// radius is never in range, and negative inputs are rejected.
        /// </summary>
        public static bool InRange(float squaredDistance, float radius)
        { return radius > 0 && squaredDistance >= 0 && squaredDistance <= radius * radius; }

        public static string Shown(AuraDef def)
        { return Lang.Derived("world.aura." + def.Trophy.ToLowerInvariant(), def.Name); }

        public static string Tooltip(AuraDef def)
        {
            // Rounded to a whole percentage, so 0.05 becomes "5%" and 0.03 becomes "3%".
            string pct = (def.Strength * 100f).ToString("0", CultureInfo.InvariantCulture) + "%";
            switch (def.Kind)
            {
                case AuraKind.Move: return Lang.T("world.aura_move_speed", "Move speed +{0}", pct);
                case AuraKind.Run: return Lang.T("world.aura_run_speed", "Run speed +{0}", pct);
                case AuraKind.Stamina: return Lang.T("world.aura_stamina_regeneration", "Stamina regeneration +{0}", pct);
                case AuraKind.Health: return Lang.T("world.aura_health_regeneration", "Health regeneration +{0}", pct);
                case AuraKind.FireDamage: return Lang.T("world.aura_fire_damage", "Fire damage +{0}", pct);
                case AuraKind.Carry:
                    // Carry shows a flat amount, not a percentage: 0.05 gives 15 and 0.07 gives
                    // 21.
                    return Lang.T("world.aura_carry_weight", "Carry weight +{0}",
                                  (300f * def.Strength).ToString("0", CultureInfo.InvariantCulture));
                // The resistance kinds show fixed text and ignore Strength.
                case AuraKind.Poison: return Lang.T("world.poison_resistance", "Poison resistance");
                case AuraKind.Frost: return Lang.T("world.frost_resistance", "Frost resistance");
                case AuraKind.Fire: return Lang.T("world.fire_resistance", "Fire resistance");
                default: return "";
            }
        }
    }
}
