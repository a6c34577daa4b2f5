/*
 * Holds the format and the handshake state for per-connection Deflate compression, with no network
 * code of its own. Peer records a two-way offer and ready exchange and a token bucket for decoded
 * bytes. TryEncode turns a package into a frame with a 45-byte header and a SHA-256 of the
 * original. TryDecode checks that header, charges the bucket and inflates exactly the declared
 * length. A frame only goes out after both sides sent ready.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace CyriBex.World {
    public static class NegotiatedCompressionRules {
        public const int Version = 1, DefaultThreshold = 256, MinimumThreshold = 64, MaximumThreshold = 65536, MaximumPackageBytes = 1048576, HeaderBytes = 45, DecodedBytesPerSecond = 4194304, DecodedBurstBytes = 8388608;
        private const byte DeflateFlag = 1;

        /// <summary>
        /// Clamps into 64..65536, so 10 becomes 64 and 100000 becomes 65536.
        /// </summary>
        public static int Threshold(int value) => Math.Max(MinimumThreshold, Math.Min(MaximumThreshold, value));

        public sealed class Peer {
            private readonly bool _eligible;
            private double _decodedAllowance = DecodedBurstBytes, _decodedAt = double.NaN;
            private bool _offerSent, _offerReceived, _readySent, _readyReceived, _stopped;
            /// <summary>
            /// Ineligible peers ignore offers and never offer, so they never reach ready.
            /// </summary>
            public Peer(bool enabled, bool steamSocket) { _eligible = enabled && steamSocket; }
            public bool CanSend => !_stopped && _readySent && _readyReceived;
            /// <summary>
            /// Needs only our own ready, and stays true after StopSending, so frames the other side
            /// sends are still decoded.
            /// </summary>
            public bool CanReceive => _readySent;
            public bool TryOffer() { if (!_eligible || _stopped || _offerSent) return false; _offerSent = true; return true; }
            public void ReceiveOffer(int version, bool enabled) { if (!_eligible || _stopped) return; if (version != Version || !enabled) StopSending(); else _offerReceived = true; }
            public bool TryReady() { if (_stopped || !_offerSent || !_offerReceived || _readySent) return false; _readySent = true; return true; }
            /// <summary>
            /// A ready that arrives before both offers is ignored. A wrong version stops sending
            /// for good.
            /// </summary>
            public void ReceiveReady(int version) { if (_stopped || !_offerSent || !_offerReceived) return; if (version != Version) StopSending(); else _readyReceived = true; }
            public void StopSending() => _stopped = true;
            /// <summary>
            /// Token bucket of at most 8388608 bytes, refilled at 4194304 per second since the last
            /// call, and full on the first call. With 1000000 left at t=10, a call at t=10.5
            /// refills to 3097152. Time moving backwards, non-finite time or a size outside
            /// 1..1048576 is refused.
            /// </summary>
            public bool HasDecodedBytes(int bytes, double nowSeconds) { if (bytes <= 0 || bytes > MaximumPackageBytes || double.IsNaN(nowSeconds) || double.IsInfinity(nowSeconds) || nowSeconds < 0 || (!double.IsNaN(_decodedAt) && nowSeconds < _decodedAt)) return false; if (!double.IsNaN(_decodedAt)) _decodedAllowance = Math.Min(DecodedBurstBytes, _decodedAllowance + (nowSeconds - _decodedAt) * DecodedBytesPerSecond); _decodedAt = nowSeconds; return bytes <= _decodedAllowance; }
            public bool SpendDecodedBytes(int bytes, double nowSeconds) { if (!HasDecodedBytes(bytes, nowSeconds)) return false; _decodedAllowance -= bytes; return true; }
        }

        public static bool TryEncode(Peer peer, byte[] package, int threshold, out byte[] frame, int envelopeBytes = 0) {
            frame = null;
            if (peer == null || !peer.CanSend || package == null || package.Length < Threshold(threshold) || package.Length > MaximumPackageBytes) return false;
            try {
                // Encoding is dropped when it saves nothing. A 1000-byte package deflated to 900
                // gives 900+45 < 1000 and is framed, while 960 gives 1005 and is not. The stream
                // is left open so its length can be read after disposal flushes it.
                byte[] payload; using (MemoryStream compressed = new MemoryStream()) { using (DeflateStream stream = new DeflateStream(compressed, CompressionLevel.Fastest, true)) stream.Write(package, 0, package.Length); if (compressed.Length + HeaderBytes + Math.Max(0, envelopeBytes) >= package.Length) return false; payload = compressed.ToArray(); }
                // Header layout: three magic bytes, version, flag, original length, payload
                // length, then the 32-byte hash, which makes the 45 header bytes.
                using (MemoryStream output = new MemoryStream(HeaderBytes + payload.Length)) using (BinaryWriter writer = new BinaryWriter(output)) using (SHA256 hash = SHA256.Create()) { writer.Write((byte)'M'); writer.Write((byte)'W'); writer.Write((byte)'C'); writer.Write((byte)1); writer.Write((byte)1); writer.Write(package.Length); writer.Write(payload.Length); writer.Write(hash.ComputeHash(package)); writer.Write(payload); frame = output.ToArray(); }
                return true;
            } catch (IOException) { return false; } catch (CryptographicException) { return false; }
        }

        public static bool TryDecode(Peer peer, byte[] frame, out byte[] package, double nowSeconds = 0) => TryDecode(peer, frame, out package, out _, nowSeconds);

        public static bool TryDecode(Peer peer, byte[] frame, out byte[] package, out string reason, double nowSeconds = 0) {
            package = null; reason = "decoder not armed or invalid frame size";
            // A frame of exactly 45 bytes is refused, so every accepted frame has at least one
            // payload byte.
            if (peer == null || !peer.CanReceive || frame == null || frame.Length <= HeaderBytes || frame.Length > MaximumPackageBytes) return false;
            reason = "invalid frame header, version or flags";
            if (frame[0] != 'M' || frame[1] != 'W' || frame[2] != 'C' || frame[3] != Version || frame[4] != 1) return false;
            try {
                using (MemoryStream input = new MemoryStream(frame, false)) using (BinaryReader reader = new BinaryReader(input)) {
                    input.Position = 5; int declaredPackage = reader.ReadInt32(), declaredPayload = reader.ReadInt32();
                    reason = "invalid declared frame lengths"; if (declaredPackage <= 0 || declaredPackage > MaximumPackageBytes || declaredPayload != frame.Length - HeaderBytes) return false;
                    // The declared size is charged before inflating, so a rejected frame still
                    // uses allowance.
                    reason = "decoded-byte allowance exceeded"; if (!peer.SpendDecodedBytes(declaredPackage, nowSeconds)) return false;
                    reason = "invalid Deflate data or decoded length"; byte[] checksum = reader.ReadBytes(32), decoded = new byte[declaredPackage];
                    using (DeflateStream stream = new DeflateStream(input, CompressionMode.Decompress, true)) {
                        // A stream that ends early fails, and any byte after the declared length
                        // fails too, so the output must match the declared size exactly.
                        int offset = 0; while (offset < declaredPackage) { int read = stream.Read(decoded, offset, declaredPackage - offset); if (read == 0) return false; offset += read; }
                        if (stream.ReadByte() != -1) return false;
                    }
                    // The hash of the inflated bytes must equal the stored one byte for byte.
                    using (SHA256 hash = SHA256.Create()) { reason = "checksum mismatch"; byte[] computed = hash.ComputeHash(decoded); for (int i = 0; i < computed.Length; i++) if (computed[i] != checksum[i]) return false; }
                    package = decoded; reason = null; return true;
                }
            } catch (InvalidDataException) { return false; } catch (IOException) { return false; } catch (CryptographicException) { return false; }
        }
    }
}
