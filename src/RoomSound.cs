/*
 * Room sound: muffles effect sounds heard through a wall (WallMuffling) around the local player, with
 * its "room_sound" toggle. A host object ticks the muffling each frame; turning the setting off or the
 * module's end gives every muffled source its sound back.
 */
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World
{
    internal static class RoomSound
    {
        private static Setting<bool> _on;
        private static WallMuffling _muffling;

        internal static void Init(SettingsPage page)
        {
            _on = page.Toggle("room_sound", "Muffle sounds behind walls", true);
            _on.Changed += Release;
            var host = new GameObject("CyriBex.RoomSound");
            Object.DontDestroyOnLoad(host);
            host.AddComponent<Driver>();
            LedgerTrack.Object(host, "world room sound host");
            Ledger.Add("world room sound state", delegate { _on.Changed -= Release; Release(); _on = null; });
        }

        internal static string Status() { return "room sound: " + (_muffling == null ? "idle" : "muffling"); }

        private static void Release()
        {
            _muffling?.Release();
            _muffling = null;
        }

        private sealed class Driver : MonoBehaviour
        {
            private void Update()
            {
                Player player = Player.m_localPlayer;
                if (_on == null || !_on.Value || player == null || AudioMan.instance == null) { Release(); return; }
                if (_muffling == null) _muffling = new WallMuffling(AudioMan.instance, LayerMask.GetMask("Default", "static_solid", "piece", "terrain"));
                _muffling.Tick(player.transform.position, player.transform, player.GetZDOID(), Time.time, Time.deltaTime);
            }
        }
    }
}
