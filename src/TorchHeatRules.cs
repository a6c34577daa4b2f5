/*
 * Decides by prefab name which player-placed fire pieces gain heat: ground and wall torches and
 * braziers match by prefix, and the snow lantern by exact name. Pieces that already give heat are
 * skipped.
 */
using System;

namespace CyriBex.World;
public static class TorchHeatRules{
    /// <summary>Player-placed ground and wall torches, braziers and the snow lantern that do not already give heat.</summary>
    public static bool Gives(string prefab,bool playerPlaced,bool alreadyHeats)
        =>playerPlaced&&!alreadyHeats&&prefab!=null&&(
           prefab.StartsWith("piece_groundtorch",StringComparison.Ordinal)||prefab.StartsWith("piece_walltorch",StringComparison.Ordinal)
           ||prefab.StartsWith("piece_brazier",StringComparison.Ordinal)||prefab=="piece_snowlantern");
}
