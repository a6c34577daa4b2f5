/*
 * The hooks that the modules hand to one another through the core: guarded registration and teardown
 * steps, the routed RPCs a module owns, the cheat world's weather override, station production speeds,
 * trader offer marks, item icons and gear effects on weather damage.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Core
{
    public static class SafeRegister
    {
        /// <summary>Runs one step; a failure is logged once under its label and does not reach the caller.</summary>
        public static void Run(string label, Action step)
        {
            try { step(); }
            catch (Exception e) { MwLog.WarnOnce("safe " + label, label + " failed: " + e.GetBaseException().Message); }
        }

        /// <summary>Adds an entry to a list once.</summary>
        public static void Add<T>(List<T> list, T item)
        {
            if (list != null && item != null && !list.Contains(item)) { list.Add(item); }
        }
    }

    /// <summary>The routed RPC names that modules own; a routed call under another owner's name is not theirs to answer.</summary>
    public static class RoutedRpcGuard
    {
        static readonly HashSet<string> Names = new HashSet<string>();
        public static void Register(params string[] names) { foreach (string n in names) { Names.Add(n); } }
    }

    public static class RoutedSender
    {
        /// <summary>The peer that a routed package arrived from: the peer whose connection carries it, or 0 on this machine.</summary>
        public static long ArrivalPeer(ZRoutedRpc routed, ZRpc rpc)
        {
            if (rpc == null || ZNet.instance == null) { return 0L; }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) { if (peer.m_rpc == rpc) { return peer.m_uid; } }
            return 0L;
        }
    }

    /// <summary>The cheat world's weather controls: the weather it forces, and the catalog it offers.</summary>
    public static class CheatWorld
    {
        public static Func<string> WeatherOverride;
        public static Func<(string Id, string Name)[]> WeatherCatalog;
        public static event Action Changed;
    }

    /// <summary>Speeds that a module sets on the production stations; null leaves a station at its own pace.</summary>
    public static class StationProduction
    {
        public static Func<float> CookingSpeed;
        public static Func<float> SmelterSpeed;
        public static Func<Fermenter, float> FermentationDuration;
    }

    public static class TraderPresentation
    {
        static readonly Dictionary<Trader.TradeItem, string> Marks = new Dictionary<Trader.TradeItem, string>();
        /// <summary>Marks an offer as seasonal, so the trader's list shows it with the season's name.</summary>
        public static void MarkSeasonal(Trader.TradeItem item, string season) { Marks[item] = season; }
    }

    public static class ItemIcons
    {
        /// <summary>The item's first icon.</summary>
        public static Sprite Default(ItemDrop item) { return item == null ? null : item.m_itemData.GetIcon(); }
    }

    /// <summary>Gear effects that other modules apply to the weather's damage on a player.</summary>
    public static class WorldGearEffects
    {
        public static Func<Player, float, float> WeatherDamage;
    }
}
