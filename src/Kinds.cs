/*
 * The small enumerations that the season, weather and aura code share.
 */
namespace CyriBex.World
{
    public enum Season { Spring, Summer, Fall, Winter }

    public enum WeatherDamage { None, Fire, Frost, Poison, Lightning, Blunt }

    public enum WeatherWhen { Any, Day, Night, Dawn, Dusk, DawnDusk }

    public enum WeatherStage { None, Building, Full, Clearing }

    // Wait is the step with nothing to do; the host tick calls it None (and another version Inactive).
    public enum WeatherStep { Wait, None = Wait, Inactive = Wait, Plan, Start }

    public enum WeatherAlertKind { None, Approaching, Begun }

    public enum AuraKind { Move, Run, Stamina, Health, FireDamage, Carry, Poison, Frost, Fire }
}
