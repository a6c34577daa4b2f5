/*
 * Pure decisions and hover text for beds: whether the mod's use of an unowned bed applies, whether
 * the game's own sleep handler should run, and which lines the bed's hover shows.
 */
namespace CyriBex.World;

public static class UnownedBedRules
{
    public static bool CanUse(bool enabled, bool repeat, bool alternate)
    {
        // Example: enabled with neither repeat nor alternate gives true; either flag set gives
        // false.
        return enabled && !repeat && !alternate;
    }

    public static bool UseNativeSleep(bool enabled, bool current, bool alternate)
    {
        // Example: current true, enabled and alternate gives false. The native handler yields only
        // when both enabled and alternate are set.
        return current && !(enabled && alternate);
    }

    public static string SleepHover(bool gamepad, bool nonClassic, bool unowned,
        string ownerName, bool mine)
    {
        // Gamepad and keyboard use different key tokens, and the gamepad alternate key also
        // depends on nonClassic.
        var altKey = gamepad ? (nonClassic ? "$KEY_JoyAltKeys" : "$KEY_JoyAltPlace") : "$KEY_AltPlace";
        var useKey = gamepad ? "$KEY_JoyUse" : "$KEY_Use";
        var point = unowned ? "$piece_bed_unclaimed"
            : string.IsNullOrEmpty(ownerName) ? "$piece_bed"
            : CyriBex.Core.Lang.T("world.bed_of", "{0}'s $piece_bed", ownerName);
        var text = point + "\n[<color=yellow><b>" + useKey + "</b></color>] $piece_bed_sleep " + CyriBex.Core.Lang.T("world.spawn_unchanged", "(spawn unchanged)");
        if (unowned || mine)
        {
            // The second line appears for an unowned bed, to claim it, or for the player's own
            // bed, to set spawn.
            text += "\n[<color=yellow><b>" + altKey + " + " + useKey + "</b></color>] " + (unowned ? "$piece_bed_claim" : "$piece_bed_setspawn");
        }
        return text;
    }
}
