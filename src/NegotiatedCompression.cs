/*
 * Adds optional Deflate compression to game network traffic on connections whose socket is exactly
 * ZSteamSocket, agreed per connection through reserved message hashes. Init stores the two
 * settings, applies the Harmony patches and registers teardown with the ledger. OnNewConnection
 * registers a session per socket and RPC, RPC_PeerInfo accepts it once the peer is ready, and
 * ZRpc.Dispose removes it. The Send prefix swaps large outgoing packages for compressed frames,
 * and the HandlePackage prefix decodes reserved ones before the game reads them. All of these
 * share the Connections table.
 */
using System;
using System.Diagnostics;
using HarmonyLib;
using CyriBex.Core;

namespace CyriBex.World {
    internal static class NegotiatedCompression {
        /// <summary>
        /// The three message names are hashed once into the ids that mark offer, ready and frame
        /// messages.
        /// </summary>
        private const string Offer = "MW_World_Compression.Offer.v1", Ready = "MW_World_Compression.Ready.v1", Envelope = "MW_World_Compression.Frame.v1";
        private static readonly int OfferHash = Offer.GetStableHashCode(), ReadyHash = Ready.GetStableHashCode(), EnvelopeHash = Envelope.GetStableHashCode();
        private static Setting<bool> _on;
        private static Setting<float> _threshold;
        private static readonly CompressionTable<ISocket, ZRpc> Connections = new CompressionTable<ISocket, ZRpc>();

        public static void Init(Setting<bool> enabled, Setting<float> threshold) {
            _on = enabled; _threshold = threshold; _on.Changed += Changed;
            var h = new Harmony("miteren.cyribex.world.compression");
            h.PatchAll(typeof(Patches));
            LedgerTrack.Patch(h, "world negotiated compression");
            Ledger.Add("world compression connections", () => {
                _on.Changed -= Changed;
                // Teardown closes the socket of every connection whose session reports CanReceive,
                // swallowing close errors, before it clears the table and the settings.
                foreach (var pair in Connections.Entries) if (pair.Value.CanReceive) { try { pair.Key.Close(); } catch (Exception) { } }
                Connections.Clear(); _on = null; _threshold = null;
            });
        }

        /// <summary>
        /// Runs on every change of the setting but acts only when compression is off or the setting
        /// is gone.
        /// </summary>
        private static void Changed() { if (_on != null && _on.Value) return; Connections.WithdrawAll(); }
        /// <summary>
        /// Monotonic seconds from Stopwatch ticks, fed to the session's read and decode timing.
        /// </summary>
        private static double Now() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

        /// <summary>
        /// The send callback swallows socket errors, while the failure callback logs the reason and
        /// then closes the socket. A logging failure does not stop the close.
        /// </summary>
        private static CompressionSession Session(ISocket socket) => new CompressionSession(_on != null && _on.Value, true, EnvelopeHash, OfferHash, ReadyHash,
            bytes => { try { socket.Send(new ZPackage(bytes)); } catch (Exception) { } },
            reason => { try { MwLog.Warn("world compression: closing connection after unreadable data frame: " + reason); } catch (Exception) { } socket.Close(); });

        private static class Patches {
            [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection)), HarmonyPostfix]
            private static void Connected(ZNetPeer peer) { try { if (peer?.m_socket == null || peer.m_rpc == null || peer.m_socket.GetType() != typeof(ZSteamSocket)) return; Connections.Add(peer.m_socket, peer.m_rpc, Session(peer.m_socket)); } catch (Exception) { } }
            [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo"), HarmonyPostfix]
            private static void Accepted(ZNet __instance, ZRpc rpc) { try { CompressionSession session = Connections.ByRpc(rpc); if (session == null) return; ZNetPeer peer = __instance.GetPeer(rpc); if (peer == null || !peer.IsReady()) return; session.Accept(); } catch (Exception) { } }
            [HarmonyPatch(typeof(ZSteamSocket), nameof(ZSteamSocket.Send)), HarmonyPrefix]
            private static void Send(ZSteamSocket __instance, ref ZPackage pkg) { try { if (_on == null || !_on.Value || pkg == null) return; CompressionSession session = Connections.BySocket(__instance); if (session == null || !session.CanSend || pkg.Size() < NegotiatedCompressionRules.Threshold((int)_threshold.Value)) return; if (session.Send(pkg.GetArray(), (int)_threshold.Value, out byte[] frame)) pkg = new ZPackage(frame); } catch (Exception) { } }
            [HarmonyPatch(typeof(ZRpc), nameof(ZRpc.HandlePackage)), HarmonyPrefix]
            private static bool Receive(ZRpc __instance, ref ZPackage package, bool __runOriginal = true) {
                // A false from an earlier prefix is kept, so this patch never re-enables a skipped
                // original.
                if (!__runOriginal) return false;
                bool reserved = false, envelope = false; CompressionSession session = null;
                try {
                    session = Connections.ByRpc(__instance);
                    if (session == null || package == null || package.Size() < 4) return true;
                    // Peeks the leading int as the message type and restores the read position, so
                    // the game still reads the package from where it was.
                    int position = package.GetPos(); package.SetPos(0); int type = package.ReadInt(); package.SetPos(position);
                    if (!session.Reserved(type)) return true;
                    reserved = true; envelope = type == EnvelopeHash;
                    CompressionSession.Inbound result = session.Receive(package.GetArray(), Now(), out byte[] next);
                    if (result == CompressionSession.Inbound.Decoded) package = new ZPackage(next);
                    // The original handler runs for decoded frames, now holding the inner package,
                    // and for results marked Pass. Any other outcome drops the package.
                    return result == CompressionSession.Inbound.Decoded || result == CompressionSession.Inbound.Pass;
                } catch (Exception ex) {
                    if (envelope && session != null) session.Close("receive exception: " + ex.GetType().Name);
                    // A throw while handling a frame closes the session. Reserved messages are
                    // dropped on any exception, and other traffic still reaches the game.
                    return !reserved;
                }
            }
            [HarmonyPatch(typeof(ZSteamSocket), nameof(ZSteamSocket.Recv)), HarmonyPrefix]
            private static bool ReceiveNext(ZSteamSocket __instance, ref ZPackage __result, bool __runOriginal = true) { if (!__runOriginal) return false; CompressionSession session = Connections.BySocket(__instance); if (session == null || session.CanRead(Now())) return true; __result = null; return false; }
            [HarmonyPatch(typeof(ZRpc), nameof(ZRpc.Dispose)), HarmonyPrefix]
            private static void Disposed(ZRpc __instance) { try { Connections.Remove(__instance); } catch (Exception) { } }
        }
    }
}
