using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.World
{
    /// <summary>Frees only ZDO ownership left by the observed disconnected player.</summary>
    internal static partial class DisconnectedOwnership
    {
        public static string Status() { return "release on=" + Enabled + " queued=" + Queue.Count + " lastGone=" + _lastGone + " released=" + _released; }
    }
}
