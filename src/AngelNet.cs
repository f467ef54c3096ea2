/*
 * Carries an Angel's state, effects, item events, hits and break-free requests between the host
 * and clients as named custom messages. The host applies a change locally, then broadcasts State,
 * Fx or Item messages. Clients accept those only from the server client id, and a receiver that is
 * itself the server skips them. Clients send Hit and Free requests to the host, which finds the
 * Angel by network object id and acts on it. Handlers exist only after Register has been called on
 * the messaging manager.
 */
using System;
using System.IO;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LanternPeddler
{
    /// <summary>
    /// Hittable collider for an Angel. On the host it applies the hit directly, naming the
    /// attacker's username. Elsewhere it forwards a Hit request to the host. It returns true in
    /// every case, even when Owner is null.
    /// </summary>
    internal class AngelHitBox : MonoBehaviour, IHittable
    {
        /// <summary>
        /// When null, hits are swallowed with no effect.
        /// </summary>
        internal Angel Owner;

        bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit,
            bool playHitSFX, int hitID)
        {
            if (Owner == null)
                return true;

            if (Owner.IsServer)
                Owner.Struck("hit by " + (playerWhoHit != null ? playerWhoHit.playerUsername : "something"));
            else
                AngelNet.Hit(Owner);

            return true;
        }
    }

    internal static class AngelNet
    {
        const string MsgState = "LP_Angel";
        const string MsgFx = "LP_AngelFx";
        const string MsgHit = "LP_AngelHit";
        const string MsgFree = "LP_AngelFree";
        const string MsgItem = "LP_AngelItem";

        internal static void Register(CustomMessagingManager m)
        {
            m.RegisterNamedMessageHandler(MsgState, OnState);
            m.RegisterNamedMessageHandler(MsgFx, OnFx);
            m.RegisterNamedMessageHandler(MsgHit, OnHit);
            m.RegisterNamedMessageHandler(MsgFree, OnFree);
            m.RegisterNamedMessageHandler(MsgItem, OnItem);
        }

        /// <summary>
        /// False when no NetworkManager exists, so the host-only handlers drop every message in
        /// that case.
        /// </summary>
        static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        
        /// <summary>
        /// The write order must match OnState's reads exactly: id, state byte, target int, outcome
        /// sbyte, loose bool, elapsed float, aggro byte. Aggro is clamped to one byte, so 300 is
        /// sent as 255 and -5 as 0.
        /// </summary>
        internal static void State(Angel a)
        {
            Net.ToAll(MsgState, (BinaryWriter w) =>
            {
                w.Write(a.NetworkObjectId);
                w.Write((byte)a.State);
                w.Write(a.Target);
                w.Write((sbyte)a.Outcome);
                w.Write(a.Loose);
                w.Write(a.Elapsed);
                w.Write((byte)Mathf.Clamp(a.Aggro, 0, 255));
            });
        }

        /// <summary>
        /// The effect is applied locally before broadcasting. Receivers that are the server ignore
        /// the message, so the host does not run the effect twice.
        /// </summary>
        internal static void Fx(Angel a, int fx, int arg)
        {
            a.OnFx(fx, arg);
            Net.ToAll(MsgFx, (BinaryWriter w) => { w.Write(a.NetworkObjectId); w.Write(fx); w.Write(arg); });
        }
        
        /// <summary>
        /// Kind travels as a single byte and the position as three floats. OnItem reads them back
        /// in this same order.
        /// </summary>
        internal static void Item(Angel a, int kind, ulong item, Vector3 at)
        {
            a.OnItem(kind, item, at);
            Net.ToAll(MsgItem, (BinaryWriter w) =>
            {
                w.Write(a.NetworkObjectId);
                w.Write((byte)kind);
                w.Write(item);
                w.Write(at.x);
                w.Write(at.y);
                w.Write(at.z);
            });
        }

        /// <summary>
        /// Every field is read before the Angel null check, so the payload is fully consumed even
        /// when the id is not spawned here.
        /// </summary>
        static void OnItem(ulong sender, FastBufferReader r)
        {
            try
            {
                if (sender != NetworkManager.ServerClientId)
                    return; // host-only

                BinaryReader rd = Net.Read(r);
                if (rd == null)
                    return;

                Angel a = Find(rd.ReadUInt64());
                int kind = rd.ReadByte();
                ulong item = rd.ReadUInt64();
                Vector3 at = new Vector3(rd.ReadSingle(), rd.ReadSingle(), rd.ReadSingle());

                if (a != null && !a.IsServer)
                    a.OnItem(kind, item, at);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Angel item message failed: " + e.Message); }
        }

        /// <summary>
        /// Sent only to the server client id. The host applies Struck in OnHit.
        /// </summary>
        internal static void Hit(Angel a)
        {
            Net.Send(MsgHit, NetworkManager.ServerClientId, (BinaryWriter w) => w.Write(a.NetworkObjectId));
        }

        internal static void Free(Angel a)
        {
            // Index of the local player in allPlayerScripts, or -1 if not found. The host breaks
            // free at once. A client sends the Angel id and this index for the host to check.
            int me = Array.IndexOf(StartOfRound.Instance.allPlayerScripts, Peddler.Local);
            if (IsHost)
                a.TryBreakFree(me);
            else
                Net.Send(MsgFree, NetworkManager.ServerClientId, (BinaryWriter w) => { w.Write(a.NetworkObjectId); w.Write(me); });
        }

        /// <summary>
        /// Returns null when networking is not running, the id is not among spawned objects, or the
        /// object has no Angel component.
        /// </summary>
        static Angel Find(ulong id)
        {
            NetworkManager m = NetworkManager.Singleton;
            NetworkObject obj;
            if (m == null || m.SpawnManager == null || !m.SpawnManager.SpawnedObjects.TryGetValue(id, out obj) || obj == null)
                return null;
            return obj.gameObject.GetComponent<Angel>();
        }
        
        static void OnState(ulong sender, FastBufferReader r)
        {
            try
            {
                if (sender != NetworkManager.ServerClientId)
                    return;

                BinaryReader rd = Net.Read(r);
                if (rd == null)
                    return;

                Angel a = Find(rd.ReadUInt64());

                int st = rd.ReadByte();
                int tgt = rd.ReadInt32();
                int outcome = rd.ReadSByte();
                bool loose = rd.ReadBoolean();
                float el = rd.ReadSingle();
                // The aggro byte is optional: if the payload ends after elapsed, aggro defaults to
                // 0, so a message without it still parses.
                int aggro = rd.BaseStream.Position < rd.BaseStream.Length ? rd.ReadByte() : 0;

                // The host already holds the authoritative state and skips its own broadcast.
                if (a != null && !a.IsServer)
                {
                    a.SetSynced(st, tgt, outcome, loose, el);
                    a.Aggro = aggro;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Angel state message failed: " + e.Message); }
        }

        static void OnFx(ulong sender, FastBufferReader r)
        {
            try
            {
                if (sender != NetworkManager.ServerClientId)
                    return; // effects come from the host, sent to all

                BinaryReader rd = Net.Read(r);
                if (rd == null)
                    return;

                Angel a = Find(rd.ReadUInt64());
                int fx = rd.ReadInt32();
                int arg = rd.ReadInt32();

                if (a != null && !a.IsServer)
                    a.OnFx(fx, arg);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Angel fx message failed: " + e.Message); }
        }

        static void OnHit(ulong sender, FastBufferReader r)
        {
            try
            {
                // Only the host acts on hit requests, and the sender is not checked here.
                if (!IsHost)
                    return;

                BinaryReader rd = Net.Read(r);
                if (rd == null)
                    return;

                Angel a = Find(rd.ReadUInt64());
                if (a != null)
                    a.Struck("hit by a crewmate");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Angel hit message failed: " + e.Message); }
        }

        static void OnFree(ulong sender, FastBufferReader r)
        {
            try
            {
                if (!IsHost)
                    return;

                BinaryReader rd = Net.Read(r);
                if (rd == null)
                    return;

                Angel a = Find(rd.ReadUInt64());
                int who = rd.ReadInt32();
                PlayerControllerB p = Angel.Player(who);
                // The index must resolve to a player whose client id equals the sender's, so a
                // client can only free its own player.
                if (a != null && p != null && p.actualClientId == sender)
                    a.TryBreakFree(who);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Angel free message failed: " + e.Message); }
        }

    }
}
