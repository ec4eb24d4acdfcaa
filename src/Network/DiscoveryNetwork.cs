/*
 * Carries item discoveries between a multiplayer server and its clients over routed RPCs. A client
 * records each discovery it submits as unconfirmed on its character until the server confirms it
 * after a completed world save, and resends whatever is still pending whenever a consent status
 * arrives. The server validates each discovery, records it through the discovery service, applies
 * it to the host character and pushes it to characters that accepted updates, sending a catch-up
 * snapshot once per peer per session. Every multi-part send runs through one paced coroutine that
 * is retired by a generation counter or a per-key transfer id. The host reaches itself with sender
 * id 0 by calling handlers directly. TryRegister must run once a ZRoutedRpc exists, and
 * ResetSession must run before the next connection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DiscoverySync.Core.Discovery;
using DiscoverySync.Core.Network;
using DiscoverySync.Core.Persistence;
using DiscoverySync.Discovery;
using DiscoverySync.UI;
using UnityEngine;

namespace DiscoverySync.Network
{
    /// <summary>
    /// One instance holds both client-side and server-side state; which half a method uses depends
    /// on ZNet.instance.IsServer() at the moment it runs.
    /// </summary>
    internal sealed class DiscoveryNetwork
    {
        /// <summary>
        /// Server-side record of the world's discoveries. Its WorldSaved event drives the release
        /// of parked confirmations.
        /// </summary>
        private readonly DiscoveryService _discovery;
        private readonly DiscoveryApplier _discoveryApplier;
        /// <summary>
        /// Set by TryRegister and cleared by ResetSession, so the handlers are registered again
        /// against each new connection's ZRoutedRpc.
        /// </summary>
        private bool _registered;
        /// <summary>
        /// Only incremented and logged here, which lets log lines from different connections be
        /// told apart.
        /// </summary>
        private int _sessionGeneration;
        /// <summary>
        /// Null whenever no multi-part shared list is being assembled. The first part creates it,
        /// and the last part or ClearTransfers sets it back to null.
        /// </summary>
        private SharedListParts _sharedListParts;
        /// <summary>
        /// A paced transfer sends each part after the first only once the peer socket's send queue
        /// holds 10240 bytes or fewer.
        /// </summary>
        private const int MaxQueuedBytesBeforeNextPart = 10240;
        /// <summary>
        /// The world id is appended to this prefix, so a character keeps a separate pending entry
        /// in m_customData for each world it plays.
        /// </summary>
        private const string UnconfirmedDataKey = "DiscoverySync_Unconfirmed_";
        /// <summary>
        /// Makes the stored pending list merge into memory only once per session. ResetSession
        /// clears it so the next session reads the list again.
        /// </summary>
        private bool _unconfirmedRestored;
        /// <summary>
        /// Each paced coroutine captures this value when it starts. ClearTransfers increments it,
        /// so every coroutine already running fails its next continuation check.
        /// </summary>
        private int _transferGeneration;
        /// <summary>
        /// Grows by one on every SendParts call, giving each transfer an id that _activeTransfers
        /// can compare against.
        /// </summary>
        private int _nextTransferId;
        /// <summary>
        /// One tally per known-item share that is still waiting for replies. Replies are always
        /// counted against the oldest tally, so shares complete in the order they were sent.
        /// </summary>
        private readonly Queue<ShareReplyTally> _pendingShares = new Queue<ShareReplyTally>();
        /// <summary>
        /// Peer ids that already received their catch-up snapshot this session. Id 0 stands for the
        /// host's own character.
        /// </summary>
        private readonly HashSet<long> _caughtUpPeers = new HashSet<long>();
        /// <summary>
        /// Client-side buffer for the item ids of a multi-part snapshot until its last part
        /// arrives.
        /// </summary>
        private readonly List<string> _catchUpParts = new List<string>();
        /// <summary>
        /// Client-side list of discoveries submitted but not yet confirmed as saved. It is mirrored
        /// into the character's custom data so it survives a logout.
        /// </summary>
        private readonly PendingDiscoveries _unconfirmed = new PendingDiscoveries();
        /// <summary>
        /// Server-side map from peer id (0 for the host) to the item ids that peer will be told are
        /// saved once the next save completes.
        /// </summary>
        private readonly Dictionary<long, HashSet<string>> _confirmationsAwaitingSave =
            new Dictionary<long, HashSet<string>>();

        // Newest-wins guard: a transfer key (e.g. "share:<peer>") holds only the current
        // transfer's id, so a superseded transfer's pacing coroutine notices and stops.
        private readonly Dictionary<string, int> _activeTransfers =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Each completed world save runs SendConfirmations, which releases every confirmation
        /// parked by ConfirmWhenSaved.
        /// </summary>
        public DiscoveryNetwork(DiscoveryService discovery, DiscoveryApplier discoveryApplier)
        {
            _discovery = discovery;
            _discoveryApplier = discoveryApplier;
            _discovery.WorldSaved += SendConfirmations;
        }

        /// <summary>
        /// Can be called repeatedly. It returns at once while registered or while no ZRoutedRpc
        /// exists yet, so a later call finishes the registration.
        /// </summary>
        public void TryRegister()
        {
            if (_registered || ZRoutedRpc.instance == null)
            {
                return;
            }

            // Client and server handlers are all registered on both ends, and each handler checks
            // its own role. The names and argument types are the wire contract and must match
            // exactly on both sides.
            Register<string>("DiscoverySync_SubmitDiscovery", RPC_SubmitDiscovery);
            Register<string>("DiscoverySync_ApplyDiscovery", RPC_ApplyDiscovery);
            Register("DiscoverySync_RequestSnapshot", RPC_RequestSnapshot);
            Register<ZPackage>("DiscoverySync_Snapshot", RPC_Snapshot);
            Register<ZPackage>("DiscoverySync_SubmitKnownItems", RPC_SubmitKnownItems);
            Register<ZPackage>("DiscoverySync_SubmitKnownItemsResult", RPC_SubmitKnownItemsResult);
            Register("DiscoverySync_RequestSharedList", RPC_RequestSharedList);
            Register<ZPackage>("DiscoverySync_SharedList", RPC_SharedList);
            Register<bool>("DiscoverySync_SetManualDiscoveriesOnly", RPC_SetConsentDeclined);
            Register<int>("DiscoverySync_DiscoveryConsent", RPC_DiscoveryConsent);
            Register<ZPackage>("DiscoverySync_ClientLog", ClientLogRelay.RPC_ClientLog);
            Register<ZPackage>("DiscoverySync_ResendDiscoveries", RPC_ResendDiscoveries);
            Register<ZPackage>("DiscoverySync_ConfirmDiscoveries", RPC_ConfirmDiscoveries);

            // Set only after every Register call has returned, so a throw during registration
            // leaves the flag false and lets a later call retry.
            _registered = true;
            Plugin.DebugLog(
                $"Registered Discovery Sync routed RPC handlers. Session network generation: {_sessionGeneration}.");
        }

        /// <summary>
        /// Wraps a handler that takes no payload so that an exception is caught and logged with the
        /// RPC name and sender, and does not leave the delegate that ZRoutedRpc invokes.
        /// </summary>
        private static void Register(string name, Action<long> handler)
        {
            ZRoutedRpc.instance.Register(name, new Action<long>(sender =>
            {
                try
                {
                    handler(sender);
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogError($"Network handler {name} failed for peer {sender}: {exception}");
                }
            }));
        }

        /// <summary>
        /// Same wrapping for handlers that take one payload. T must match the type the sending side
        /// passes to InvokeRoutedRPC.
        /// </summary>
        private static void Register<T>(string name, Action<long, T> handler)
        {
            ZRoutedRpc.instance.Register<T>(name, new Action<long, T>((sender, value) =>
            {
                try
                {
                    handler(sender, value);
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogError($"Network handler {name} failed for peer {sender}: {exception}");
                }
            }));
        }

        /// <summary>
        /// Drops everything tied to the previous connection. The pending list is cleared only in
        /// memory; the copy stored on the character is merged back by the next
        /// RestoreUnconfirmedDiscoveries because _unconfirmedRestored goes back to false.
        /// </summary>
        public void ResetSession()
        {
            // The routed-RPC delegates belong to a previous connection's ZRoutedRpc.
            // Re-register against the next connection's instance once it exists.
            _registered = false;
            _sessionGeneration++;
            _unconfirmed.Clear();
            _unconfirmedRestored = false;
            // Parked confirmations name peers of the old connection, so none of them could be
            // delivered.
            _confirmationsAwaitingSave.Clear();
            ClearTransfers();

            Plugin.DebugLog($"Session network generation: {_sessionGeneration}.");
        }

        // Bumps the generation so any in-flight pacing coroutine observes that it was superseded.
        public void ClearTransfers()
        {
            _transferGeneration++;
            // Emptying the key map makes every keyed coroutine fail its id check. Keyless
            // transfers are stopped only by the generation bump above.
            _activeTransfers.Clear();
            _pendingShares.Clear();
            // Once this is cleared, every peer can receive one catch-up snapshot again.
            _caughtUpPeers.Clear();
            _catchUpParts.Clear();
            // Throws away a partly assembled shared list, so a late part cannot be merged into a
            // new request's answer.
            _sharedListParts = null;
        }

        /// <summary>
        /// Handles a discovery made by the local character. Invalid ids and the case with no routed
        /// RPC are ignored. On the host the discovery is recorded directly; on a client it goes to
        /// the server as a single-string RPC.
        /// </summary>
        public void SubmitLocalDiscovery(string itemId)
        {
            if (!DiscoveryValidator.IsValidItemId(itemId) || ZRoutedRpc.instance == null)
            {
                return;
            }

            // Record it before worrying about the outcome: whatever the server never
            // confirms is sent again on a later login into this character.
            if (_unconfirmed.Add(itemId))
            {
                StoreUnconfirmedOnCharacter();
            }

            // The host records the discovery itself with sender 0 as the discoverer and broadcasts
            // only when the id was new to the world.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                Plugin.DebugLog($"Sending discovery '{itemId}' to server.");
                if (_discovery.TryAddServerDiscovery(itemId, GetDiscoverer(0)))
                {
                    BroadcastDiscovery(itemId);
                }

                // Tests presence rather than the add result. An id the world already knew is
                // confirmed too, so it leaves the pending list, while an id that could not be
                // added stays pending.
                if (_discovery.Contains(itemId))
                {
                    ConfirmWhenSaved(0, new[] { itemId });
                }
                return;
            }

            Plugin.DebugLog($"Sending discovery '{itemId}' to server.");
            // This RPC has no direct reply. The item stays pending until
            // DiscoverySync_ConfirmDiscoveries arrives after the server's save.
            ZRoutedRpc.instance.InvokeRoutedRPC("DiscoverySync_SubmitDiscovery", itemId);
        }

        // Restores the discoveries the server never confirmed from this character's data,
        // then rewrites the stored entry to match what is still pending.
        public void RestoreUnconfirmedDiscoveries()
        {
            // Without a local player or a world id there is nowhere to read from or write to, so
            // nothing is restored.
            if (Player.m_localPlayer == null || !WorldContext.TryGetCurrentWorldId(out string worldId))
            {
                return;
            }

            if (!_unconfirmedRestored)
            {
                // The value is keyed by world, so only this world's pending ids are read. When no
                // entry exists, stored is null when it is passed to Merge.
                Player.m_localPlayer.m_customData.TryGetValue(UnconfirmedDataKey + worldId,
                    out string stored);
                _unconfirmed.Merge(stored);
                _unconfirmedRestored = true;

                if (_unconfirmed.Count > 0)
                {
                    Plugin.DebugLog($"Restored {_unconfirmed.Count} unconfirmed discovery(s) from this character.");
                }
            }

            // Runs on every call, also after the one-time restore, so the stored entry always
            // matches what is still pending in memory.
            StoreUnconfirmedOnCharacter();
        }

        private void StoreUnconfirmedOnCharacter()
        {
            if (Player.m_localPlayer == null || !WorldContext.TryGetCurrentWorldId(out string worldId))
            {
                return;
            }

            string key = UnconfirmedDataKey + worldId;
            // An empty list removes the key instead of storing an empty value, so a fully
            // confirmed character carries no entry for this world.
            if (_unconfirmed.Count == 0)
            {
                Player.m_localPlayer.m_customData.Remove(key);
            }
            else
            {
                Player.m_localPlayer.m_customData[key] = _unconfirmed.Serialize();
            }
        }

        /// <summary>
        /// Called each time a consent status arrives, so everything still pending is offered to the
        /// server again on every login.
        /// </summary>
        private void ResendUnconfirmedDiscoveries()
        {
            if (_unconfirmed.Count == 0 || ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                return;
            }

            IReadOnlyList<string> items = _unconfirmed.Items;
            // The host cannot send an RPC to itself, so its pending ids go straight through the
            // same server-side path with sender 0.
            if (ZNet.instance.IsServer())
            {
                AddSubmittedDiscoveries(0, items);
                return;
            }

            long server = ZRoutedRpc.instance.GetServerPeerID();
            // Zero means no server peer is known yet. Nothing is lost because the ids stay pending
            // for the next consent status.
            if (server == 0)
            {
                return;
            }

            Plugin.DebugLog($"Resending {items.Count} unconfirmed discovery(s) to the server.");
            // The ids are split into batches of at most 512. Each batch is written as its own
            // package with no part header, so the server handles each one on its own.
            var batches = DiscoveryBatch.Split(items, 512);
            var packages = new List<ZPackage>();
            foreach (IReadOnlyList<string> batch in batches)
            {
                packages.Add(WriteSnapshot(batch));
            }

            // Keyed by the server's id, so a newer resend retires an older one that is still being
            // paced.
            SendParts(server, "DiscoverySync_ResendDiscoveries", packages,
                $"DiscoverySync_ResendDiscoveries:{server}");
        }

        private void RPC_ResendDiscoveries(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            if (!IsValidClientSender(sender))
            {
                Plugin.Log.LogWarning($"Rejected resent discoveries from unknown peer {sender}.");
                return;
            }

            // Goes through the same validation gates a live discovery or a known-item share
            // passes through, and the sender's reply is a confirmation, never a snapshot push.
            AddSubmittedDiscoveries(sender, ReadSnapshot(package));
        }

        private void AddSubmittedDiscoveries(long sender, IReadOnlyList<string> itemIds)
        {
            // When the mod is off, the world is not loaded or the item database is empty, the
            // method returns without confirming anything, so the client keeps the ids and resends
            // them later.
            if (!ModConfig.Enabled.Value || !_discovery.EnsureWorldLoaded() || !IsItemDatabaseReady())
            {
                return;
            }

            // Only ids with an existing item prefab are recorded. The confirmation further down
            // still covers every submitted id, including the rejected ones, so the client stops
            // resending all of them.
            var exactItems = new List<string>(itemIds.Count);
            foreach (string itemId in itemIds)
            {
                if (ItemPrefabExists(itemId))
                {
                    exactItems.Add(itemId);
                }
                else
                {
                    Plugin.Log.LogWarning(
                        $"Rejected discovery for missing item prefab from peer {sender}: {itemId}");
                }
            }

            IReadOnlyList<string> addedItems = _discovery.TryAddServerDiscoveries(exactItems, GetDiscoverer(sender));

            if (addedItems.Count > 0)
            {
                // The host character receives the new ids only when the origin policy allows it
                // for this sender and the host accepted updates.
                if (DiscoveryOriginPolicy.ShouldApplyToHost(sender, isServer: true) && HostCanReceiveDiscoveries())
                {
                    _discoveryApplier.ApplySnapshot(addedItems);
                }
                // The submitting peer is left out because it already has these items.
                BroadcastDiscoveries(addedItems, exceptPeer: sender);
            }

            // The reply is withheld until the save that writes these entries.
            ConfirmWhenSaved(sender, itemIds);
        }

        // The server persists discoveries only on its own save, so the reply is parked
        // here and released by the next completed save — "the client stops tracking"
        // then means "the server has this on disk", not "the server has this in memory".
        private void ConfirmWhenSaved(long peerId, IEnumerable<string> itemIds)
        {
            // Each peer gets one ordinal set, so repeated submissions of the same id collapse into
            // one confirmation.
            if (!_confirmationsAwaitingSave.TryGetValue(peerId, out HashSet<string> pending))
            {
                pending = new HashSet<string>(StringComparer.Ordinal);
                _confirmationsAwaitingSave[peerId] = pending;
            }

            pending.UnionWith(itemIds);

            // With no unsaved changes, SendConfirmations runs at once. That releases what is
            // parked for every peer, not only for this one.
            if (!_discovery.HasUnsavedChanges)
            {
                // Already covered by the last save. An idle server writes nothing, so
                // holding this until the next save would hold it forever.
                SendConfirmations();
            }
        }

        /// <summary>
        /// Empties the parked map and sends each peer its ids. It runs after every world save and
        /// whenever nothing is left unsaved.
        /// </summary>
        private void SendConfirmations()
        {
            if (_confirmationsAwaitingSave.Count == 0)
            {
                return;
            }

            // The map is copied and then cleared, so the loop works on a fixed set while anything
            // parked afterwards waits for the next round.
            var ready = new Dictionary<long, HashSet<string>>(_confirmationsAwaitingSave);
            _confirmationsAwaitingSave.Clear();

            foreach (KeyValuePair<long, HashSet<string>> entry in ready)
            {
                // Peer 0 is the host's own character, whose pending list lives in this same
                // instance.
                if (entry.Key == 0)
                {
                    ApplyConfirmation(entry.Value);
                    continue;
                }

                // A peer that disconnected simply loses this reply. Its ids stay pending on that
                // character, are resent at its next login, and are confirmed then.
                if (ZRoutedRpc.instance == null || ZNet.instance == null
                    || ZNet.instance.GetPeer(entry.Key) == null)
                {
                    // Already gone: nobody is listening. The entries remain on the server.
                    continue;
                }

                var packages = new List<ZPackage>();
                // Batches of 512 with no part header. Each package is confirmed on its own on
                // arrival, so the order in which they arrive does not matter.
                foreach (IReadOnlyList<string> batch in DiscoveryBatch.Split(new List<string>(entry.Value), 512))
                {
                    packages.Add(WriteSnapshot(batch));
                }

                // No replace key, so two confirmation rounds to the same peer never cancel each
                // other.
                SendParts(entry.Key, "DiscoverySync_ConfirmDiscoveries", packages, replaceKey: null);
            }
        }

        private void RPC_ConfirmDiscoveries(long sender, ZPackage package)
        {
            // Only the server's "this is saved" may be acted on. A peer that could forge
            // one would make its client discard discoveries still waiting for a save.
            if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID())
            {
                return;
            }

            ApplyConfirmation(ReadSnapshot(package));
        }

        private void ApplyConfirmation(IEnumerable<string> itemIds)
        {
            var confirmed = new List<string>(itemIds);
            // The character's stored copy is rewritten only when Confirm returns true.
            if (_unconfirmed.Confirm(confirmed))
            {
                StoreUnconfirmedOnCharacter();
                Plugin.DebugLog(
                    $"Server confirmed {confirmed.Count} discovery(s); {_unconfirmed.Count} still waiting.");
            }
        }

        // Every multi-part send funnels through here. Each part goes out only when the
        // peer's send queue has drained below MaxQueuedBytesBeforeNextPart.
        //
        // replaceKey names a transfer by meaning ("share with peer X") so that starting a
        // newer one retires the older one.
        private void SendParts(long target, string method, IReadOnlyList<ZPackage> packages, string replaceKey)
        {
            if (packages.Count == 0 || ZRoutedRpc.instance == null)
            {
                return;
            }

            // The id is taken before the single-package branch so that FinishTransfer can clear
            // the key on that path too.
            int transferId = ++_nextTransferId;
            if (replaceKey != null)
            {
                // Overwriting the key's value retires the transfer that held it. Its coroutine
                // sees the mismatch at its next check and stops.
                _activeTransfers[replaceKey] = transferId;
            }

            // A single package, or no Plugin.Instance to run a coroutine on, is sent at once with
            // no pacing.
            if (packages.Count == 1 || Plugin.Instance == null)
            {
                foreach (ZPackage package in packages)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(target, method, package);
                }

                FinishTransfer(replaceKey, transferId);
                return;
            }

            // The coroutine captures the current generation, which ClearTransfers later
            // invalidates.
            Plugin.Instance.StartCoroutine(
                SendPartsPaced(target, method, packages, replaceKey, transferId, _transferGeneration));
        }

        /// <summary>
        /// The first part goes out right after the continuation check. Each later part waits, one
        /// frame at a time, until the peer's send queue has drained, and the check runs again after
        /// every wait.
        /// </summary>
        private IEnumerator SendPartsPaced(long target, string method, IReadOnlyList<ZPackage> packages,
            string replaceKey, int transferId, int generation)
        {
            for (int i = 0; i < packages.Count; i++)
            {
                if (!CanContinueTransfer(target, replaceKey, transferId, generation, out ZNetPeer peer))
                {
                    // Superseded, reset, or the peer is gone: stop cleanly.
                    Plugin.DebugLog(
                        $"Stopped sending {method} to peer {target} after {i} of {packages.Count} part(s).");
                    yield break;
                }

                if (i > 0)
                {
                    // Wait for the send queue to drain rather than for a reply from the receiver.
                    while (peer.m_socket.GetSendQueueSize() > MaxQueuedBytesBeforeNextPart)
                    {
                        // Yielding null resumes on the next Unity frame, so the loop checks the
                        // queue once per frame.
                        yield return null;

                        if (!CanContinueTransfer(target, replaceKey, transferId, generation, out peer))
                        {
                            Plugin.DebugLog(
                                $"Stopped sending {method} to peer {target} after "
                                + $"{i} of {packages.Count} part(s).");
                            yield break;
                        }
                    }
                }

                ZRoutedRpc.instance.InvokeRoutedRPC(target, method, packages[i]);
            }

            // Reached only when every part went out, so the key is released only for a complete
            // transfer.
            FinishTransfer(replaceKey, transferId);
        }

        /// <summary>
        /// Returns false when the generation changed, the mod was turned off, the network is gone,
        /// a keyed transfer was superseded, or the peer is not ready and connected.
        /// </summary>
        private bool CanContinueTransfer(long target, string replaceKey, int transferId, int generation,
            out ZNetPeer peer)
        {
            peer = null;

            if (generation != _transferGeneration || !ModConfig.Enabled.Value
                || ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                return false;
            }

            // Keyless transfers skip this check and can only be stopped by the generation or by
            // the peer.
            if (replaceKey != null
                && (!_activeTransfers.TryGetValue(replaceKey, out int current) || current != transferId))
            {
                return false;
            }

            peer = ZNet.instance.GetPeer(target);
            return peer != null && peer.IsReady() && peer.m_socket != null && peer.m_rpc.IsConnected();
        }

        /// <summary>
        /// The key is removed only while it still holds this transfer's id, so an older transfer
        /// that finishes late cannot delete a newer transfer's claim.
        /// </summary>
        private void FinishTransfer(string replaceKey, int transferId)
        {
            if (replaceKey != null
                && _activeTransfers.TryGetValue(replaceKey, out int current) && current == transferId)
            {
                _activeTransfers.Remove(replaceKey);
            }
        }

        /// <summary>
        /// Returns the ids the server record does not contain yet. An empty result means all of
        /// them are already shared.
        /// </summary>
        public List<string> GetNotYetSharedOnHost(IReadOnlyList<string> itemIds)
        {
            // Unavailable, not known-empty: the caller keeps the whole list.
            if (!_discovery.EnsureWorldLoaded())
            {
                return new List<string>(itemIds);
            }

            var notYetShared = new List<string>();
            foreach (string itemId in itemIds)
            {
                if (!_discovery.Contains(itemId))
                {
                    notYetShared.Add(itemId);
                }
            }

            return notYetShared;
        }

        /// <summary>
        /// Returns false when no network is available or no server peer is known. True means the
        /// share was sent or was handled locally.
        /// </summary>
        public bool SubmitLocalKnownItems(IReadOnlyList<string> itemIds)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                return false;
            }

            if (ZNet.instance.IsServer())
            {
                // On the host the share is handled synchronously and its result is shown at once,
                // so no tally is queued.
                ShowShareResult(AddKnownItemsOnServer(itemIds, 0));
                return true;
            }

            long server = ZRoutedRpc.instance.GetServerPeerID();
            if (server == 0)
            {
                return false;
            }

            var batches = DiscoveryBatch.Split(itemIds, 512);
            var packages = new List<ZPackage>();
            foreach (IReadOnlyList<string> batch in batches)
            {
                packages.Add(WriteSnapshot(batch));
            }

            // The tally is queued before sending and expects one reply per package. The server
            // answers each package separately.
            _pendingShares.Enqueue(new ShareReplyTally(packages.Count));
            // No replace key, so overlapping shares all run to the end, and the FIFO tallies count
            // their replies in send order.
            SendParts(server, "DiscoverySync_SubmitKnownItems", packages, replaceKey: null);
            Plugin.DebugLog($"Sending {itemIds.Count} known item ID(s) to the server in {packages.Count} part(s).");
            return true;
        }

        public bool RequestSharedList()
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                return false;
            }

            // The host owns the world, so it answers locally.
            if (ZNet.instance.IsServer())
            {
                // Target 0 makes SendSharedList deliver the answer to this instance's
                // RPC_SharedList.
                SendSharedList(0);
            }
            else
            {
                ZRoutedRpc.instance.InvokeRoutedRPC("DiscoverySync_RequestSharedList");
            }

            return true;
        }

        /// <summary>
        /// The server answers with this character's consent status, followed by a snapshot only
        /// when the status is Accepted.
        /// </summary>
        public void RequestSnapshot()
        {
            if (ZRoutedRpc.instance == null || !WorldContext.TryGetCurrentWorldId(out string requestWorldId))
            {
                return;
            }

            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // The host answers its own request locally.
                Plugin.DebugLog("Discovery consent request handled locally for world UID " + requestWorldId + ".");
                SendDiscoveryConsentStatus(0);
                return;
            }

            Plugin.DebugLog("Discovery consent request sent for world UID " + requestWorldId + ".");
            ZRoutedRpc.instance.InvokeRoutedRPC("DiscoverySync_RequestSnapshot");
        }

        /// <summary>
        /// True declines updates and false accepts them. Returns false only when no network is
        /// available.
        /// </summary>
        public bool SetConsentDeclined(bool declined)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                return false;
            }

            if (ZNet.instance.IsServer())
            {
                SetDiscoveryConsent(0, declined);
            }
            else
            {
                ZRoutedRpc.instance.InvokeRoutedRPC("DiscoverySync_SetManualDiscoveriesOnly", declined);
            }

            return true;
        }

        /// <summary>
        /// Server-side push of the full discovery list to a peer, or to the host character when
        /// peerId is 0. force skips the once-per-session limit.
        /// </summary>
        public void SendSnapshot(long peerId, bool force = false)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            // A snapshot carries no world id of its own and is applied unconditionally.
            if (!_discovery.EnsureWorldLoaded())
            {
                return;
            }

            // Peer 0 is the host, which has no ZNetPeer, so its consent is checked through the
            // local player.
            if (peerId == 0)
            {
                // The host's own character obeys the same consent as any client.
                if (!HostCanReceiveDiscoveries())
                {
                    return;
                }
            }
            else
            {
                ZNetPeer peer = ZNet.instance.GetPeer(peerId);
                if (peer == null || !CanReceiveDiscoveries(peer))
                {
                    return;
                }
            }

            // One catch-up push per peer per session, unless forced.
            if (!_caughtUpPeers.Add(peerId) && !force)
            {
                Plugin.DebugLog($"Did not resend the shared list to peer {peerId}: it already has it this session.");
                return;
            }

            IReadOnlyList<string> items = _discovery.Snapshot;
            Plugin.DebugLog($"Sending snapshot with {items.Count} discovery ID(s).");

            // The host applies the list directly instead of sending packages to itself.
            if (peerId == 0)
            {
                ApplySharedBatch(new List<string>(items));
                return;
            }

            var batches = DiscoveryBatch.Split(items, 512);
            var packages = new List<ZPackage>(batches.Count);
            for (int i = 0; i < batches.Count; i++)
            {
                ZPackage package = WriteSnapshot(batches[i]);
                // Each package gets a part header after its list so that RPC_Snapshot can collect
                // the parts and apply them together.
                WritePart(package, i, batches.Count);
                packages.Add(package);
            }

            // Replaces any catch-up already in flight for this peer rather than interleaving.
            SendParts(peerId, "DiscoverySync_Snapshot", packages,
                $"DiscoverySync_Snapshot:{peerId}");
            Plugin.DebugLog($"Sending snapshot to peer {peerId} in {batches.Count} part(s).");
        }

        private void RPC_SubmitDiscovery(long sender, string itemId)
        {
            Plugin.DebugLog($"Client discovery '{itemId}' received from peer {sender}.");
            // Only the server records submitted discoveries.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            if (!IsValidClientSender(sender))
            {
                Plugin.Log.LogWarning($"Rejected discovery from unknown peer {sender}.");
                return;
            }

            if (!DiscoveryValidator.IsValidItemId(itemId))
            {
                Plugin.Log.LogWarning($"Rejected invalid discovery from peer {sender}.");
                return;
            }

            if (!ItemPrefabExists(itemId))
            {
                Plugin.Log.LogWarning($"Rejected discovery for missing item prefab from peer {sender}: {itemId}");

                // A missing prefab can never become known — but only when the item database
                // was genuinely loaded. Confirmed so the client drops it instead of re-sending it.
                if (IsItemDatabaseReady() && ModConfig.Enabled.Value)
                {
                    ConfirmWhenSaved(sender, new[] { itemId });
                }

                return;
            }

            // The discoverer is the sender's character, or null when its identity cannot be found.
            if (_discovery.TryAddServerDiscovery(itemId, GetDiscoverer(sender)))
            {
                if (DiscoveryOriginPolicy.ShouldApplyToHost(sender, isServer: true) && HostCanReceiveDiscoveries())
                {
                    Plugin.DebugLog($"Applying client-originated discovery '{itemId}' to host local player.");
                    _discoveryApplier.ApplyOrQueue(itemId);
                }

                BroadcastDiscovery(itemId);
            }

            // Confirmed when the world holds the id, whether it was just added or already known.
            if (_discovery.Contains(itemId))
            {
                ConfirmWhenSaved(sender, new[] { itemId });
            }
        }

        /// <summary>
        /// Answers every package with its own result. The client's tally adds these results up
        /// across all the packages of one share.
        /// </summary>
        private void RPC_SubmitKnownItems(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            if (!IsValidClientSender(sender))
            {
                Plugin.Log.LogWarning($"Rejected known item share from unknown peer {sender}.");
                return;
            }

            ShareKnownItemsResult result = AddKnownItemsOnServer(ReadSnapshot(package), sender);
            // The reply goes to the sender for every package, including disabled and admin-only
            // refusals, so each package still counts toward the client's tally.
            ZRoutedRpc.instance.InvokeRoutedRPC(
                sender,
                "DiscoverySync_SubmitKnownItemsResult",
                WriteShareResult(result));
        }

        /// <summary>
        /// Received is the number of ids in this package and Added the number new to the world. A
        /// refusal reports the full count with 0 added.
        /// </summary>
        private ShareKnownItemsResult AddKnownItemsOnServer(IReadOnlyList<string> itemIds, long sender)
        {
            if (!ModConfig.Enabled.Value || !ModConfig.AllowShareKnownItems.Value)
            {
                Plugin.DebugLog(
                    $"Ignored known item share from peer {sender}: Mod Enabled or Share Known Items Command Enabled is off.");
                return new ShareKnownItemsResult(ServerRequestStatus.Disabled, itemIds.Count, 0);
            }

            // The host (sender 0) always passes this check.
            if (ModConfig.ShareKnownItemsAdminOnly.Value && !IsAdminOrHost(sender))
            {
                Plugin.DebugLog(
                    $"Ignored known item share from peer {sender}: Restrict Share Known Items Command to Admins is on and the peer is not an admin.");
                return new ShareKnownItemsResult(ServerRequestStatus.AdminOnly, itemIds.Count, 0);
            }

            if (!_discovery.EnsureWorldLoaded())
            {
                return new ShareKnownItemsResult(ServerRequestStatus.NotReady, itemIds.Count, 0);
            }

            var exactItems = new List<string>(itemIds.Count);
            foreach (string itemId in itemIds)
            {
                if (ItemPrefabExists(itemId))
                {
                    exactItems.Add(itemId);
                }
                else
                {
                    Plugin.DebugLog("Skipped shared known item missing on server: " + itemId);
                }
            }

            IReadOnlyList<string> addedItems = _discovery.TryAddServerDiscoveries(exactItems, GetDiscoverer(sender));
            // Only the ids that were newly added are marked as shared by command.
            _discovery.MarkSharedByCommand(addedItems);
            Plugin.DebugLog(
                $"Peer {sender} shared {itemIds.Count} known item(s); {addedItems.Count} were new to this world.");

            if (addedItems.Count > 0)
            {
                if (DiscoveryOriginPolicy.ShouldApplyToHost(sender, isServer: true) && HostCanReceiveDiscoveries())
                {
                    _discoveryApplier.ApplySnapshot(addedItems);
                }
                BroadcastDiscoveries(addedItems, exceptPeer: sender);
            }

            return new ShareKnownItemsResult(ServerRequestStatus.Ok, itemIds.Count, addedItems.Count);
        }

        /// <summary>
        /// Server side of the shared-list request. Unknown senders are rejected before any work is
        /// done.
        /// </summary>
        private void RPC_RequestSharedList(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            if (!IsValidClientSender(sender))
            {
                Plugin.Log.LogWarning($"Rejected shared list request from unknown peer {sender}.");
                return;
            }

            SendSharedList(sender);
        }

        // target 0 answers the host's own window locally, since the server cannot RPC
        // itself. Both paths run the same eligibility checks and the same capped builder.
        private void SendSharedList(long target)
        {
            // The checks run in order and the first one that fails sets the status. A refusal
            // carries only the status int.
            ServerRequestStatus status = ServerRequestStatus.Ok;
            if (!ModConfig.Enabled.Value)
            {
                status = ServerRequestStatus.Disabled;
            }
            else if (!ModConfig.ListKnownEnabled.Value)
            {
                status = ServerRequestStatus.CommandDisabled;
                Plugin.DebugLog($"Refused shared list for peer {target}: "
                    + "List Known Command Enabled is off.");
            }
            else if (ModConfig.SharedListAdminOnly.Value && !IsAdminOrHost(target))
            {
                status = ServerRequestStatus.AdminOnly;
                Plugin.DebugLog($"Refused shared list for peer {target}: "
                    + "Restrict List Known Command to Admins is on and the peer is not an admin.");
            }
            else if (!_discovery.EnsureWorldLoaded())
            {
                status = ServerRequestStatus.NotReady;
            }

            if (status != ServerRequestStatus.Ok)
            {
                var refusal = new ZPackage();
                refusal.Write((int)status);
                SendSharedListPackage(target, refusal);
                return;
            }

            IReadOnlyList<string> snapshot = _discovery.Snapshot;
            Dictionary<string, string> discoverers = _discovery.GetDiscovererNames();
            Dictionary<string, string> modNames = _discovery.GetModNames();
            HashSet<string> sharedByCommand = _discovery.GetSharedByCommand();
            int discovererCount = _discovery.CountDiscoverers();
            // Splits the snapshot with DiscoveryBatch.SplitBySize, which is also given the name
            // tables that go into each part.
            var chunks = DiscoveryBatch.SplitBySize(
                snapshot,
                4096,
                196608,
                discoverers,
                modNames);
            // Always at least one part so a zero-discovery answer still answers.
            if (chunks.Count == 0)
            {
                chunks = new IReadOnlyList<string>[] { new string[0] };
            }

            var packages = new List<ZPackage>(chunks.Count);
            for (int i = 0; i < chunks.Count; i++)
            {
                IReadOnlyList<string> chunk = chunks[i];
                // Layout of each part: status, id count, ids, discoverer table, mod-name table,
                // part header, discoverer count, then one bool per id. RPC_SharedList reads the
                // fields in exactly this order.
                var package = new ZPackage();
                package.Write((int)status);
                package.Write(chunk.Count);
                foreach (string entry in chunk)
                {
                    package.Write(entry);
                }

                // The name tables cover only this chunk's ids, so each part can be read on its
                // own.
                WriteNameTable(package, chunk, discoverers);
                WriteNameTable(package, chunk, modNames);
                WritePart(package, i, chunks.Count);
                package.Write(discovererCount);
                foreach (string entry in chunk)
                {
                    package.Write(sharedByCommand.Contains(entry));
                }

                packages.Add(package);
            }

            // Local delivery needs no pacing.
            if (target != 0)
            {
                SendParts(target, "DiscoverySync_SharedList", packages, $"DiscoverySync_SharedList:{target}");
                return;
            }

            // Local parts are handled one after another within this call.
            foreach (ZPackage package in packages)
            {
                SendSharedListPackage(target, package);
            }
        }

        private void SendSharedListPackage(long target, ZPackage package)
        {
            if (target == 0)
            {
                // Wraps a copy of the written bytes in a new package so the handler starts reading
                // from the beginning.
                RPC_SharedList(0, new ZPackage(package.GetArray()));
            }
            else
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(target, "DiscoverySync_SharedList", package);
            }
        }

        /// <summary>
        /// Shows the shared list window or a refusal message. Multi-part answers are assembled
        /// first and shown only once the last part arrives.
        /// </summary>
        private void RPC_SharedList(long sender, ZPackage package)
        {
            if (!IsFromServer(sender))
            {
                return;
            }

            ServerRequestStatus status;
            try
            {
                // The status is read first; a package that cannot be read at all is only logged.
                status = (ServerRequestStatus)package.ReadInt();
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"Could not read shared list: {exception.Message}");
                return;
            }

            switch (status)
            {
                case ServerRequestStatus.Ok:
                    // The reads follow the writer's field order. sentCount is the declared id
                    // count and is used to tell whether every id survived validation.
                    List<string> itemIds = ReadSnapshot(package, out int sentCount);
                    Dictionary<string, string> discoverers = ReadDiscoverers(package, itemIds, sentCount);
                    Dictionary<string, string> modNames = ReadModNames(package, itemIds, sentCount);
                    // A missing header or a count of 1 means the answer was a single part, which
                    // is shown right away.
                    bool multipart = TryReadPart(package, out int listIndex, out int listCount)
                        && listCount > 1;
                    HashSet<string> sharedByCommand =
                        ReadListExtras(package, itemIds, sentCount, out int characterTotal);
                    if (multipart)
                    {
                        // A first part, or a part with nothing collected yet, starts a fresh assembly.
                        if (listIndex == 0 || _sharedListParts == null)
                        {
                            _sharedListParts = new SharedListParts();
                        }

                        _sharedListParts.Add(itemIds, discoverers, modNames, sharedByCommand);

                        // Not the last part yet, so the window waits.
                        if (listIndex < listCount - 1)
                        {
                            break;
                        }

                        itemIds = _sharedListParts.ItemIds;
                        discoverers = _sharedListParts.Discoverers;
                        modNames = _sharedListParts.ModNames;
                        sharedByCommand = _sharedListParts.SharedByCommand;
                        _sharedListParts = null;
                    }

                    SharedListWindow.Show(new SharedListData(
                        itemIds,
                        discoverers,
                        modNames,
                        sharedByCommand,
                        characterTotal));
                    break;
                case ServerRequestStatus.AdminOnly:
                    ShareKnownItemsFeedback.Show(ModLocalization.Get("list_admin_only"));
                    break;
                case ServerRequestStatus.CommandDisabled:
                    ShareKnownItemsFeedback.Show(ModLocalization.Get("list_disabled"));
                    break;
                case ServerRequestStatus.Disabled:
                    ShareKnownItemsFeedback.Show(ModLocalization.Get("server_disabled"));
                    break;
                // Covers NotReady and any value not named above.
                default:
                    ShareKnownItemsFeedback.Show(ModLocalization.Get("server_not_ready"));
                    break;
            }
        }

        /// <summary>
        /// Counts each per-package reply against the oldest pending share and shows one combined
        /// message when that share's last reply arrives.
        /// </summary>
        private void RPC_SubmitKnownItemsResult(long sender, ZPackage package)
        {
            if (!IsFromServer(sender))
            {
                return;
            }

            try
            {
                var result = new ShareKnownItemsResult(
                    (ServerRequestStatus)package.ReadInt(),
                    package.ReadInt(),
                    package.ReadInt());

                // The oldest tally owns this part; once counting it completes that round,
                // the tally is retired and its total shown.
                if (_pendingShares.Count == 0
                    || !_pendingShares.Peek().Add((int)result.Status, result.Received, result.Added))
                {
                    return;
                }

                ShareReplyTally tally = _pendingShares.Dequeue();
                ShowShareResult(new ShareKnownItemsResult(
                    (ServerRequestStatus)tally.Status, tally.Received, tally.Added));
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"Could not read known item share result: {exception.Message}");
            }
        }

        /// <summary>
        /// For Ok, Received minus Added gives the skipped count. Received 10 with Added 4 gives the
        /// added-with-skipped message (4, 6); Added 4 with none skipped gives the plain added
        /// message; Added 0 gives the already-had message.
        /// </summary>
        private static void ShowShareResult(ShareKnownItemsResult result)
        {
            string message;
            switch (result.Status)
            {
                case ServerRequestStatus.Ok:
                    int skipped = result.Received - result.Added;
                    message = result.Added > 0
                        ? ModLocalization.Format("share_added", result.Added)
                        : ModLocalization.Get("share_already_had_items");
                    if (result.Added > 0 && skipped > 0)
                    {
                        message = ModLocalization.Format("share_added_with_skipped", result.Added, skipped);
                    }
                    break;
                case ServerRequestStatus.Disabled:
                    message = ModLocalization.Get("share_disabled");
                    break;
                case ServerRequestStatus.AdminOnly:
                    message = ModLocalization.Get("share_admin_only");
                    break;
                // CommandDisabled and NotReady both show the not-ready message here.
                default:
                    message = ModLocalization.Get("server_not_ready");
                    break;
            }

            ShareKnownItemsFeedback.Show(message);
        }

        /// <summary>
        /// Writes status, received and added in the order RPC_SubmitKnownItemsResult reads them.
        /// </summary>
        private static ZPackage WriteShareResult(ShareKnownItemsResult result)
        {
            var package = new ZPackage();
            package.Write((int)result.Status);
            package.Write(result.Received);
            package.Write(result.Added);
            return package;
        }

        /// <summary>
        /// The result of one share, either for a single package or totalled over a whole tally.
        /// </summary>
        private readonly struct ShareKnownItemsResult
        {
            public ShareKnownItemsResult(ServerRequestStatus status, int received, int added)
            {
                Status = status;
                Received = received;
                Added = added;
            }

            public ServerRequestStatus Status { get; }
            public int Received { get; }
            public int Added { get; }
        }

        private void RPC_ApplyDiscovery(long sender, string itemId)
        {
            // Live pushes are gated through ReceiveRemoteDiscovery's consent check.
            if (!IsFromServer(sender) || !Plugin.Session.AcceptRemoteDiscoveries)
            {
                return;
            }

            ReceiveRemoteDiscovery(itemId, live: true);
        }

        /// <summary>
        /// Server side of the consent request. It answers with the status and, for an accepted
        /// character, the catch-up snapshot.
        /// </summary>
        private void RPC_RequestSnapshot(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            if (!IsValidClientSender(sender))
            {
                Plugin.Log.LogWarning($"Rejected snapshot request from unknown peer {sender}.");
                return;
            }

            Plugin.DebugLog("Discovery consent request received from client.");
            SendDiscoveryConsentStatus(sender);
        }

        /// <summary>
        /// Receives catch-up snapshots and broadcast batches from the server. Only characters that
        /// accepted updates apply them.
        /// </summary>
        private void RPC_Snapshot(long sender, ZPackage package)
        {
            if (!IsFromServer(sender))
            {
                return;
            }

            if (!Plugin.Session.AcceptRemoteDiscoveries)
            {
                Plugin.DebugLog("Ignored shared discovery snapshot: "
                    + "this character has not accepted updates.");
                return;
            }

            List<string> itemIds = ReadSnapshot(package);

            // Broadcast and confirmation-style batches have no part header, so they are applied
            // immediately; catch-up parts carry a header with a count above 1.
            if (TryReadPart(package, out int partIndex, out int partCount) && partCount > 1)
            {
                // Parts are collected until the last one arrives, then applied together.
                if (partIndex == 0)
                {
                    // A new first part throws away leftovers from a transfer that was abandoned
                    // partway.
                    _catchUpParts.Clear();
                }

                _catchUpParts.AddRange(itemIds);
                if (partIndex < partCount - 1)
                {
                    Plugin.DebugLog(
                        $"Snapshot part {partIndex + 1} of {partCount} received.");
                    return;
                }

                // The collected list is copied before the buffer is cleared so the batch handed to
                // the applier stays intact.
                itemIds = new List<string>(_catchUpParts);
                _catchUpParts.Clear();
            }

            ApplySharedBatch(itemIds);
        }

        /// <summary>
        /// Checks consent again because the host delivers its own snapshot here without going
        /// through RPC_Snapshot.
        /// </summary>
        private void ApplySharedBatch(List<string> itemIds)
        {
            if (!Plugin.Session.AcceptRemoteDiscoveries)
            {
                Plugin.DebugLog("Ignored shared discovery snapshot: this character has not accepted updates.");
                return;
            }

            Plugin.DebugLog($"Snapshot received with {itemIds.Count} discovery ID(s).");
            _discoveryApplier.ApplySnapshot(itemIds);
        }

        // Every incoming discovery passes the same consent gate. A packet already queued
        // when the player declines is refused here.
        private void ReceiveRemoteDiscovery(string itemId, bool live)
        {
            if (!Plugin.Session.AcceptRemoteDiscoveries)
            {
                Plugin.DebugLog("Ignored shared discovery '" + itemId
                    + "': this character has not accepted updates.");
                return;
            }

            if (!DiscoveryValidator.IsValidItemId(itemId))
            {
                Plugin.Log.LogWarning($"Rejected invalid discovery {(live ? "broadcast" : "snapshot")}.");
                return;
            }

            if (live)
            {
                Plugin.DebugLog("Live discovery RPC received: " + itemId);
            }

            _discoveryApplier.ApplyOrQueue(itemId);
        }

        /// <summary>
        /// Sends one unpaced RPC per consenting remote peer, the submitter included.
        /// </summary>
        private void BroadcastDiscovery(string itemId)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                return;
            }

            List<ZNetPeer> peers = GetRemotePeers();
            Plugin.DebugLog($"Broadcasting discovery '{itemId}' to {peers.Count} remote peer(s).");
            foreach (ZNetPeer peer in peers)
            {
                if (CanReceiveDiscoveries(peer))
                {
                    Plugin.DebugLog($"Sending live discovery '{itemId}' to peer routed ID {peer.m_uid}.");
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "DiscoverySync_ApplyDiscovery", itemId);
                }
            }
        }

        /// <summary>
        /// Builds the batches once and writes a fresh set of packages for each eligible peer. Each
        /// set is sent as its own paced transfer.
        /// </summary>
        private void BroadcastDiscoveries(IReadOnlyList<string> itemIds, long exceptPeer)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                return;
            }

            List<ZNetPeer> peers = GetRemotePeers();
            peers.RemoveAll(peer => peer.m_uid == exceptPeer);
            peers.RemoveAll(peer => !CanReceiveDiscoveries(peer));
            Plugin.DebugLog(
                $"Broadcasting {itemIds.Count} discoveries to {peers.Count} remote peer(s).");
            var batches = DiscoveryBatch.Split(itemIds, 512);
            foreach (ZNetPeer peer in peers)
            {
                var packages = new List<ZPackage>(batches.Count);
                foreach (IReadOnlyList<string> batch in batches)
                {
                    packages.Add(WriteSnapshot(batch));
                }

                // No replaceKey — these peers are distinct.
                SendParts(peer.m_uid, "DiscoverySync_Snapshot", packages, replaceKey: null);
            }
        }

        /// <summary>
        /// Sends every remote peer its consent status again, which also triggers a catch-up
        /// snapshot for accepted characters that have not had one yet this session.
        /// </summary>
        public void SendStatusToConnectedPlayers()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                return;
            }

            List<ZNetPeer> peers = GetRemotePeers();
            foreach (ZNetPeer peer in peers)
            {
                // A peer still completing its handshake has no character id yet.
                if (!peer.m_characterID.IsNone())
                {
                    SendDiscoveryConsentStatus(peer.m_uid);
                }
            }
        }

        /// <summary>
        /// Skips null entries, peers flagged as the server, and uid 0, which stands for the local
        /// host in this code.
        /// </summary>
        private static List<ZNetPeer> GetRemotePeers()
        {
            var peers = new List<ZNetPeer>();
            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
            {
                if (peer != null && !peer.m_server && peer.m_uid != 0)
                {
                    peers.Add(peer);
                }
            }

            return peers;
        }

        /// <summary>
        /// Answers a consent request for one peer. A character that cannot be identified gets
        /// Prompt and no snapshot.
        /// </summary>
        private void SendDiscoveryConsentStatus(long target)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !_discovery.EnsureWorldLoaded())
            {
                return;
            }

            if (!TryGetCharacter(target, out CharacterIdentity character))
            {
                Plugin.Log.LogWarning(
                    $"Could not determine character identity for peer {target}; discovery updates remain disabled.");
                SendConsentStatus(target, ConsentStatus.Prompt);
                return;
            }

            _discovery.MarkConsentPending(character);
            // Any stored status other than Accepted or Declined maps to Prompt.
            ConsentStatus status = _discovery.GetConsentStatus(character) switch
            {
                CharacterConsentStatus.Accepted => ConsentStatus.Accepted,
                CharacterConsentStatus.Declined => ConsentStatus.Declined,
                _ => ConsentStatus.Prompt
            };

            Plugin.DebugLog($"Sending discovery consent status '{status}' to character {character} (peer {target}).");
            SendConsentStatus(target, status);
            // Not forced, so a peer that already received its catch-up this session does not get
            // it again.
            if (status == ConsentStatus.Accepted)
            {
                SendSnapshot(target);
            }
        }

        private void RPC_SetConsentDeclined(long sender, bool declined)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !IsValidClientSender(sender))
            {
                Plugin.Log.LogWarning($"Rejected discovery consent update from unknown peer {sender}.");
                return;
            }

            SetDiscoveryConsent(sender, declined);
        }

        /// <summary>
        /// Saves the character's choice and reports it back. Failed is sent when the character or
        /// the world state cannot be read.
        /// </summary>
        private void SetDiscoveryConsent(long sender, bool declined)
        {
            if (!ModConfig.Enabled.Value)
            {
                Plugin.DebugLog($"Ignored discovery consent choice from peer {sender}: Mod Enabled is off.");
                return;
            }

            if (!TryGetCharacter(sender, out CharacterIdentity character) || !_discovery.EnsureWorldLoaded())
            {
                Plugin.Log.LogWarning(
                    $"Could not save discovery consent for peer {sender}: character identity or world state is unavailable.");
                SendConsentStatus(sender, ConsentStatus.Failed);
                return;
            }

            _discovery.SetDiscoveryConsent(character, !declined);
            ConsentStatus status = declined ? ConsentStatus.Declined : ConsentStatus.Accepted;
            Plugin.DebugLog(
                $"Saved discovery consent choice for character {character} (peer {sender}): status='{status}'.");
            SendConsentStatus(sender, status);
            if (!declined)
            {
                // Forced so that accepting again always delivers the current list, even when a
                // catch-up was already sent this session.
                SendSnapshot(sender, force: true);
            }
        }

        /// <summary>
        /// Client side of the consent status. It updates the session's consent, resends pending
        /// discoveries and drives the welcome and status UI.
        /// </summary>
        private void RPC_DiscoveryConsent(long sender, int statusValue)
        {
            if (!IsFromServer(sender))
            {
                return;
            }

            // Rejects any int outside the members of ConsentStatus (0 to 3).
            if (!Enum.IsDefined(typeof(ConsentStatus), statusValue))
            {
                Plugin.Log.LogWarning($"Rejected invalid discovery consent response: {statusValue}.");
                return;
            }

            if (!ModConfig.Enabled.Value)
            {
                Plugin.DebugLog("Ignored discovery consent status from the server: Mod Enabled is off.");
                return;
            }

            var status = (ConsentStatus)statusValue;
            Plugin.DebugLog($"Received discovery consent status '{status}' from the server.");
            // Set before anything else so that pushes arriving afterwards see the new consent.
            Plugin.Session.SetRemoteDiscoveryConsent(status == ConsentStatus.Accepted);
            // Runs for every status, including Declined, because resending this character's own
            // discoveries does not depend on receiving updates.
            ResendUnconfirmedDiscoveries();

            if (status == ConsentStatus.Prompt)
            {
                if (!WorldContext.TryGetCurrentWorldId(out string ravenWorldId))
                {
                    Plugin.Log.LogWarning(
                        "Could not show Munin's discovery welcome because the current world is unavailable.");
                    return;
                }
                MuninConsentRaven.QueueWelcome(ravenWorldId);
            }
            else if (status == ConsentStatus.Failed)
            {
                MuninConsentRaven.ReceiveConsentFailure();
            }
            else
            {
                DiscoveryConsentPrompt.Close();
                MuninConsentRaven.ReceiveConsentStatus(status == ConsentStatus.Accepted);
            }
        }

        /// <summary>
        /// For target 0 the handler is called directly with sender 0, which IsFromServer accepts
        /// when running as the host.
        /// </summary>
        private void SendConsentStatus(long target, ConsentStatus status)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            if (target == 0)
            {
                RPC_DiscoveryConsent(0, (int)status);
            }
            else
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    target,
                    "DiscoverySync_DiscoveryConsent",
                    (int)status);
            }
        }

        /// <summary>
        /// A peer whose character identity cannot be found never receives discoveries.
        /// </summary>
        private bool CanReceiveDiscoveries(ZNetPeer peer)
        {
            return CharacterIdentity.TryFromPeer(peer, out CharacterIdentity character)
                   && _discovery.CanReceiveDiscoveries(character);
        }

        private bool HostCanReceiveDiscoveries()
        {
            return Player.m_localPlayer != null
                   && CharacterIdentity.TryFromLocalHost(out CharacterIdentity character)
                   && _discovery.CanReceiveDiscoveries(character);
        }

        /// <summary>
        /// Null means the discovery is recorded without a known discoverer.
        /// </summary>
        private static CharacterIdentity? GetDiscoverer(long sender)
        {
            return TryGetCharacter(sender, out CharacterIdentity character) ? character : null;
        }

        /// <summary>
        /// Sender 0 resolves to the host's own character; any other sender is looked up among the
        /// connected peers.
        /// </summary>
        private static bool TryGetCharacter(long sender, out CharacterIdentity character)
        {
            if (sender == 0)
            {
                return CharacterIdentity.TryFromLocalHost(out character);
            }

            return CharacterIdentity.TryFromPeer(ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null, out character);
        }

        /// <summary>
        /// Writes the count, then the ids. ReadSnapshot reads the same layout, and any field
        /// written afterwards follows the list.
        /// </summary>
        private static ZPackage WriteSnapshot(IReadOnlyList<string> itemIds)
        {
            var package = new ZPackage();
            package.Write(itemIds.Count);
            foreach (string itemId in itemIds)
            {
                package.Write(itemId);
            }

            return package;
        }

        // Multipart transport: a part's index and the part count follow its list, so
        // ReadSnapshot and the list readers still begin at the package's start.
        private static void WritePart(ZPackage package, int index, int count)
        {
            package.Write(index);
            package.Write(count);
        }

        // A package without a readable part header is taken as a single-part transfer.
        private static bool TryReadPart(ZPackage package, out int index, out int count)
        {
            index = 0;
            count = 1;

            try
            {
                if (package.GetPos() >= package.Size())
                {
                    return false;
                }

                int partIndex = package.ReadInt();
                int partCount = package.ReadInt();
                // For example, index 2 with count 2, a count of 0 or a negative index is rejected
                // and read as a single part.
                if (partCount < 1 || partIndex < 0 || partIndex >= partCount)
                {
                    return false;
                }

                index = partIndex;
                count = partCount;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the discoverer count and the per-id shared-by-command flags. characterCount is -1
        /// when the value is missing or negative.
        /// </summary>
        private static HashSet<string> ReadListExtras(ZPackage package, List<string> itemIds, int sentCount,
            out int characterCount)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            characterCount = -1;

            try
            {
                if (package.GetPos() >= package.Size())
                {
                    return result;
                }

                int count = package.ReadInt();
                characterCount = count >= 0 ? count : -1;
                // When some ids were dropped during reading, the bool column can no longer be
                // matched to the ids, so no flags are read; the count above is still kept.
                if (sentCount != itemIds.Count)
                {
                    return result;
                }

                foreach (string itemId in itemIds)
                {
                    if (package.ReadBool())
                    {
                        result.Add(itemId);
                    }
                }
            }
            catch (Exception exception)
            {
                Plugin.DebugLog("Shared list had no readable extra details: " + exception.Message);
            }

            return result;
        }

        // Distinct strings go over the wire once and are referenced by index; -1 marks
        // an id without a name.
        private static void WriteNameTable(
            ZPackage package,
            IReadOnlyList<string> itemIds,
            IReadOnlyDictionary<string, string> namesByItem)
        {
            var uniqueNames = new List<string>();
            var indexByName = new Dictionary<string, int>(StringComparer.Ordinal);
            var references = new int[itemIds.Count];
            for (int i = 0; i < itemIds.Count; i++)
            {
                references[i] = -1;
                if (namesByItem.TryGetValue(itemIds[i], out string name))
                {
                    if (!indexByName.TryGetValue(name, out int index))
                    {
                        index = uniqueNames.Count;
                        uniqueNames.Add(name);
                        indexByName[name] = index;
                    }

                    references[i] = index;
                }
            }

            package.Write(uniqueNames.Count);
            foreach (string name in uniqueNames)
            {
                package.Write(name);
            }

            foreach (int reference in references)
            {
                package.Write(reference);
            }
        }

        /// <summary>
        /// Reads one name table as written by WriteNameTable. The result is empty when ids were
        /// dropped, because the references are aligned to the ids as they were sent.
        /// </summary>
        private static Dictionary<string, string> ReadModNames(
            ZPackage package,
            List<string> itemIds,
            int sentCount)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (sentCount != itemIds.Count)
            {
                return result;
            }

            try
            {
                if (package.GetPos() >= package.Size())
                {
                    return result;
                }

                int uniqueCount = package.ReadInt();
                if (!DiscoveryBatch.IsValidCount(uniqueCount))
                {
                    return result;
                }

                var uniqueNames = new string[uniqueCount];
                for (int i = 0; i < uniqueCount; i++)
                {
                    uniqueNames[i] = package.ReadString();
                }

                for (int i = 0; i < itemIds.Count; i++)
                {
                    int reference = package.ReadInt();
                    // A reference is used only when it lies inside the table and its name passes
                    // CharacterKey.IsValidPart; otherwise that id gets no name.
                    if (reference >= 0 && reference < uniqueNames.Length
                        && CharacterKey.IsValidPart(uniqueNames[reference]))
                    {
                        result[itemIds[i]] = uniqueNames[reference];
                    }
                }
            }
            catch (Exception exception)
            {
                Plugin.DebugLog("Shared list had no readable mod names: " + exception.Message);
            }

            return result;
        }

        /// <summary>
        /// Same table layout as ReadModNames, read for the discoverer names, which come first in
        /// the package.
        /// </summary>
        private static Dictionary<string, string> ReadDiscoverers(
            ZPackage package,
            List<string> itemIds,
            int sentCount)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (sentCount != itemIds.Count)
            {
                return result;
            }

            try
            {
                if (package.GetPos() >= package.Size())
                {
                    return result;
                }

                int uniqueCount = package.ReadInt();
                if (!DiscoveryBatch.IsValidCount(uniqueCount))
                {
                    return result;
                }

                var uniqueNames = new string[uniqueCount];
                for (int i = 0; i < uniqueCount; i++)
                {
                    uniqueNames[i] = package.ReadString();
                }

                for (int i = 0; i < itemIds.Count; i++)
                {
                    int reference = package.ReadInt();
                    if (reference >= 0 && reference < uniqueNames.Length
                        && CharacterKey.IsValidPart(uniqueNames[reference]))
                    {
                        result[itemIds[i]] = uniqueNames[reference];
                    }
                }
            }
            catch (Exception exception)
            {
                Plugin.DebugLog("Shared list had no readable discoverer names: " + exception.Message);
            }

            return result;
        }

        private static List<string> ReadSnapshot(ZPackage package)
        {
            return ReadSnapshot(package, out _);
        }

        /// <summary>
        /// sentCount is the declared count. The returned list can be shorter when ids fail
        /// validation or reading stops early, and callers compare the two to tell.
        /// </summary>
        private static List<string> ReadSnapshot(ZPackage package, out int sentCount)
        {
            var itemIds = new List<string>();
            sentCount = 0;
            int count;
            try
            {
                count = package.ReadInt();
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"Rejected unreadable shared discovery snapshot: {exception.Message}");
                return itemIds;
            }

            if (!DiscoveryBatch.IsValidCount(count))
            {
                Plugin.Log.LogWarning($"Rejected shared discovery snapshot with invalid size: {count}");
                return itemIds;
            }

            sentCount = count;
            for (int i = 0; i < count; i++)
            {
                string itemId;
                try
                {
                    itemId = package.ReadString();
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning($"Stopped reading malformed shared discovery snapshot: {exception.Message}");
                    // Stops at the first string that cannot be read and keeps the ids read before
                    // it.
                    break;
                }

                if (DiscoveryValidator.IsValidItemId(itemId))
                {
                    itemIds.Add(itemId);
                }
            }

            return itemIds;
        }

        // The host delivers its own answers locally with sender 0; a client accepts
        // these messages only from the server it is connected to.
        private static bool IsFromServer(long sender)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                return sender == 0;
            }

            return ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.GetServerPeerID();
        }

        /// <summary>
        /// Sender 0 is refused because the host never reaches these handlers over RPC. Any other
        /// sender must be a currently connected peer.
        /// </summary>
        private static bool IsValidClientSender(long sender)
        {
            if (sender == 0 || ZRoutedRpc.instance == null)
            {
                return false;
            }

            return ZNet.instance != null && ZNet.instance.GetPeer(sender) != null;
        }

        /// <summary>
        /// The host always counts as an admin. A peer counts only when ZNet.IsAdmin accepts its
        /// socket's host name.
        /// </summary>
        private static bool IsAdminOrHost(long sender)
        {
            if (sender == 0)
            {
                return true;
            }

            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            if (peer?.m_socket == null)
            {
                return false;
            }

            return ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }

        /// <summary>
        /// An empty item list means ObjectDB is not loaded yet, so every prefab lookup would fail.
        /// </summary>
        private static bool IsItemDatabaseReady()
        {
            return ObjectDB.instance != null && ObjectDB.instance.m_items.Count > 0;
        }

        private static bool ItemPrefabExists(string itemId)
        {
            return ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(itemId) != null;
        }

        // Sent as an int, so an existing member's value must not change.
        private enum ConsentStatus
        {
            Prompt = 0,
            Accepted = 1,
            Declined = 2,
            /// <summary>
            /// Sent when the server could not save the choice.
            /// </summary>
            Failed = 3
        }

        // Values frozen for the same reason as ConsentStatus.
        private enum ServerRequestStatus
        {
            Ok = 0,
            Disabled = 1,
            NotReady = 2,
            AdminOnly = 3,
            /// <summary>
            /// Sent when the list command is switched off while the mod itself is enabled.
            /// </summary>
            CommandDisabled = 4
        }

        // Collects a multi-part shared list until its last part arrives.
        private sealed class SharedListParts
        {
            public List<string> ItemIds { get; } = new List<string>();
            public Dictionary<string, string> Discoverers { get; } =
                new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, string> ModNames { get; } =
                new Dictionary<string, string>(StringComparer.Ordinal);
            public HashSet<string> SharedByCommand { get; } = new HashSet<string>(StringComparer.Ordinal);

            public void Add(
                List<string> itemIds,
                Dictionary<string, string> discoverers,
                Dictionary<string, string> modNames,
                HashSet<string> sharedByCommand)
            {
                // Ids are appended in arrival order. For the name maps a later part's entry
                // overwrites an earlier one with the same key.
                ItemIds.AddRange(itemIds);
                SharedByCommand.UnionWith(sharedByCommand);
                foreach (KeyValuePair<string, string> pair in discoverers)
                {
                    Discoverers[pair.Key] = pair.Value;
                }

                foreach (KeyValuePair<string, string> pair in modNames)
                {
                    ModNames[pair.Key] = pair.Value;
                }
            }
        }
    }
}
