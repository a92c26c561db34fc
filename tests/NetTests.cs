/*
 * Lobby sync. The sync test runs the plug-in here as the host against a second run of the example
 * host as a client, over loopback. The rules test talks to the plug-in's host through a raw client
 * of the networking stand-in in this process, sending hand-made hellos and chunks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace MechaChameleon.Tests
{
    public class NetTests
    {
        /// <summary>
        /// Binding to port 0 lets the operating system choose an unused loopback port; the listener
        /// is stopped at once so that the host started next can bind the same number.
        /// </summary>
        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Compares only red, green and blue of the texel where the screen centre meets that
        /// player's chest, so alpha never decides a match.
        /// </summary>
        private static bool Wears(Game g, PlayerControllerB p, Color32 c)
        {
            Color32 t = g.ChestTexel(p);
            return t.r == c.r && t.g == c.g && t.b == c.b;
        }

        /// <summary>
        /// The host runs in this process and the client is a second dotnet process of the same
        /// assembly, in a "client" subfolder with its own 256-pixel config. The client's scripted
        /// input waits 30 frames, opens the editor with F6, clicks the fill button, closes with F6,
        /// then waits 240 frames and quits. The host must show the fill on slot 1's chest, and once
        /// the client exits that body must return to the ScavengerSuit material.
        /// </summary>
        [Fact]
        public void ASuitFilledOnAClientIsWornOnTheHostUntilTheClientLeaves()
        {
            int port = FreePort();
            using var g = new Game("", "--host", port.ToString());
            string clientConfig = Path.Combine(g.Dir, "client", "BepInEx", "config");
            Directory.CreateDirectory(clientConfig);
            File.WriteAllText(Path.Combine(clientConfig, Plugin.Guid + ".cfg"), "[Paint]\nTextureSize = 256\n");
            var clientLog = new StringBuilder();
            var start = new ProcessStartInfo("dotnet", $"\"{typeof(Program).Assembly.Location}\" --dir \"{Path.Combine(g.Dir, "client")}\" --join 127.0.0.1:{port}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using Process client = Process.Start(start);
            // Output lines arrive on a reader thread, so every append holds the builder's lock,
            // and so does the read at the end of the test.
            client.OutputDataReceived += (s, e) => { lock (clientLog) clientLog.AppendLine(e.Data); };
            client.BeginOutputReadLine();
            // The whole script is written before standard input is closed, and the client reads it
            // line by line as its frames run; the closing "quit" ends the process so WaitForExit
            // can return.
            client.StandardInput.Write($"wait 30\nkey F6\nwait 25\n{Game.FillButton}\nclick left\nkey F6\nwait 240\nquit\n");
            client.StandardInput.Close();

            // The client takes slot 1 of the host's round. Its fill is the default brush colour
            // (255, 0, 122) that the play tests also expect, and up to 1500 host frames are
            // allowed for the transfer.
            PlayerControllerB remote = StartOfRound.Instance.allPlayerScripts[1];
            var fill = new Color32(255, 0, 122, 255);
            Assert.True(g.Until(() => Wears(g, remote, fill), 1500), "The client's fill never arrived. Client log:\n" + clientLog);
            Assert.Contains("Applied Player 1's paint", g.Log);

            Assert.True(client.WaitForExit(30000));
            lock (clientLog) Assert.Contains("Applied Player 0's paint", clientLog.ToString());
            // Once the client has gone, the host is expected to take the painted material off slot
            // 1 within 120 frames.
            Assert.True(g.Until(() => remote.thisPlayerModel.sharedMaterial.name == "ScavengerSuit", 120));
        }

        [Fact]
        public void TheHostAnswersItsProtocolAndKeepsOnlyWellFormedTransfers()
        {
            int port = FreePort();
            using var g = new Game("", "--host", port.ToString());
            NetworkManager raw = new GameObject("RawClient").AddComponent<NetworkManager>();
            Assert.True(raw.StartClient("127.0.0.1", port));
            int hellos = 0;
            var replayed = new List<byte[]>();
            // Counts every hello the host sends back, and keeps each data payload whole so that
            // its header and body can be taken apart below.
            raw.CustomMessagingManager.RegisterNamedMessageHandler("MC_Hello", (id, r) => hellos++);
            raw.CustomMessagingManager.RegisterNamedMessageHandler("MC_Data", (id, r) =>
            {
                var bytes = new byte[r.Length];
                r.ReadBytesSafe(ref bytes, r.Length);
                replayed.Add(bytes);
            });
            Assert.True(g.Until(() => raw.IsConnectedClient, 60));

            // A 9000-byte buffer holds the 22-byte chunk header plus a full 8192-byte body. The
            // three frames run after each send let the host handle the message before the next one
            // goes.
            void Send(string name, Action<FastBufferWriter> write)
            {
                using var w = new FastBufferWriter(9000, Allocator.Temp);
                write(w);
                raw.CustomMessagingManager.SendNamedMessage(name, NetworkManager.ServerClientId, w);
                g.Run("wait 3");
            }
            // Header layout: owner as ulong (8 bytes), blob id as uint (4), total as int (4),
            // index, count and length as ushorts (2 each), 22 bytes in all, then length bytes of
            // the blob from offset. The owner is written as 99, yet the assertions below expect
            // Player 1, the raw client's slot, to be painted.
            void Chunk(uint blobId, int total, ushort index, ushort count, byte[] blob, int offset, int length) => Send("MC_Data", w =>
            {
                w.WriteValueSafe(99UL);
                w.WriteValueSafe(blobId);
                w.WriteValueSafe(total);
                w.WriteValueSafe(index);
                w.WriteValueSafe(count);
                w.WriteValueSafe((ushort)length);
                w.WriteBytesSafe(blob, length, offset);
            });

            // Across these two hellos only one answer arrives (checked below), and the version-2
            // hello shows up only in the host's log.
            Send("MC_Hello", w => w.WriteValueSafe((byte)2));
            Assert.True(g.Until(() => g.Log.Contains("runs protocol 2"), 60));
            Send("MC_Hello", w => w.WriteValueSafe((byte)1));
            Assert.True(g.Until(() => replayed.Count > 0, 60));
            Assert.Equal(1, hellos);
            // The host replays its own cached suit: one chunk under owner 0.
            byte[] chunk = Assert.Single(replayed);
            // Bytes 0 to 7 of the replayed chunk are the owner, 0 for the host; the compressed
            // body starts at byte 22, after the header.
            Assert.Equal(0UL, BitConverter.ToUInt64(chunk, 0));
            Assert.True(PaintCodec.Decompress(chunk.Skip(22).ToArray(), out byte[] hostPlanes, out int hostSide));
            Assert.Equal(ShipScene.SuitColour.r, hostPlanes[0]);

            var random = new System.Random(7);
            // Five planes of 64 × 64 = 4096 bytes each, 20480 bytes of random data, barely shrink
            // when compressed. The size must come to 16385 through 24576 bytes, three 8192-byte
            // chunks with a short last one, so last = total − 16384.
            var planes = new byte[64 * 64 * 5];
            random.NextBytes(planes);
            byte[] blob = PaintCodec.Compress(planes, 64);
            int total = blob.Length;
            Assert.InRange(total, 2 * 8192 + 1, 3 * 8192);
            int last = total - 2 * 8192;
            // The suit's own mask carries occlusion and detail that the painted mask keeps.
            var baseMask = new Color32(0, 200, 40, 80);
            // Slot 1's mask is filled with baseMask before any transfer, so that the later resend
            // can show its green and blue surviving.
            var suitMask = (Texture2D)StartOfRound.Instance.allPlayerScripts[1].thisPlayerModel.sharedMaterial.GetTexture("_MaskMap");
            suitMask.SetPixels32(Enumerable.Repeat(baseMask, 64 * 64).ToArray());

            // A claim over the size limit and an index past the count are dropped unread.
            Chunk(1, 5 * 1024 * 1024, 0, 1, blob, 0, 10);
            // 5 × 1024 × 1024 is 5,242,880 bytes. Indexes run from 0 to count − 1, so index 3 of
            // count 3 is one past the end.
            Chunk(2, 40000, 3, 3, blob, 0, 100);
            // A newer blob id restarts the transfer, and a repeated chunk counts once.
            Chunk(3, total, 0, 3, new byte[total], 0, 8192);
            // Blob 4 replaces the zero-filled start of blob 3, and its chunk 0 is sent twice; only
            // three distinct chunks, 0, 1 and 2, complete it.
            Chunk(4, total, 0, 3, blob, 0, 8192);
            Chunk(4, total, 0, 3, blob, 0, 8192);
            Chunk(4, total, 1, 3, blob, 8192, 8192);
            Chunk(4, total, 2, 3, blob, 16384, last);
            Assert.True(g.Until(() => g.Log.Contains("Applied Player 1's paint"), 120));
            Assert.DoesNotContain("Malformed", g.Log);
            Assert.DoesNotContain("Rejected", g.Log);
            // Exactly one applied line means the duplicate chunk did not trigger a second apply.
            Assert.Single(g.Log.Split('\n'), l => l.Contains("Applied Player 1's paint (64px)"));
            PlayerControllerB owner = StartOfRound.Instance.allPlayerScripts[1];
            Material worn = owner.thisPlayerModel.sharedMaterial;
            Color32 first = ((Texture2D)worn.GetTexture("_BaseColorMap")).GetPixels32()[0];
            // The planes are stored one after another, 4096 bytes apart, so pixel 0's red, green
            // and blue come from bytes 0, 4096 and 8192.
            Assert.Equal((planes[0], planes[4096], planes[8192]), (first.r, first.g, first.b));
            // The LOD2 renderer is expected to share the very same material instance, not a copy.
            Assert.Same(worn, owner.thisPlayerModelLOD2.sharedMaterial);
            // A corpse that appears later wears the suit too.
            var corpse = new GameObject("Corpse").AddComponent<DeadBodyInfo>();
            // The corpse starts out wearing slot 2's material and becomes slot 1's only once it is
            // assigned as slot 1's dead body.
            var corpseBody = corpse.gameObject.AddComponent<SkinnedMeshRenderer>();
            corpseBody.sharedMaterial = StartOfRound.Instance.allPlayerScripts[2].thisPlayerModel.sharedMaterial;
            owner.deadBody = corpse;
            Assert.True(g.Until(() => corpseBody.sharedMaterial == worn, 120));

            // A suit sent again at another size still keeps the base mask.
            byte[] small = PaintCodec.Compress(new byte[32 * 32 * 5], 32);
            // 32 × 32 × 5 = 5120 zero bytes compress small enough to travel as a single chunk of
            // count 1.
            Chunk(5, small.Length, 0, 1, small, 0, small.Length);
            Assert.True(g.Until(() => g.Log.Contains("Applied Player 1's paint (32px)"), 120));
            Color32 mask = ((Texture2D)worn.GetTexture("_MaskMap")).GetPixels32()[0];
            // Only green and blue are compared; the resent suit is smaller than before, and the
            // mask's base channels are still expected to keep 200 and 40.
            Assert.Equal((baseMask.g, baseMask.b), (mask.g, mask.b));

            // A client joining later is sent the host's suit and client 1's from the host's cache.
            NetworkManager late = new GameObject("LateClient").AddComponent<NetworkManager>();
            // The late client reads only the leading owner ulong of each chunk. After one
            // version-1 hello it must receive chunks for both owner 0 and owner 1 within 300
            // frames.
            Assert.True(late.StartClient("127.0.0.1", port));
            var owners = new HashSet<ulong>();
            late.CustomMessagingManager.RegisterNamedMessageHandler("MC_Data", (id, r) =>
            {
                r.ReadValueSafe(out ulong o);
                owners.Add(o);
            });
            Assert.True(g.Until(() => late.IsConnectedClient, 60));
            using (var hello = new FastBufferWriter(8, Allocator.Temp))
            {
                hello.WriteValueSafe((byte)1);
                late.CustomMessagingManager.SendNamedMessage("MC_Hello", NetworkManager.ServerClientId, hello);
            }
            Assert.True(g.Until(() => owners.SetEquals(new ulong[] { 0, 1 }), 300));

            // With SyncPaint off the host stops answering and applying.
            Plugin.NetSync.Value = false;
            // With SyncPaint off, a hello and a complete blob-6 transfer follow; after 60 frames
            // the hello count is still 1 and the only 64px applied line is the earlier one.
            g.Run("wait 2");
            Send("MC_Hello", w => w.WriteValueSafe((byte)1));
            Chunk(6, total, 0, 3, blob, 0, 8192);
            Chunk(6, total, 1, 3, blob, 8192, 8192);
            Chunk(6, total, 2, 3, blob, 16384, last);
            g.Run("wait 60");
            Assert.Equal(1, hellos);
            Assert.Single(g.Log.Split('\n'), l => l.Contains("Applied Player 1's paint (64px)"));
        }
    }
}
