/*
 * Carries peddler, choir and related calls between host and clients over Unity.Netcode named
 * messages. A request made on the host runs at once under the host's own client id. On a client,
 * the arguments are sent to the server, whose handler takes the sender id from Netcode and calls
 * the same method. The host then applies each result locally and repeats it through ToAll, and
 * clients accept those messages only from the server. Send frames every body with a length prefix
 * that Read checks. Tick must run before anything is received.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LanternPeddler
{
    // The peddler's calls, carried by Unity.Netcode's named messages.
    internal static class Net
    {
        /// <summary>
        /// Names of the named messages; both ends must register and send under the same string, and
        /// each trailing note gives the order the body is written and read in.
        /// </summary>
        private const string MsgBuy = "LP_Buy";     // body: objectId, offer index
        private const string MsgHit = "LP_Hit";     // body: objectId
        private const string MsgFx = "LP_Fx";       // body: objectId, effect kind
        private const string MsgStock = "LP_Stock"; // body: objectId, offer index, new counter
        private const string MsgTip = "LP_Tip";     // body: header, text
        private const string MsgGild = "LP_Gild";   // body: grabbable network object id

        /// <summary>
        /// Effect kinds, written as the int in an LP_Fx body and passed straight to Peddler.OnFx on
        /// each end.
        /// </summary>
        internal const int FxBuy = 1;
        internal const int FxLeave = 2;
        internal const int FxNo = 3;
        internal const int FxGive = 4;
        internal const int FxSwing = 5;
        internal const int FxHurt = 6;
        internal const int FxDie = 7;
        private const string MsgGive = "LP_Give";   // body: objectId, fake
        private const string MsgBack = "LP_Back";   // body: objectId (hand it back)
        private const string MsgHand = "LP_Hand";   // body: objectId, client, real, fake
        private const string MsgRoll = "LP_Roll";   // body: objectId, seed
        private const string MsgSync = "LP_Sync";   // body: objectId (a client asking what the host knows)
        private const string MsgTake = "LP_Take";   // body: who, slot, item id
        private const string MsgTook = "LP_Took";   // body: who, slot, item id
        private const string MsgChoir = "LP_Choir"; // body: objectId, state, level, silenced, target
        private const string MsgChoirFx = "LP_ChoirFx"; // body: objectId, effect, argument
        private const string MsgChoirHit = "LP_ChoirHit"; // body: objectId, head
        private const string MsgRekindle = "LP_Rekindle"; // body: objectId of the remains
        private const string MsgRise = "LP_Rise";   // body: x, y, z
        private const string MsgHelm = "LP_Helm";   // body: objectId (the helm was lit)

        /// <summary>
        /// The messaging manager the handlers were last registered on, or null once the network has
        /// stopped, so a later session registers afresh.
        /// </summary>
        static CustomMessagingManager _registered;

        // Registers the handlers once per messaging manager; called repeatedly, it does nothing until the
        // manager changes.
        internal static void Tick()
        {
            // When there is no manager, or it is not listening, the cache is cleared so the next
            // live manager is treated as new.
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || net.CustomMessagingManager == null || !net.IsListening)
            {
                _registered = null;
                return;
            }
            // Same manager instance as last time: the handlers are already in place, so nothing is
            // registered twice.
            if (ReferenceEquals(_registered, net.CustomMessagingManager))
            {
                return;
            }
            _registered = net.CustomMessagingManager;

            _registered.RegisterNamedMessageHandler(MsgBuy, OnBuy);
            _registered.RegisterNamedMessageHandler(MsgHit, OnHit);
            _registered.RegisterNamedMessageHandler(MsgFx, OnFx);
            _registered.RegisterNamedMessageHandler(MsgStock, OnStock);
            _registered.RegisterNamedMessageHandler(MsgTip, OnTip);
            _registered.RegisterNamedMessageHandler(MsgGild, OnGild);
            _registered.RegisterNamedMessageHandler(MsgGive, OnGive);
            _registered.RegisterNamedMessageHandler(MsgBack, OnBack);
            _registered.RegisterNamedMessageHandler(MsgHand, OnHand);
            _registered.RegisterNamedMessageHandler(MsgRoll, OnRoll);
            _registered.RegisterNamedMessageHandler(MsgSync, OnSync);
            _registered.RegisterNamedMessageHandler(MsgRekindle, OnRekindle);
            _registered.RegisterNamedMessageHandler(MsgRise, OnRise);
            _registered.RegisterNamedMessageHandler(MsgHelm, OnHelm);
            _registered.RegisterNamedMessageHandler(MsgTake, OnTake);
            _registered.RegisterNamedMessageHandler(MsgTook, OnTook);
            _registered.RegisterNamedMessageHandler(MsgChoir, OnChoir);
            _registered.RegisterNamedMessageHandler(MsgChoirFx, OnChoirFx);
            _registered.RegisterNamedMessageHandler(MsgChoirHit, OnChoirHit);
            // AngelNet registers its own handlers on the same manager, so it follows the same
            // once-per-manager rule.
            AngelNet.Register(_registered);
        }

        /// <summary>
        /// True on the host, since it runs the server; false when there is no NetworkManager at
        /// all.
        /// </summary>
        static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        /// <summary>
        /// The local client id, or 0 when there is no NetworkManager.
        /// </summary>
        internal static ulong Me => NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : 0;

        /// <summary>
        /// On the host, the purchase is delivered at once under its own id. A client sends the
        /// peddler's object id and the offer index, 12 bytes of body, and OnBuy delivers it under
        /// that client's id.
        /// </summary>
        internal static void SendBuy(Peddler p, int offer)
        {
            if (IsHost)
            {
                p.Deliver(offer, Me);
            }
            else
            {
                Send(MsgBuy, NetworkManager.ServerClientId, c => { c.Write(p.NetworkObjectId); c.Write(offer); });
            }
        }

        /// <summary>
        /// A give goes straight to Peddler.Receive on the host. A client sends it as a message, and
        /// OnGive passes the sender id along.
        /// </summary>
        internal static void SendGive(Peddler p, bool fake)
        {
            if (IsHost)
            {
                p.Receive(Me, fake);
            }
            else
            {
                Send(MsgGive, NetworkManager.ServerClientId, c => { c.Write(p.NetworkObjectId); c.Write(fake); });
            }
        }

        /// <summary>
        /// Broadcast only; the host's own Choir is not set here. State and Silenced are cast to a
        /// single byte each, so they must lie in 0 to 255 to arrive unchanged.
        /// </summary>
        internal static void SendChoirState(Choir c)
        {
            ToAll(MsgChoir, w =>
            {
                w.Write(c.NetworkObjectId);
                w.Write((byte)c.State);
                w.Write(c.Level);
                w.Write((byte)c.Silenced);
                w.Write(c.Target);
            });
        }

        /// <summary>
        /// The effect is played locally first. ToAll then repeats it only when this end is the
        /// host, so on a client it stays local.
        /// </summary>
        internal static void SendChoirFx(Choir c, int fx, int arg)
        {
            c.OnFx(fx, arg);
            ToAll(MsgChoirFx, w =>
            {
                w.Write(c.NetworkObjectId);
                w.Write(fx);
                w.Write(arg);
            });
        }

        // A hit on one of the heads, sent to the host, which is the only one that acts on it (Choir.HitHead).
        internal static void SendChoirHit(Choir c, int head)
        {
            // A hit is always sent as a message, even from the host, and OnChoirHit acts only
            // where IsHost is true.
            Send(MsgChoirHit, NetworkManager.ServerClientId, w =>
            {
                w.Write(c.NetworkObjectId);
                w.Write(head);
            });
        }

        /// <summary>
        /// Looks the id up among spawned network objects and returns its Choir, or null when the id
        /// is unknown, the object is gone or it has no Choir.
        /// </summary>
        static Choir FindChoir(ulong id)
        {
            NetworkManager net = NetworkManager.Singleton;
            return net != null && net.SpawnManager != null && net.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject o) && o != null
                ? o.GetComponent<Choir>()
                : null;
        }

        static void OnChoir(ulong sender, FastBufferReader r)
        {
            try
            {
                // State comes only from the server; the same message from any other sender is
                // dropped.
                if (sender != NetworkManager.ServerClientId)
                {
                    return;
                }
                using BinaryReader br = Read(r);
                // Read returns null for a bad length prefix, and such a message is ignored without
                // logging.
                if (br == null)
                {
                    return;
                }
                // All fields are read before the null check, so an unknown choir still consumes
                // the whole body without throwing.
                Choir c = FindChoir(br.ReadUInt64());
                int state = br.ReadByte();
                float level = br.ReadSingle();
                int silenced = br.ReadByte();
                int target = br.ReadInt32();
                if (c != null)
                {
                    // Both byte fields come back widened to int here.
                    c.SetState(state, level, silenced, target);
                }
            }
            catch (Exception e)
            {
                // A short body makes the reader throw EndOfStreamException, and it is caught here
                // and logged as a warning, as in every handler below.
                Plugin.Log.LogWarning("Choir state message failed: " + e.Message);
            }
        }

        static void OnChoirFx(ulong sender, FastBufferReader r)
        {
            try
            {
                // Only the server may trigger choir effects on a client.
                if (sender != NetworkManager.ServerClientId)
                {
                    return;
                }
                using BinaryReader br = Read(r);
                if (br == null)
                {
                    return;
                }
                Choir c = FindChoir(br.ReadUInt64());
                int fx = br.ReadInt32(), arg = br.ReadInt32();
                if (c != null)
                {
                    c.OnFx(fx, arg);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Choir fx message failed: " + e.Message);
            }
        }

        static void OnChoirHit(ulong sender, FastBufferReader r)
        {
            try
            {
                // A client's word that a swing landed, and the head it came down on (see Choir.HitHead).
                if (!IsHost)
                {
                    return;
                }
                using BinaryReader br = Read(r);
                if (br == null)
                {
                    return;
                }
                Choir c = FindChoir(br.ReadUInt64());
                int head = br.ReadInt32();
                if (c != null)
                {
                    c.HitHead(head);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Choir hit message failed: " + e.Message);
            }
        }

        /// <summary>
        /// The host takes directly, with its own id as the asker. A client sends who, slot and item
        /// id, 16 bytes, to the server.
        /// </summary>
        internal static void SendTake(int who, int slot, ulong id)
        {
            if (IsHost)
            {
                Wallet.ServerTake(Me, who, slot, id);
            }
            else
            {
                Send(MsgTake, NetworkManager.ServerClientId, c => { c.Write(who); c.Write(slot); c.Write(id); });
            }
        }

        internal static void SendTook(int who, int slot, ulong id)
        {
            // Broadcast of a completed take. Wallet.ClientTook is not called locally here, so the
            // host applies its own side elsewhere.
            ToAll(MsgTook, c => { c.Write(who); c.Write(slot); c.Write(id); });
        }

        static void OnTake(ulong sender, FastBufferReader r)
        {
            try
            {
                // Only the host resolves takes.
                if (!IsHost)
                {
                    return;
                }
                using BinaryReader br = Read(r);
                if (br == null)
                {
                    return;
                }
                int who = br.ReadInt32(), slot = br.ReadInt32();
                ulong id = br.ReadUInt64();
                // The sender is passed along as who is asking, never taken from the message.
                Wallet.ServerTake(sender, who, slot, id);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Take message failed: " + e.Message);
            }
        }

        static void OnTook(ulong sender, FastBufferReader r)
        {
            try
            {
                // Only a take confirmed by the server is applied.
                if (sender != NetworkManager.ServerClientId)
                {
                    return;
                }
                using BinaryReader br = Read(r);
                if (br == null)
                {
                    return;
                }
                int who = br.ReadInt32(), slot = br.ReadInt32();
                ulong id = br.ReadUInt64();
                Wallet.ClientTook(who, slot, id);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Took message failed: " + e.Message);
            }
        }

        /// <summary>
        /// On the host, the item is handed back at once; a client asks the server, and OnBack uses
        /// the sender id as the one to give back to.
        /// </summary>
        internal static void SendBack(Peddler p)
        {
            if (IsHost)
            {
                p.GiveBack(Me);
            }
            else
            {
                Send(MsgBack, NetworkManager.ServerClientId, c => c.Write(p.NetworkObjectId));
            }
        }

        /// <summary>
        /// Sets the hand locally, then, on the host only, broadcasts the same four fields in the
        /// order OnHand reads them.
        /// </summary>
        internal static void SendHand(Peddler p, ulong client, int real, int fake)
        {
            p.SetHand(client, real, fake);
            ToAll(MsgHand, c =>
            {
                c.Write(p.NetworkObjectId);
                c.Write(client);
                c.Write(real);
                c.Write(fake);
            });
        }

        /// <summary>
        /// Applies the roll locally, then, on the host only, tells every other client.
        /// </summary>
        internal static void SendRoll(Peddler p, int roll)
        {
            p.SetRoll(roll);
            ToAll(MsgRoll, c =>
            {
                c.Write(p.NetworkObjectId);
                c.Write(roll);
            });
        }

        // A client asks the host for the whole state of a peddler.
        internal static void SendSyncRequest(Peddler p)
        {
            // The host already holds the state, and a null peddler has no id to ask about.
            if (IsHost || p == null)
            {
                return;
            }
            Send(MsgSync, NetworkManager.ServerClientId, c => c.Write(p.NetworkObjectId));
        }

        static void OnSync(ulong sender, FastBufferReader r)
        {
            try
            {
                // Only the host answers sync requests.
                if (!IsHost)
                {
                    return;
                }
                using BinaryReader br = Read(r);
                if (br == null)
                {
                    return;
                }
                Peddler p = Find(br.ReadUInt64());
                if (p == null)
                {
                    return;
                }
                // Everything the host knows, told back to the one client that asked: roll, stock, then hands.
                ulong id = p.NetworkObjectId;
                int roll = p.Roll;
                // ReliableSequenced delivery keeps this order at the asking client: roll first,
                // then each offer's stock by index, then every hand.
                Send(MsgRoll, sender, c => { c.Write(id); c.Write(roll); });
                List<Offer> offers = p.Offers;
                for (int i = 0; i < offers.Count; i++)
                {
                    // The index and stock are copied per pass. For offers with stock 3 and 0, two
                    // LP_Stock messages carry (0, 3) and (1, 0).
                    int idx = i, stock = offers[i].Stock;
                    Send(MsgStock, sender, c => { c.Write(id); c.Write(idx); c.Write(stock); });
                }
                foreach (KeyValuePair<ulong, int[]> hand in p.Hands)
                {
                    ulong client = hand.Key;
                    // Each hand entry is an int array holding the real count at index 0 and the
                    // fake count at index 1, matching the LP_Hand body order.
                    int real = hand.Value[0], fake = hand.Value[1];
                    Send(MsgHand, sender, c => { c.Write(id); c.Write(client); c.Write(real); c.Write(fake); });
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Peddler sync failed: " + e.Message);
            }
        }

        internal static void SendRekindle(PeddlerRemains body)
        {
            // The host starts the rekindle at once. A client sends the remains' object id, which
            // OnRekindle resolves.
            if (IsHost)
            {
                Rekindle.Begin(body);
                return;
            }
            Send(MsgRekindle, NetworkManager.ServerClientId, c => c.Write(body.NetworkObjectId));
        }

        internal static void SendRise(Vector3 at)
        {
            // The effect plays locally, and ToAll repeats it only from the host.
            Rekindle.Effect(at);
            ToAll(MsgRise, c =>
            {
                // Three floats, 12 bytes, read back as x, y, z in the same order by OnRise.
                c.Write(at.x);
                c.Write(at.y);
                c.Write(at.z);
            });
        }

        static void OnRise(ulong sender, FastBufferReader r)
        {
            try
            {
                // Only the server may start the rise effect on a client.
                if (sender != NetworkManager.ServerClientId)
                {
                    return;
                }
                using BinaryReader br = Read(r);
                if (br == null)
                {
                    return;
                }
                Rekindle.Effect(new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Rekindle effect message failed: " + e.Message);
            }
        }

        // The host tells every other client the helm is lit; a client tells the host, which relays it.
        internal static void SendHelmLit(DarkLantern helm)
        {
            if (IsHost)
            {
                // ToAll skips only the host itself, so every client is told, including any that
                // already lit it locally.
                ToAll(MsgHelm, c => c.Write(helm.NetworkObjectId));
            }
            else
            {
                Send(MsgHelm, NetworkManager.ServerClientId, c => c.Write(helm.NetworkObjectId));
            }
        }

        /// <summary>
        /// There is no sender check. On a client, any arrival lights the lantern; on the host, the
        /// request is also relayed.
        /// </summary>
        static void OnHelm(ulong sender, FastBufferReader r)
        {
            try
            {
                using BinaryReader br = Read(r);
                if (br == null)
                {
                    return;
                }
                ulong id = br.ReadUInt64();
                // An unknown id, or an object without a DarkLantern, lights nothing, but the host
                // still relays the id below.
                if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject o)
                    && o != null)
                {
                    DarkLantern d = o.GetComponent<DarkLantern>();
                    if (d != null)
                    {
                        d.SetLit(true);
                    }
                }
                // The host passes it on to every other client.
                if (IsHost)
                {
                    // Because ToAll skips only the host, the client that sent the request also
                    // receives the relay.
                    ToAll(MsgHelm, c => c.Write(id));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Helm message failed: " + e.Message);
            }
        }

        static void OnRekindle(ulong sender, FastBufferReader r)
        {
            try
            {
                // Only the host runs a rekindle.
                if (!IsHost)
                {
                    return;
                }
                using BinaryReader br = Read(r);
                if (br == null)
                {
                    return;
                }
                ulong id = br.ReadUInt64();
                if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject o)
                    && o != null)
                {
                    // The component found on that object is passed to Rekindle.Begin as is.
                    Rekindle.Begin(o.GetComponent<PeddlerRemains>());
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Rekindle message failed: " + e.Message);
            }
        }

        static void OnGive(ulong sender, FastBufferReader r)
        {
            try
            {
                // Only the host accepts gives; the sender id from Netcode names the giver.
                if (!IsHost)
                {
                    return;
                }
                using BinaryReader br = Read(r);
                if (br == null)
                {
                    return;
                }
                Peddler p = Find(br.ReadUInt64());
                // The flag is read even when the peddler is not found, keeping the whole body
                // consumed.
                bool fake = br.ReadBoolean();
                if (p != null)
                {
                    p.Receive(sender, fake);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Peddler give message failed: " + e.Message);
            }
        }

        static void OnBack(ulong sender, FastBufferReader r)
        {
            try
            {
                // Only the host handles give-backs, for the client that sent the message.
                if (!IsHost)
                {
                    return;
                }
                using BinaryReader br = Read(r);
                if (br == null)
                {
                    return;
                }
                Peddler p = Find(br.ReadUInt64());
                if (p != null)
                {
                    p.GiveBack(sender);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Peddler give-back message failed: " + e.Message);
            }
        }

        static void OnHand(ulong sender, FastBufferReader r)
        {
            try
            {
                // Hands come only from the server, by broadcast or by a sync reply.
                if (sender != NetworkManager.ServerClientId)
                {
                    return;
                }
                using BinaryReader br = Read(r);
                if (br == null)
                {
                    return;
                }
                Peddler p = Find(br.ReadUInt64());
                ulong client = br.ReadUInt64();
                int real = br.ReadInt32(), fake = br.ReadInt32();
                if (p != null)
                {
                    p.SetHand(client, real, fake);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Peddler hand message failed: " + e.Message);
            }
        }

        static void OnRoll(ulong sender, FastBufferReader r)
        {
            try
            {
                // Rolls come only from the server.
                if (sender != NetworkManager.ServerClientId)
                {
                    return;
                }
                using BinaryReader br = Read(r);
                if (br == null)
                {
                    return;
                }
                Peddler p = Find(br.ReadUInt64());
                int roll = br.ReadInt32();
                if (p != null)
                {
                    p.SetRoll(roll);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Peddler repack message failed: " + e.Message);
            }
        }

        // The host tells the other clients, one send each.
        internal static void ToAll(string msg, Action<BinaryWriter> body)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsServer)
            {
                return;
            }
            // The host's own client id is skipped, because callers have already applied the change
            // locally.
            foreach (ulong id in net.ConnectedClientsIds)
            {
                if (id != net.LocalClientId)
                {
                    Send(msg, id, body);
                }
            }
        }

        /// <summary>
        /// The stock is set locally, then, on the host only, sent to every other client as index
        /// and new counter.
        /// </summary>
        internal static void SendStock(Peddler p, int index, int stock)
        {
            p.SetStock(index, stock);
            ToAll(MsgStock, c =>
            {
                c.Write(p.NetworkObjectId);
                c.Write(index);
                c.Write(stock);
            });
        }

        internal static void SendTip(string header, string body)
        {
            // The tip is shown locally as given. Null parts become empty strings only for the
            // wire, since BinaryWriter.Write throws on a null string.
            ShowTip(header, body);
            ToAll(MsgTip, c =>
            {
                c.Write(header ?? string.Empty);
                c.Write(body ?? string.Empty);
            });
        }

        // A tip for one player only: shown here if it is the local player, otherwise sent to that client.
        internal static void SendTipTo(PlayerControllerB p, string header, string body)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (p == null || net == null)
            {
                return;
            }
            // When the target is the local player, the tip is shown directly rather than sent to
            // this machine.
            if (ReferenceEquals(p, Peddler.Local))
            {
                ShowTip(header, body);
                return;
            }
            // Sent to the player's actualClientId; OnTip on that end accepts it only when this
            // side is the server.
            Send(MsgTip, p.actualClientId, c =>
            {
                c.Write(header ?? string.Empty);
                c.Write(body ?? string.Empty);
            });
        }

        // The host applies it directly; a client asks the host to.
        internal static void SendGild(GrabbableObject g)
        {
            if (IsHost)
            {
                // On the host, the local player is the buyer.
                Gilded.Apply(g, Peddler.Local);
            }
            else
            {
                Send(MsgGild, NetworkManager.ServerClientId, c => c.Write(g.NetworkObjectId));
            }
        }

        static void OnGild(ulong sender, FastBufferReader r)
        {
            try
            {
                // Only the host applies gilding.
                if (!IsHost)
                {
                    return;
                }
                using BinaryReader br = Read(r);
                if (br == null)
                {
                    return;
                }
                ulong id = br.ReadUInt64();
                PlayerIndexOf(sender, out int idx);
                // A sender with no player entry is ignored.
                if (idx < 0)
                {
                    return;
                }
                PlayerControllerB p = StartOfRound.Instance.allPlayerScripts[idx];
                // The sender is who bought it, whatever the message says.
                if (!Gilded.Active(p) || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject o) || o == null)
                {
                    return;
                }
                Gilded.Apply(o.GetComponent<GrabbableObject>(), p);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Gild message failed: " + e.Message);
            }
        }

        // The game's own way of telling a player something (HUDManager.DisplayTip).
        static void ShowTip(string header, string body)
        {
            // Any failure while showing a tip is swallowed, so a tip never breaks the handler that
            // called it.
            try
            {
                if (HUDManager.Instance != null)
                {
                    HUDManager.Instance.DisplayTip(header, body, false, false, "LC_Tip1");
                }
            }
            catch
            {
            }
        }

        static void OnStock(ulong sender, FastBufferReader r)
        {
            try
            {
                // Stock counters come only from the server.
                if (sender != NetworkManager.ServerClientId)
                {
                    return;
                }
                using BinaryReader br = Read(r);
                if (br == null)
                {
                    return;
                }
                Peddler p = Find(br.ReadUInt64());
                // The index is passed to SetStock unchecked; it is read as the second int of the
                // body.
                int index = br.ReadInt32(), stock = br.ReadInt32();
                if (p != null)
                {
                    p.SetStock(index, stock);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Peddler stock message failed: " + e.Message);
            }
        }

        static void OnTip(ulong sender, FastBufferReader r)
        {
            try
            {
                // Tips come only from the server.
                if (sender != NetworkManager.ServerClientId)
                {
                    return;
                }
                using BinaryReader br = Read(r);
                if (br == null)
                {
                    return;
                }
                // Header is read before body, matching the write order in SendTip and SendTipTo.
                ShowTip(br.ReadString(), br.ReadString());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Peddler tip message failed: " + e.Message);
            }
        }

        internal static void SendHit(Peddler p)
        {
            // Always sent to the server as a message, even from the host, and OnHit resolves the
            // hitter from the sender id.
            Send(MsgHit, NetworkManager.ServerClientId, c => c.Write(p.NetworkObjectId));
        }

        // Plays the effect here and, on the host, tells every other client to play it too.
        internal static void SendFx(Peddler p, int fx)
        {
            // Plays on this end first; the rest mirrors ToAll, with no broadcast on a client.
            p.OnFx(fx);
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsServer)
            {
                return;
            }
            foreach (ulong id in net.ConnectedClientsIds)
            {
                if (id != net.LocalClientId)
                {
                    Send(MsgFx, id, c =>
                    {
                        c.Write(p.NetworkObjectId);
                        c.Write(fx);
                    });
                }
            }
        }

        /// <summary>
        /// Resolves a spawned object id to its Peddler, or null when any link in the lookup is
        /// missing.
        /// </summary>
        static Peddler Find(ulong id)
        {
            NetworkManager net = NetworkManager.Singleton;
            return net != null && net.SpawnManager != null && net.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject o) && o != null
                ? o.GetComponent<Peddler>()
                : null;
        }

        static void OnBuy(ulong sender, FastBufferReader r)
        {
            try
            {
                // Only the host delivers purchases.
                if (!IsHost)
                {
                    return;
                }
                using BinaryReader br = Read(r);
                if (br == null)
                {
                    return;
                }
                Peddler p = Find(br.ReadUInt64());
                // The offer index is read before the null check, so the body is fully consumed
                // either way.
                int offer = br.ReadInt32();
                if (p != null)
                {
                    p.Deliver(offer, sender);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Peddler buy message failed: " + e.Message);
            }
        }

        static void OnHit(ulong sender, FastBufferReader r)
        {
            try
            {
                // Only the host processes hits.
                if (!IsHost)
                {
                    return;
                }
                using BinaryReader br = Read(r);
                if (br == null)
                {
                    return;
                }
                Peddler p = Find(br.ReadUInt64());
                PlayerIndexOf(sender, out int idx);
                if (p != null)
                {
                    // An unknown sender still counts as a hit, reported with a null player.
                    p.OnHit(idx >= 0 ? StartOfRound.Instance.allPlayerScripts[idx] : null);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Peddler hit message failed: " + e.Message);
            }
        }

        // Maps a sender id to a player index, or -1 when there is none.
        static void PlayerIndexOf(ulong client, out int idx)
        {
            // TryGetValue sets idx to 0 when the key is missing, which is a real player index, so
            // -1 is restored below.
            idx = -1;
            if (StartOfRound.Instance == null || StartOfRound.Instance.ClientPlayerList == null)
            {
                return;
            }
            if (!StartOfRound.Instance.ClientPlayerList.TryGetValue(client, out idx))
            {
                idx = -1;
            }
        }

        static void OnFx(ulong sender, FastBufferReader r)
        {
            try
            {
                // Effects come only from the server.
                if (sender != NetworkManager.ServerClientId)
                {
                    return;
                }
                using BinaryReader br = Read(r);
                if (br == null)
                {
                    return;
                }
                Peddler p = Find(br.ReadUInt64());
                int fx = br.ReadInt32();
                if (p != null)
                {
                    p.OnFx(fx);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Peddler effect message failed: " + e.Message);
            }
        }

        /// <summary>
        /// Frames a body as a 4-byte length followed by the BinaryWriter bytes. A buy body of ulong
        /// plus int is 12 bytes, so 16 bytes are sent. Nothing is sent when there is no messaging
        /// manager.
        /// </summary>
        internal static void Send(string name, ulong to, Action<BinaryWriter> body)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || net.CustomMessagingManager == null)
            {
                return;
            }
            using MemoryStream ms = new MemoryStream();
            using BinaryWriter bw = new BinaryWriter(ms);
            // The body is built in full before the native buffer is sized, so the length is known
            // up front.
            body(bw);
            byte[] data = ms.ToArray();
            using FastBufferWriter w = new FastBufferWriter(data.Length + 8, Unity.Collections.Allocator.Temp);
            // BitConverter uses this machine's byte order, and Read decodes the prefix the same
            // way.
            w.WriteBytesSafe(BitConverter.GetBytes(data.Length));
            w.WriteBytesSafe(data);
            // ReliableSequenced keeps messages from one sender in order, which the sync reply
            // depends on.
            net.CustomMessagingManager.SendNamedMessage(name, to, w, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Undoes Send's framing. A length below 0 or above 4096 returns null, which every handler
        /// treats as a message to drop.
        /// </summary>
        internal static BinaryReader Read(FastBufferReader r)
        {
            byte[] lenBytes = new byte[4];
            // The prefix is read first; a body shorter than its prefix claims makes ReadBytesSafe
            // throw, and the caller's catch logs it.
            r.ReadBytesSafe(ref lenBytes, 4);
            int length = BitConverter.ToInt32(lenBytes, 0);
            if (length < 0 || length > 4096)
            {
                return null;
            }
            byte[] bytes = new byte[length];
            r.ReadBytesSafe(ref bytes, length);
            // The returned reader owns a stream over a copy of the body, and each handler disposes
            // it through its using declaration.
            return new BinaryReader(new MemoryStream(bytes));
        }
    }
}
