/*
 * Syncs each player's packed suit paint over the game's networking using two named messages: a
 * one-byte hello handshake and data chunks that each carry a fixed header. The plugin calls Tick
 * every frame. Tick binds handlers to the current NetworkManager, adopts blobs compressed on a
 * background task, queues them per target and sends chunks under a byte budget. Clients send only
 * their own suit to the host, and the host caches every suit it decodes and relays it to the other
 * modded clients. The host also replays that cache to anyone whose hello arrives later. Received
 * chunks are reassembled per owner, decoded off-thread and applied one per frame once the owner's
 * player exists.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace MechaChameleon
{
    /// <summary>
    /// Worn-paint sync over the game's own network, using NGO named messages
    /// keyed by sender client id. Transfers are always for a whole suit,
    /// never diffs.
    /// </summary>
    public static class ChameleonNet
    {
        // ---------------------------------------------------------------
        // Protocol
        // ---------------------------------------------------------------

        private const string MsgHello = "MC_Hello";
        private const string MsgData = "MC_Data";

        /// <summary>
        /// Version of this protocol, sent in every hello. It is wire format,
        /// not the mod version.
        /// </summary>
        private const byte Protocol = 1;

        /// <summary>
        /// Fixed bytes in front of every chunk's payload, matching SendChunk's write order: the
        /// owner ulong is 8 bytes, the blob id 4 and the total length 4, then index, count and
        /// payload length take 2 bytes each as ushort, 22 bytes in all. PumpOutbox charges these
        /// bytes against the budget for every chunk.
        /// </summary>
        private const int ChunkHeader = 8 + 4 + 4 + 2 + 2 + 2;
        /// <summary>
        /// Bytes of blob per chunk, so a 20000-byte blob splits into 3 chunks of 8192, 8192 and
        /// 3616. Sender and receiver must agree on this value, since OnData places chunk i at
        /// offset i * ChunkPayload.
        /// </summary>
        private const int ChunkPayload = 8 * 1024;
        /// <summary>
        /// Upper bound on chunks per transfer, checked on both send and receive. It must stay
        /// within ushort range because index and count go on the wire as ushort.
        /// </summary>
        private const int MaxChunks = 514;
        /// <summary>
        /// Largest packed blob accepted. DrainCompressed refuses to adopt a bigger local blob, and
        /// OnData discards chunks that claim a bigger total.
        /// </summary>
        private const int MaxBlob = 4 * 1024 * 1024;

        /// <summary>
        /// The NetworkManager whose handlers are registered. Tick rebinds when Net returns a
        /// different instance.
        /// </summary>
        private static NetworkManager boundTo;
        private static bool handlersRegistered;
        /// <summary>
        /// Set once this client's hello has gone to the host in the current binding. BroadcastLocal
        /// waits on it.
        /// </summary>
        private static bool saidHello;
        /// <summary>
        /// Last packed local suit. It survives Unbind, so a later Bind can resend it.
        /// </summary>
        private static byte[] localBlob;
        /// <summary>
        /// Hash of the planes behind localBlob, compared in PublishLocal to skip unchanged paint.
        /// </summary>
        private static ulong localHash;
        /// <summary>
        /// True while a background compression is in flight. Only the main thread sets it, and
        /// DrainCompressed clears it when the result or a failure marker arrives.
        /// </summary>
        private static bool compressing;
        /// <summary>
        /// Set when localBlob still has to be broadcast. Tick keeps it set until BroadcastLocal
        /// succeeds.
        /// </summary>
        private static bool blobDirty;
        /// <summary>
        /// Bytes that may still be sent. PumpOutbox refills it and caps it at one second of upload
        /// rate.
        /// </summary>
        private static float budget;
        private static float lastTick;
        /// <summary>
        /// Frame counter that runs TickRemotes on every 60th Tick.
        /// </summary>
        private static int frame;

        // ---------------------------------------------------------------
        // One place that reads the networking state
        // ---------------------------------------------------------------

        private static NetworkManager Net
        {
            get
            {
                // Null unless a NetworkManager exists and is listening, so every caller treats a
                // stopped session and an absent one the same way.
                NetworkManager nm = NetworkManager.Singleton;
                return nm != null && nm.IsListening ? nm : null;
            }
        }

        /// <summary>
        /// Read every frame, so switching NetSync off takes effect on the next Tick, which unbinds
        /// and drops all sync state.
        /// </summary>
        private static bool Enabled => Plugin.NetSync != null && Plugin.NetSync.Value;

        /// <summary>
        /// Runs once a frame. Owns connection tracking, the handshake, the
        /// host's cache, upkeep of remote suits, and anything that happens
        /// because someone left.
        /// </summary>
        public static void Tick()
        {
            if (!Enabled)
            {
                if (handlersRegistered) Unbind();
                return;
            }

            // Drained before the network check so that a finished pack is adopted even while
            // offline. Bind then marks it dirty once a session exists.
            DrainCompressed();

            NetworkManager nm = Net;
            if (nm == null)
            {
                if (handlersRegistered) Unbind();
                return;
            }

            // A new NetworkManager instance gets a full rebind, which first clears all state tied
            // to the old one.
            if (!ReferenceEquals(nm, boundTo)) Bind(nm);
            // Reached when Bind threw before setting boundTo. boundTo stays null, so Bind is tried
            // again next frame.
            if (!handlersRegistered) return;

            // Order matters here. The hello goes out before BroadcastLocal, which on a client
            // refuses to send until saidHello is set, and the chunks it queues are pumped in the
            // same frame.
            Handshake(nm);
            // blobDirty stays true while BroadcastLocal returns false, so the broadcast is retried
            // every frame.
            if (blobDirty) blobDirty = !BroadcastLocal(nm);
            PumpOutbox(nm);
            // At most one decoded suit is applied per frame, which spreads texture work across
            // frames.
            ApplyOneDecoded();

            if (++frame % 60 == 0) TickRemotes();
        }

        private static void Bind(NetworkManager nm)
        {
            // Unregisters from any previous manager and clears state, so nothing from an old
            // session carries into this one.
            Unbind();
            try
            {
                nm.CustomMessagingManager.RegisterNamedMessageHandler(MsgHello, OnHello);
                nm.CustomMessagingManager.RegisterNamedMessageHandler(MsgData, OnData);
                nm.OnClientDisconnectCallback += OnClientDisconnect;
                boundTo = nm;
                handlersRegistered = true;
                saidHello = false;

                // The host counts itself as modded so the moddedClients loops can skip it by id.
                // The host never sends a hello of its own.
                if (nm.IsServer) moddedClients.Add(nm.LocalClientId);
                // Republishes the kept local blob to the new session.
                if (localBlob != null) blobDirty = true;

                Plugin.Log.LogInfo($"[MC net] Bound as {(nm.IsServer ? "host" : "client")}, id {nm.LocalClientId}.");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"[MC net] Failed to register handlers: {e}");
            }
        }

        private static void Unbind()
        {
            if (boundTo != null)
            {
                try
                {
                    boundTo.CustomMessagingManager?.UnregisterNamedMessageHandler(MsgHello);
                    boundTo.CustomMessagingManager?.UnregisterNamedMessageHandler(MsgData);
                    boundTo.OnClientDisconnectCallback -= OnClientDisconnect;
                }
                catch { }
            }

            // Disposes remote suit state and empties every table and queue. localBlob and
            // localHash are kept.
            foreach (RemotePaint r in remotes.Values) r.Dispose();
            remotes.Clear();
            moddedClients.Clear();
            cache.Clear();
            inbox.Clear();
            outbox.Clear();
            latest.Clear();
            // A ConcurrentQueue is emptied by dequeueing until it is empty.
            while (decoded.TryDequeue(out _)) { }

            boundTo = null;
            handlersRegistered = false;
            saidHello = false;
        }

        /// <summary>
        /// Drops all sync state. Puts nothing on the wire.
        /// </summary>
        public static void Shutdown() => Unbind();

        /// <summary>
        /// Global counter that gives each queued transfer a fresh id. OnData starts a new
        /// reassembly whenever the id for an owner changes.
        /// </summary>
        private static uint nextBlobId = 1;
        /// <summary>
        /// Client ids that sent a hello with a matching protocol, and only they are sent suits. On
        /// a client this holds only the host.
        /// </summary>
        private static readonly HashSet<ulong> moddedClients = new HashSet<ulong>();
        /// <summary>
        /// Per-client state for suits already applied. It is kept for periodic upkeep and disposed
        /// when the client leaves or on unbind.
        /// </summary>
        private static readonly Dictionary<ulong, RemotePaint> remotes = new Dictionary<ulong, RemotePaint>();

        // Host-side copy of every blob it has relayed, keyed by the client id
        // of the player it belongs to. Always whole blobs, so a client that
        // joins mid-round can be replayed in one pass.
        private static readonly Dictionary<ulong, byte[]> cache = new Dictionary<ulong, byte[]>();

        // Reassembly per owner. A chunk only lands in a transfer with the same
        // blob id and the same claimed size; anything else starts a new one.
        private class Incoming
        {
            public uint BlobId;
            public byte[] Buffer;
            /// <summary>
            /// Got marks which chunk indexes have arrived and Received counts the distinct ones.
            /// The blob is complete when Received equals ChunkCount, which is taken from the first
            /// chunk of the transfer.
            /// </summary>
            public bool[] Got;
            public int Received;
            public int ChunkCount;
        }
        private static readonly Dictionary<ulong, Incoming> inbox = new Dictionary<ulong, Incoming>();

        private class Outgoing
        {
            public ulong Target;
            /// <summary>
            /// Client id whose suit this is, written as the chunk's owner field. The host uses it
            /// to relay other players' suits under their own ids.
            /// </summary>
            public ulong Sender;
            public uint BlobId;
            public byte[] Blob;
            /// <summary>
            /// Index of the next chunk to send. The transfer leaves the queue after its last chunk.
            /// </summary>
            public int NextChunk;
            public int ChunkCount;
        }
        private static readonly Queue<Outgoing> outbox = new Queue<Outgoing>();

        private struct Decoded
        {
            public ulong ClientId;
            public byte[] Planes;
            public int Size;
            public byte[] Blob; // kept so the host can relay what it decoded
        }
        /// <summary>
        /// Filled by decode tasks on worker threads and drained on the main thread, hence the
        /// concurrent queue.
        /// </summary>
        private static readonly ConcurrentQueue<Decoded> decoded = new ConcurrentQueue<Decoded>();
        /// <summary>
        /// Newest decoded suit per client that is still waiting for its player. A newer suit
        /// overwrites an older one, and TryApply removes the entry once it is applied.
        /// </summary>
        private static readonly Dictionary<ulong, Decoded> latest = new Dictionary<ulong, Decoded>();

        private struct Packed { public byte[] Blob; public ulong Hash; }
        /// <summary>
        /// Carries compression results from the background task to DrainCompressed. A null Blob
        /// marks a failure.
        /// </summary>
        private static readonly ConcurrentQueue<Packed> compressed = new ConcurrentQueue<Packed>();

        // ---------------------------------------------------------------
        // Connection tracking
        // ---------------------------------------------------------------

        private static void Handshake(NetworkManager nm)
        {
            // Only clients send a hello, and only once per binding. The host answers in OnHello
            // instead.
            if (saidHello || nm.IsServer) return;
            // Waits until the connection is approved before sending.
            if (!nm.IsConnectedClient) return;
            SendHello(nm, NetworkManager.ServerClientId);
            saidHello = true;
        }

        private static void OnClientDisconnect(ulong clientId)
        {
            // Forgets everything about the leaving client, including a half-received transfer. The
            // host's cached copy goes too, so it is not replayed to later joiners.
            moddedClients.Remove(clientId);
            inbox.Remove(clientId);
            cache.Remove(clientId);
            latest.Remove(clientId);

            if (remotes.TryGetValue(clientId, out RemotePaint r))
            {
                r.Dispose();
                remotes.Remove(clientId);
            }

            // Stops any chunks still queued for the leaving client.
            DropQueued(o => o.Target == clientId);
            NetworkManager nm = NetworkManager.Singleton;
            // On a client, losing its own connection tears down the whole binding.
            if (nm != null && !nm.IsServer && clientId == nm.LocalClientId) Unbind();
        }

        private static void DropQueued(System.Func<Outgoing, bool> drop)
        {
            if (outbox.Count == 0) return;
            int n = outbox.Count;
            // Rotates the queue exactly once over its current length, so the kept transfers stay
            // in their original order.
            for (int i = 0; i < n; i++)
            {
                Outgoing o = outbox.Dequeue();
                if (!drop(o)) outbox.Enqueue(o);
            }
        }

        // ---------------------------------------------------------------
        // Publishing the local player's paint
        // ---------------------------------------------------------------

        /// <summary>
        /// Hands the raw planes to a background task so the main thread never
        /// waits on compression.
        /// </summary>
        public static void PublishLocal(Color32[] albedo, Color32[] mask, int srcSize)
        {
            if (!Enabled) return;
            // Only one pack runs at a time. A publish made while packing is dropped, not queued.
            if (compressing)
            {
                Plugin.Log.LogInfo("[MC net] A publish is already packing; skipping this one.");
                return;
            }

            // The published size comes from NetTextureSize, or 512 when that config entry is
            // absent.
            int published = Plugin.NetTextureSize != null ? Plugin.NetTextureSize.Value : 512;
            byte[] planes = PaintCodec.ExtractPlanes(albedo, mask, srcSize, published);
            if (planes == null) return;
            ulong hash = PaintCodec.Hash(planes);
            // Compared with the last adopted blob, so publishing the same paint again costs no
            // upload.
            if (hash == localHash && localBlob != null)
            {
                Plugin.Log.LogInfo("[MC net] Paint unchanged since the last publish; nothing to send.");
                return; // identical to what we already hold, no point shipping it
            }

            // The packed size never exceeds the source. Publishing 512 from a 1024 source gives
            // 512, and from a 256 source gives 256.
            int size = Mathf.Min(published, srcSize);
            compressing = true;

            // Compression runs on the thread pool, and DrainCompressed picks up its result on a
            // later Tick.
            Task.Run(() =>
            {
                try
                {
                    byte[] blob = PaintCodec.Compress(planes, size);
                    compressed.Enqueue(new Packed { Blob = blob, Hash = hash });
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogError($"[MC net] Compression failed: {e.Message}");
                    // A failure still enqueues a marker so that DrainCompressed clears the
                    // compressing flag.
                    compressed.Enqueue(new Packed { Blob = null, Hash = 0UL });
                }
            });
        }

        private static void DrainCompressed()
        {
            while (compressed.TryDequeue(out Packed p))
            {
                // Any result, good or failed, ends the in-flight pack.
                compressing = false;
                if (p.Blob == null || p.Blob.Length == 0) continue;
                // An oversized blob is not adopted, so localBlob and localHash keep the previous
                // suit.
                if (p.Blob.Length > MaxBlob)
                {
                    Plugin.Log.LogWarning($"[MC net] Packed suit is {p.Blob.Length / 1024} KB, over the limit; not sending.");
                    continue;
                }
                localBlob = p.Blob;
                localHash = p.Hash;
                blobDirty = true;
                Plugin.Log.LogInfo($"[MC net] Paint packed to {p.Blob.Length / 1024f:0.0} KB, queued for the lobby.");
            }
        }

        /// <summary>
        /// Puts the local suit on the wire to everyone who should hold it.
        /// Returns false when there is nowhere to send it yet, which happens
        /// on a client before the host has answered its hello. The caller asks again
        /// every frame until it gets true.
        /// </summary>
        private static bool BroadcastLocal(NetworkManager nm)
        {
            // Having nothing packed yet counts as done, so blobDirty does not stay set.
            if (localBlob == null) return true;

            if (nm.IsServer)
            {
                // The host caches its own suit so OnHello can replay it to later joiners.
                cache[nm.LocalClientId] = localBlob;
                // Enqueue replaces any unsent copy already queued for each target.
                foreach (ulong id in moddedClients)
                {
                    if (id == nm.LocalClientId) continue;
                    Enqueue(id, nm.LocalClientId, localBlob);
                }
                return true;
            }
            else if (moddedClients.Contains(NetworkManager.ServerClientId) && nm.IsConnectedClient)
            {
                // A client's only destination is the host, which relays the suit to everyone else.
                Enqueue(NetworkManager.ServerClientId, nm.LocalClientId, localBlob);
                return true;
            }
            return false;
        }

        private static void Enqueue(ulong target, ulong sender, byte[] blob)
        {
            if (blob == null) return;
            // Ceiling division: 8192 bytes gives 1 chunk and 8193 gives 2.
            int count = (blob.Length + ChunkPayload - 1) / ChunkPayload;
            // An empty blob, or one needing more than MaxChunks chunks, is not queued and nothing
            // is logged.
            if (count <= 0 || count > MaxChunks) return;

            // A newer blob for the same owner supersedes anything still queued
            // for that owner: we never play back a stale transfer.
            DropQueued(o => o.Target == target && o.Sender == sender);
            outbox.Enqueue(new Outgoing
            {
                Target = target,
                Sender = sender,
                BlobId = nextBlobId++,
                Blob = blob,
                NextChunk = 0,
                ChunkCount = count
            });
        }

        /// <summary>
        /// Sends queued chunks until the per-frame byte budget, derived from
        /// the NetUploadKBps config entry, is spent. Tracks wall-clock time
        /// since the last pump so the budget refills at that rate regardless
        /// of frame rate.
        /// </summary>
        private static void PumpOutbox(NetworkManager nm)
        {
            float now   = Time.unscaledTime;
            // Unscaled time keeps pauses and time scale from slowing uploads. The first call adds
            // nothing, and a long stall adds at most half a second.
            float delta = lastTick <= 0f ? 0f : Mathf.Min(now - lastTick, 0.5f);
            lastTick = now;

            int kbps    = Plugin.NetUploadKBps != null ? Plugin.NetUploadKBps.Value : 96;
            float rate  = kbps * 1024f;
            // With the default 96 KB/s, rate is 98304 bytes per second, about 1638 bytes per frame
            // at 60 fps. A full chunk costs 8214, so one goes out roughly every five frames, and a
            // full idle budget of 98304 covers eleven full chunks in one burst.
            budget = Mathf.Min(budget + delta * rate, rate);

            // Only the head transfer is served, so transfers go out one after another and are
            // never interleaved.
            while (outbox.Count > 0)
            {
                Outgoing o    = outbox.Peek();
                int offset    = o.NextChunk * ChunkPayload;
                int len       = Mathf.Min(ChunkPayload, o.Blob.Length - offset);
                // Removes a transfer that has no bytes left to send.
                if (len <= 0) { outbox.Dequeue(); continue; }

                float cost = len + ChunkHeader;
                // When the budget is short, the chunk waits for a later frame and its transfer
                // stays at the head of the queue.
                if (budget < cost) break;

                // A failed send abandons the whole transfer.
                if (!SendChunk(nm, o, offset, len))
                {
                    outbox.Dequeue();
                    continue;
                }

                budget -= cost;
                if (++o.NextChunk >= o.ChunkCount) outbox.Dequeue();
            }
        }

        private static bool SendChunk(NetworkManager nm, Outgoing o, int offset, int len)
        {
            try
            {
                // Capacity covers the header and payload plus a few spare bytes. The writer is
                // disposed at the end of this block.
                using (var w = new FastBufferWriter(ChunkHeader + len + 8, Allocator.Temp))
                {
                    // Field order and types must match the reads in OnData exactly.
                    w.WriteValueSafe(o.Sender);
                    w.WriteValueSafe(o.BlobId);
                    w.WriteValueSafe(o.Blob.Length);
                    w.WriteValueSafe((ushort)o.NextChunk);
                    w.WriteValueSafe((ushort)o.ChunkCount);
                    w.WriteValueSafe((ushort)len);
                    w.WriteBytesSafe(o.Blob, len, offset);
                    // ReliableFragmentedSequenced lets a chunk larger than one packet be split and
                    // still arrive in order.
                    nm.CustomMessagingManager.SendNamedMessage(MsgData, o.Target, w, NetworkDelivery.ReliableFragmentedSequenced);
                }
                return true;
            }
            catch (System.Exception e)
            {
                // A failed transfer is simply dropped: the remote keeps whatever
                // it decoded last and the next publish will try again.
                Plugin.Log.LogWarning($"[MC net] Dropping transfer to {o.Target}: {e.Message}");
                return false;
            }
        }

        private static void SendHello(NetworkManager nm, ulong target)
        {
            try
            {
                // The hello carries only the protocol byte.
                using (var w = new FastBufferWriter(8, Allocator.Temp))
                {
                    w.WriteValueSafe(Protocol);
                    nm.CustomMessagingManager.SendNamedMessage(MsgHello, target, w, NetworkDelivery.Reliable);
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[MC net] Hello to {target} failed: {e.Message}");
            }
        }

        // ---------------------------------------------------------------
        // Receiving
        // ---------------------------------------------------------------

        private static void OnHello(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out byte proto);
                if (proto != Protocol)
                {
                    // A different protocol may lay out its bytes any other way,
                    // so this is a clean stop, not an error.
                    Plugin.Log.LogWarning($"[MC net] Client {sender} runs protocol {proto}, we run {Protocol}; not syncing with them.");
                    return;
                }

                NetworkManager nm = Net;
                if (nm == null) return;
                // On a client the only hello expected is the host's reply, so this records the
                // host.
                moddedClients.Add(sender);

                if (nm.IsServer)
                {
                    // The host answers so the client knows it may start sending.
                    SendHello(nm, sender);

                    int sent = 0;
                    foreach (var kv in cache)
                    {
                        // The joiner's own suit is not echoed back to it.
                        if (kv.Key == sender) continue;
                        // Each cached suit is queued with its owner as sender, so the client files
                        // it under that player.
                        Enqueue(sender, kv.Key, kv.Value);
                        sent++;
                    }
                    Plugin.Log.LogInfo($"[MC net] Client {sender} has the mod; sending {sent} cached suit(s).");
                }
                else
                {
                    // The host answered our hello, so it is safe to send now.
                    if (localBlob != null) blobDirty = true;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[MC net] Malformed hello from {sender}: {e.Message}");
            }
        }

        private static void OnData(ulong sender, FastBufferReader reader)
        {
            NetworkManager nm = Net;
            // Chunks that arrive after the session stops listening are dropped.
            if (nm == null) return;

            try
            {
                // These reads follow SendChunk's write order. A message that is too short throws,
                // and the catch below logs it.
                reader.ReadValueSafe(out ulong owner);
                reader.ReadValueSafe(out uint blobId);
                reader.ReadValueSafe(out int totalLength);
                reader.ReadValueSafe(out ushort index);
                reader.ReadValueSafe(out ushort count);
                reader.ReadValueSafe(out ushort chunkLength);

                // The host decides whose suit this is. Trusting the header from
                // a client would let anyone repaint anyone else.
                ulong who = nm.IsServer ? sender : owner;

                // Claimed sizes are checked against the hard limits.
                if (totalLength <= 0 || totalLength > MaxBlob) return;
                if (count <= 0 || count > MaxChunks) return;
                if (index >= count) return;
                if (chunkLength <= 0 || chunkLength > ChunkPayload) return;
                // The chunk itself has to fit inside what the header claimed.
                if ((long)index * ChunkPayload + chunkLength > totalLength) return;

                // A chunk with a different blob id or claimed size throws away any partial
                // transfer for this owner and starts over. This way a newer publish replaces an
                // older one that was still arriving.
                if (!inbox.TryGetValue(who, out Incoming inc)
                    || inc.BlobId != blobId
                    || inc.Buffer.Length != totalLength)
                {
                    inc = new Incoming { BlobId = blobId, Buffer = new byte[totalLength], Got = new bool[count], Received = 0, ChunkCount = count };
                    inbox[who] = inc;
                }
                if (inc.Got[index]) return; // duplicate

                byte[] payload = new byte[chunkLength];
                reader.ReadBytesSafe(ref payload, chunkLength);
                // Chunk i lands at offset i * ChunkPayload, and the checks above keep it inside
                // the buffer.
                System.Buffer.BlockCopy(payload, 0, inc.Buffer, index * ChunkPayload, chunkLength);
                inc.Got[index] = true;
                // Completion is counted in distinct chunks, not bytes.
                if (++inc.Received < inc.ChunkCount) return;

                // Removed before decoding, so the next transfer from the same owner starts from a
                // fresh entry.
                inbox.Remove(who);
                OnBlobComplete(who, inc.Buffer);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[MC net] Malformed chunk from {sender}: {e.Message}");
            }
        }

        /// <summary>
        /// Decoding is the slow part, so it runs off the main thread. The
        /// finished planes are handed back through a queue and turned into a
        /// texture in Tick.
        /// </summary>
        private static void OnBlobComplete(ulong owner, byte[] blob)
        {
            Task.Run(() =>
            {
                try
                {
                    // When Decompress returns false, the suit is dropped and the owner keeps
                    // whatever was applied before.
                    if (!PaintCodec.Decompress(blob, out byte[] planes, out int size))
                    {
                        Plugin.Log.LogWarning($"[MC net] Rejected an undecodable suit from {owner}.");
                        return;
                    }
                    // The raw blob is kept so the host can relay exactly the bytes it received.
                    decoded.Enqueue(new Decoded { ClientId = owner, Planes = planes, Size = size, Blob = blob });
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"[MC net] Decode failed for {owner}: {e.Message}");
                }
            });
        }

        private static void ApplyOneDecoded()
        {
            if (!decoded.TryDequeue(out Decoded d)) return;
            NetworkManager nm = Net;
            // A result that arrives after the session stopped is discarded.
            if (nm == null) return;

            // The host relays what it decoded: a client only ever sends its
            // own suit, so nobody else is going to deliver it.
            if (nm.IsServer)
            {
                // The host caches every decoded suit, replacing the owner's previous one, so it
                // can replay it to later joiners.
                cache[d.ClientId] = d.Blob;
                foreach (ulong id in moddedClients)
                {
                    // Skips the suit's owner and the host itself.
                    if (id == d.ClientId || id == nm.LocalClientId) continue;
                    Enqueue(id, d.ClientId, d.Blob);
                }
            }

            // The local player's own suit is never applied as a remote one.
            if (d.ClientId == nm.LocalClientId) return;

            latest[d.ClientId] = d;
            TryApply(d.ClientId);
        }

        /// <summary>
        /// Applies a remote's decoded planes to their suit, once that suit
        /// exists. The player may not be spawned yet on the first pass, in
        /// which case the planes stay queued and this is retried every time
        /// new paint arrives and every 60 frames.
        /// </summary>
        private static void TryApply(ulong clientId)
        {
            if (!latest.TryGetValue(clientId, out Decoded d)) return;

            PlayerControllerB player = FindPlayer(clientId);
            if (player == null) return; // not spawned yet

            // The RemotePaint is created on the first apply attempt that finds the player, and it
            // is reused for later suits from the same client.
            if (!remotes.TryGetValue(clientId, out RemotePaint rp))
                remotes[clientId] = rp = new RemotePaint(clientId);

            try
            {
                rp.Apply(player, d.Planes, d.Size);
                // Removed only on success, so a failed apply is tried again on the next pass.
                latest.Remove(clientId);
                Plugin.Log.LogInfo($"[MC net] Applied {player.playerUsername}'s paint ({d.Size}px).");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"[MC net] Failed to apply {player.playerUsername}'s paint: {e.Message}");
            }
        }

        /// <summary>
        /// Reused so that each pass does not allocate a new list.
        /// </summary>
        private static readonly List<ulong> scratchIds = new List<ulong>();

        private static void TickRemotes()
        {
            if (latest.Count > 0)
            {
                scratchIds.Clear();
                // The keys are copied first because TryApply removes entries from latest while the
                // loop runs.
                scratchIds.AddRange(latest.Keys);
                for (int i = 0; i < scratchIds.Count; i++) TryApply(scratchIds[i]);
            }

            if (remotes.Count == 0) return;

            // Every 60 frames, each applied remote gets upkeep against its current player object.
            // Failures are logged per remote and do not stop the loop.
            foreach (var kv in remotes)
            {
                PlayerControllerB player = FindPlayer(kv.Key);
                if (player == null) continue;
                try { kv.Value.Tick(player); }
                catch (System.Exception e) { Plugin.Log.LogWarning($"[MC net] Remote upkeep failed: {e.Message}"); }
            }
        }

        private static PlayerControllerB FindPlayer(ulong clientId)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return null;

            // The first slot with a matching actualClientId decides the result. If that player is
            // neither controlled nor dead, the result is null and no further slots are checked.
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (player == null) continue;
                if (player.actualClientId != clientId) continue;
                return player.isPlayerControlled || player.isPlayerDead ? player : null;
            }
            return null;
        }
    }
}
