/*
 * Wraps outgoing RPC packets in a four-byte method-id envelope around a negotiated encoding, and
 * unwraps incoming envelopes back to the inner packet. CompressionPacketRules holds the stateless
 * framing checks. CompressionSession owns one peer's negotiation state, sends offer and ready
 * control frames once the login is accepted, and sorts each received packet into pass, decoded,
 * consumed, dropped or closed. CompressionTable maps sockets and RPC objects to sessions so a
 * disconnect can find and remove them. Accept must come before envelopes are sent or received,
 * because an envelope that arrives earlier closes the session.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.World
{
    /// <summary>Pure reservations and buffer ownership checks for envelopes.</summary>
    public static class CompressionPacketRules
    {
        /// <summary>Reads the little-endian method id from the first four bytes.</summary>
        public static int Method(byte[] bytes) { return bytes == null || bytes.Length < 4 ? 0 : bytes[0] | (bytes[1] << 8) | (bytes[2] << 16) | (bytes[3] << 24); }
        /// <summary>
        /// True when the leading method id equals any of the three reserved ids. A null or short
        /// array reads as 0, so it matches only if one of those ids is 0.
        /// </summary>
        public static bool Reserved(byte[] bytes, int envelope, int offer, int ready)
        { var method = Method(bytes); return method == envelope || method == offer || method == ready; }
        /// <summary>The envelope wraps the original packet without modifying it.</summary>
        public static bool TryWrap(NegotiatedCompressionRules.Peer peer, byte[] bytes, int threshold, int envelope, int offer, int ready, out byte[] wire)
        {
            wire = null;
            // A packet shorter than four bytes has no method id. A packet that already carries a
            // reserved id is refused, so an envelope or control frame is never nested inside an
            // envelope.
            if (bytes == null || bytes.Length < 4 || Reserved(bytes, envelope, offer, ready)) return false;
            byte[] inner;
            // If encoding declines, the method returns false and wire stays null.
            if (!NegotiatedCompressionRules.TryEncode(peer, bytes, threshold, out inner, 4)) return false;
            // The output is the envelope id, written little-endian to match Method, followed by
            // the encoded bytes. An encoded payload of 10 bytes gives a 14-byte wire array.
            wire = new byte[inner.Length + 4];
            wire[0] = (byte)envelope; wire[1] = (byte)(envelope >> 8); wire[2] = (byte)(envelope >> 16); wire[3] = (byte)(envelope >> 24);
            Buffer.BlockCopy(inner, 0, wire, 4, inner.Length);
            return true;
        }
        /// <summary>A reserved or short inner packet cannot recurse.</summary>
        public static bool TryUnwrap(NegotiatedCompressionRules.Peer peer, byte[] wire, int envelope, int offer, int ready, out byte[] bytes, double nowSeconds = 0)
        { string reason; return TryUnwrap(peer, wire, envelope, offer, ready, out bytes, out reason, nowSeconds); }
        public static bool TryUnwrap(NegotiatedCompressionRules.Peer peer, byte[] wire, int envelope, int offer, int ready, out byte[] bytes, out string reason, double nowSeconds = 0)
        {
            // The reason is preset so that every early false return carries a message. Each later
            // stage replaces it, and success clears it to null.
            bytes = null; reason = "invalid envelope size or method";
            // 1048580 is 1048576 plus the four-byte header. 1048576 is the same figure CanRead
            // passes to the peer. An oversized frame, or one that does not start with the envelope
            // id, is refused before anything is copied.
            if (wire == null || wire.Length < 4 || wire.Length > 1048580 || Method(wire) != envelope) return false;
            var inner = new byte[wire.Length - 4]; Buffer.BlockCopy(wire, 4, inner, 0, inner.Length);
            byte[] decoded;
            // On a decode failure, the reason comes from the decoder and overwrites the preset
            // one.
            if (!NegotiatedCompressionRules.TryDecode(peer, inner, out decoded, out reason, nowSeconds)) return false;
            reason = "invalid inner RPC length or reserved method";
            // Rejecting a decoded packet with a reserved id stops a frame from unwrapping into
            // another envelope or into a control message.
            if (decoded.Length < 4 || Reserved(decoded, envelope, offer, ready)) return false;
            bytes = decoded; reason = null; return true;
        }
    }

    /// <summary>One fail-fast peer state machine shared by prefix and Steam transport paths.</summary>
    public sealed class CompressionSession
    {
        /// <summary>
        /// Per-connection negotiation state. Every capability check and every encode or decode call
        /// goes through it.
        /// </summary>
        private readonly NegotiatedCompressionRules.Peer _peer;
        private readonly int _envelope, _offer, _ready;
        /// <summary>
        /// Receives the eight-byte control frames built by Control. When it is null, no control
        /// frames are emitted.
        /// </summary>
        private readonly Action<byte[]> _control;
        /// <summary>
        /// Called once with the reason when the session closes. It may be null.
        /// </summary>
        private readonly Action<string> _close;

        public CompressionSession(bool enabled, bool steamSocket, int envelope, int offer, int ready, Action<byte[]> control, Action<string> close = null)
        {
            _peer = new NegotiatedCompressionRules.Peer(enabled, steamSocket);
            _envelope = envelope; _offer = offer; _ready = ready;
            _control = control; _close = close;
        }

        public bool Accepted { get; private set; }
        public bool Failed { get; private set; }
        public bool Closed { get; private set; }
        /// <summary>
        /// Both directions also require Accept, whatever the peer state allows.
        /// </summary>
        public bool CanSend { get { return Accepted && _peer.CanSend; } }
        public bool CanReceive { get { return Accepted && _peer.CanReceive; } }
        /// <summary>
        /// A closed session never reads. While envelopes are being received, reading also requires
        /// the peer's HasDecodedBytes check to pass for 1048576 at the given time; otherwise an
        /// open session can always read.
        /// </summary>
        public bool CanRead(double nowSeconds)
        { return !Closed && (!CanReceive || _peer.HasDecodedBytes(1048576, nowSeconds)); }
        /// <summary>
        /// The same reserved-id test as CompressionPacketRules.Reserved, applied to a method id
        /// that has already been read.
        /// </summary>
        public bool Reserved(int method) { return method == _envelope || method == _offer || method == _ready; }

        /// <summary>Start probing only after Valheim accepted the authenticated login.</summary>
        public void Accept()
        {
            // A second call does nothing, so offer and ready are not sent again.
            if (Accepted) return; Accepted = true;
            // The offer and the ready frame are each sent only when the peer's matching Try call
            // returns true, and both carry version 1.
            if (_peer.TryOffer()) Control(_offer, 1);
            if (_peer.TryReady()) Control(_ready, 1);
        }

        public enum Inbound { Pass, Decoded, Consumed, Dropped, Closed }
        /// <summary>Only authenticated envelopes are unwrapped; other packets pass untouched.</summary>
        public Inbound Receive(byte[] wire, double nowSeconds, out byte[] package)
        {
            package = null;
            // After Close, every packet is refused, including ones that would otherwise pass.
            if (Closed) return Inbound.Closed;
            // Packets too short for a method id are not handled here and go on unchanged.
            if (wire == null || wire.Length < 4) return Inbound.Pass;
            var method = CompressionPacketRules.Method(wire);
            if (method == _envelope)
            {
                // The reason defaults to the pre-acceptance message, so an envelope that arrives
                // before Accept closes the session with that message. When unwrapping fails,
                // TryUnwrap supplies its own reason instead.
                byte[] decoded; string reason = "data frame before login acceptance";
                if (Accepted && CompressionPacketRules.TryUnwrap(_peer, wire, _envelope, _offer, _ready, out decoded, out reason, nowSeconds)) { package = decoded; return Inbound.Decoded; }
                Close(reason); return Inbound.Closed;
            }
            // Only offer and ready ids reach the control branch. A control frame of any length
            // other than 8 fails the session, which withdraws sending without closing, and the
            // frame is dropped rather than passed on.
            if (method != _offer && method != _ready) return Inbound.Pass;
            // These control packets never enter the gameplay RPC pipeline, even when the negotiated codec is none.
            if (wire.Length != 8) { Fail(); return Inbound.Dropped; }
            // Bytes 4 to 7 hold the version little-endian, mirroring Control. A withdrawal offer
            // carries 0.
            var version = wire[4] | (wire[5] << 8) | (wire[6] << 16) | (wire[7] << 24);
            if (method == _offer)
            {
                _peer.ReceiveOffer(version, true);
                // An offer that arrives after acceptance can trigger the ready reply here. Before
                // acceptance, Accept sends it instead.
                if (Accepted && _peer.TryReady()) Control(_ready, 1);
            }
            else _peer.ReceiveReady(version);
            return Inbound.Consumed;
        }
        /// <summary>
        /// Returns false with wire null when the session cannot send or the packet cannot be
        /// wrapped.
        /// </summary>
        public bool Send(byte[] package, int threshold, out byte[] wire)
        { wire = null; return CanSend && CompressionPacketRules.TryWrap(_peer, package, threshold, _envelope, _offer, _ready, out wire); }
        /// <summary>Stop sending envelopes and tell the peer with a zero-version offer.</summary>
        public void Withdraw()
        { _peer.StopSending(); if (Accepted && !Closed) Control(_offer, 0); }
        /// <summary>A negotiated connection must not silently shift RPC framing.</summary>
        public void Fail()
        { if (Failed) return; Failed = true; Withdraw(); }

        /// <summary>Close a socket or local fake peer after either a transport error or malformed data.</summary>
        public void Close(string reason)
        {
            if (Closed) return;
            // Closing also marks the session failed, so WithdrawAll skips it. The peer stops
            // sending, but unlike Withdraw, no zero-version offer goes out.
            Closed = true; Failed = true;
            _peer.StopSending();
            if (_close != null) _close(reason);
        }

        /// <summary>
        /// Builds the eight-byte control frame: the method id, then the version, both
        /// little-endian. This is the layout Receive decodes.
        /// </summary>
        private void Control(int method, int version) { if (_control != null) _control(new byte[] { (byte)method, (byte)(method >> 8), (byte)(method >> 16), (byte)(method >> 24), (byte)version, (byte)(version >> 8), (byte)(version >> 16), (byte)(version >> 24) }); }
    }

    /// <summary>Socket-to-session lookup with O(1) disconnect removal and full clean-up.</summary>
    public sealed class CompressionTable<TSocket, TRpc> where TSocket : class where TRpc : class
    {
        /// <summary>
        /// Maps each socket to its current session, so a socket has at most one session.
        /// </summary>
        private readonly Dictionary<TSocket, CompressionSession> _bySocket = new Dictionary<TSocket, CompressionSession>();
        /// <summary>
        /// Maps each RPC to its socket and session, so removing by RPC knows which socket entry to
        /// check.
        /// </summary>
        private readonly Dictionary<TRpc, KeyValuePair<TSocket, CompressionSession>> _byRpc = new Dictionary<TRpc, KeyValuePair<TSocket, CompressionSession>>();
        /// <summary>
        /// Counts RPC entries. This can exceed the number of socket entries when two RPCs were
        /// added with the same socket.
        /// </summary>
        public int Count { get { return _byRpc.Count; } }

        public void Add(TSocket socket, TRpc rpc, CompressionSession session)
        {
            // Null arguments are ignored without any error.
            if (socket == null || rpc == null || session == null) return;
            // Re-adding an RPC first drops its old entry, which also clears its previous socket
            // mapping if that mapping still points to the old session.
            Remove(rpc);
            _bySocket[socket] = session; _byRpc[rpc] = new KeyValuePair<TSocket, CompressionSession>(socket, session);
        }
        public CompressionSession BySocket(TSocket socket)
        { CompressionSession session; return socket != null && _bySocket.TryGetValue(socket, out session) ? session : null; }
        public CompressionSession ByRpc(TRpc rpc)
        { KeyValuePair<TSocket, CompressionSession> entry; return rpc != null && _byRpc.TryGetValue(rpc, out entry) ? entry.Value : null; }
        public void Remove(TRpc rpc)
        {
            KeyValuePair<TSocket, CompressionSession> entry;
            if (rpc == null || !_byRpc.TryGetValue(rpc, out entry)) return;
            _byRpc.Remove(rpc);
            CompressionSession current;
            // A stale RPC callback must not remove a newly authenticated connection that reused the socket.
            if (_bySocket.TryGetValue(entry.Key, out current) && current == entry.Value) _bySocket.Remove(entry.Key);
        }
        /// <summary>
        /// Enumerates the RPC-keyed entries. Changing the table during this enumeration throws, as
        /// with any Dictionary.
        /// </summary>
        public IEnumerable<KeyValuePair<TSocket, CompressionSession>> Entries { get { return _byRpc.Values; } }
        /// <summary>
        /// Sessions that have already failed have stopped sending through Fail or Close, so they
        /// are skipped.
        /// </summary>
        public void WithdrawAll()
        { foreach (var entry in Entries) if (!entry.Value.Failed) entry.Value.Withdraw(); }
        /// <summary>
        /// Drops every mapping without withdrawing or closing any session.
        /// </summary>
        public void Clear() { _bySocket.Clear(); _byRpc.Clear(); }
    }
}
