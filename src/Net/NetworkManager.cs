/*
 * Runs one shared multiplayer session over an ENet peer in one of three roles: a host that also
 * plays in slot 0, a dedicated server with no local player, or a client. Clients register their
 * name by RPC, and the server assigns slots in arrival order and pushes the full lobby list back
 * to every peer. StartMatch sends one random seed to all peers, and only the server builds the
 * GameSession. From then on, clients send their buttons each frame, and the server steps the
 * simulation every physics tick and broadcasts serialized snapshots. In dedicated mode, a tick
 * counter starts matches automatically and returns players to the lobby after each match.
 */
using System.Collections.Generic;
using BlastGrid.Sim;
using Godot;

namespace BlastGrid.Net
{
    /// <summary>
    /// Envelope reseau : accueille les joueurs, les ordonne par slot, possede la simulation unique.
    /// Le serveur fait avancer la simulation a partir des entrees recues et diffuse des
    /// snapshots ; les clients envoient leurs entrees et appliquent les snapshots recus.
    /// </summary>
    public partial class NetworkManager : Node
    {
        public const int DefaultPort = 24240;

        // --- etat observable ---
        public bool IsServer => Multiplayer.MultiplayerPeer != null && Multiplayer.IsServer();
        public bool InSession { get; private set; }
        public bool DedicatedMode { get; private set; }
        public int LocalSlot { get; private set; } = -1;
        public string LocalName { get; private set; } = "Joueur";

        /// <summary>
        /// One lobby entry; Slot equals the entry's index in Lobby after each UpdateLobby rebuild.
        /// </summary>
        public sealed class LobbyPlayer
        {
            public long PeerId;
            public int Slot;
            public string Name;
        }

        /// <summary>
        /// Lobby order defines slot numbers: UpdateLobby rebuilds it with Slot = index, so after a
        /// removal the next broadcast closes the gaps.
        /// </summary>
        public readonly List<LobbyPlayer> Lobby = new();
        /// <summary>
        /// Names captured at match start, indexed by slot; stays empty until BeginMatch runs.
        /// </summary>
        public string[] SlotNames = System.Array.Empty<string>();

        public event System.Action LobbyChanged;
        public event System.Action MatchStarted;
        public event System.Action<Snapshot> SnapshotReceived;
        public event System.Action<string> ConnectionClosed;

        /// <summary>Serveur dedie : retour au lobby sans quitter le processus.</summary>
        public event System.Action ReturnedToLobby;

        // --- etat reseau ---
        private readonly Dictionary<int, byte> currentInputs = new();   // serveur : boutons par slot
        /// <summary>
        /// On the server, AddLobbyPlayer fills this map and UpdateLobby renumbers it, so a peer's
        /// slot can change when an earlier player leaves the lobby.
        /// </summary>
        private readonly Dictionary<long, int> peerToSlot = new();      // serveur : peer -> slot
        private GameSession session;                                    // serveur : simulations des manches
        private byte localButtons;
        private bool gameRunning;

        // --- cycle de vie du serveur dedie (tics serveur) ---
        private int dedicatedStartTicks;   // tics entre 2 joueurs connectes et le depart d'un match
        /// <summary>
        /// Counts consecutive ticks spent in SessionPhase.MatchEnd, and drops back to zero whenever
        /// the phase is anything else.
        /// </summary>
        private int dedicatedResetTicks;   // tics entre la fin d'un match et le retour au lobby
        private const int DedicatedStartDelayTicks = 600;   // 10 s
        private const int DedicatedResetDelayTicks = 600;   // 10 s

        public Snapshot LatestSnapshot { get; private set; }
        public Snapshot PreviousSnapshot { get; private set; }
        public double LatestSnapshotTime { get; private set; }
        public double PreviousSnapshotTime { get; private set; }

        public override void _Ready()
        {
            Multiplayer.PeerConnected += OnPeerConnected;
            Multiplayer.PeerDisconnected += OnPeerDisconnected;
            Multiplayer.ConnectedToServer += OnConnectedToServer;
            Multiplayer.ConnectionFailed += () => CloseWithMessage("Connexion impossible.");
            Multiplayer.ServerDisconnected += () => CloseWithMessage("Serveur deconnecte.");
        }

        // ---------------------------------------------------------------- connexion

        public Error Host(string playerName, int port = DefaultPort)
        {
            // The server peer is always unique id 1 in Godot, which is why the host registers
            // itself directly under peer 1.
            LocalName = Sanitize(playerName);
            var peer = new ENetMultiplayerPeer();
            // Three remote clients plus the host fill SimConstants.MaxPlayers slots when it is
            // four, as the dedicated comment states.
            Error err = peer.CreateServer(port, maxClients: 3);
            if (err != Error.Ok) return err;

            Multiplayer.MultiplayerPeer = peer;
            InSession = true;
            Lobby.Clear();
            peerToSlot.Clear();
            // The host goes into the lobby before any client can register, so it gets Lobby.Count
            // = 0.
            AddLobbyPlayer(1, LocalName);   // l'hote occupe le slot 0
            LocalSlot = 0;
            LobbyChanged?.Invoke();
            return Error.Ok;
        }

        /// <summary>
        /// Serveur dedie : pas de joueur local, les guests occupent les slots 0 a 3.
        /// </summary>
        public Error HostDedicated(int port = DefaultPort)
        {
            var peer = new ENetMultiplayerPeer();
            Error err = peer.CreateServer(port, maxClients: SimConstants.MaxPlayers);   // 4 guests
            if (err != Error.Ok) return err;

            Multiplayer.MultiplayerPeer = peer;
            InSession = true;
            DedicatedMode = true;
            // With no local player, SetLocalInput never writes into currentInputs, because
            // LocalSlot stays negative.
            LocalSlot = -1;
            Lobby.Clear();
            peerToSlot.Clear();
            dedicatedStartTicks = 0;
            GD.Print($"[net] serveur dedie a l'ecoute sur le port UDP {port}");
            LobbyChanged?.Invoke();
            return Error.Ok;
        }

        public Error Join(string playerName, string address, int port = DefaultPort)
        {
            LocalName = Sanitize(playerName);
            var peer = new ENetMultiplayerPeer();
            Error err = peer.CreateClient(address, port);
            if (err != Error.Ok) return err;

            Multiplayer.MultiplayerPeer = peer;
            InSession = true;
            // The slot stays -1 until the server's first UpdateLobby lists this peer's unique id.
            Lobby.Clear();
            return Error.Ok;
        }

        /// <summary>
        /// Resets every role's state, then closes and detaches the peer so IsServer becomes false.
        /// Afterwards Host, HostDedicated or Join can be called again.
        /// </summary>
        public void Leave()
        {
            gameRunning = false;
            session = null;
            InSession = false;
            DedicatedMode = false;
            LocalSlot = -1;
            Lobby.Clear();
            peerToSlot.Clear();
            LatestSnapshot = null;
            PreviousSnapshot = null;
            if (Multiplayer.MultiplayerPeer != null)
            {
                Multiplayer.MultiplayerPeer.Close();
                Multiplayer.MultiplayerPeer = null;
            }
        }

        private void CloseWithMessage(string message)
        {
            Leave();
            // The state is already cleared when listeners receive the message, so they see
            // InSession false.
            ConnectionClosed?.Invoke(message);
        }

        /// <summary>
        /// Trims the name, replaces an empty result with "Joueur" and keeps at most 12 characters,
        /// so "  ABCDEFGHIJKLMNOP " becomes "ABCDEFGHIJKL". A null name is treated as empty.
        /// </summary>
        private static string Sanitize(string name)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) name = "Joueur";
            return name.Length <= 12 ? name : name.Substring(0, 12);
        }

        // ---------------------------------------------------------------- lobby

        private void OnConnectedToServer()
        {
            // Registration is the client's first message, and the server answers it with the full
            // lobby through UpdateLobby.
            RpcId(1, MethodName.RegisterPlayer, LocalName);
        }

        private void OnPeerConnected(long id) { /* l'inscription arrive par RPC */ }

        private void OnPeerDisconnected(long id)
        {
            // Only the server keeps peerToSlot, so a client ignores this event.
            if (!IsServer) return;
            if (peerToSlot.TryGetValue(id, out int slot))
            {
                peerToSlot.Remove(id);
                Lobby.RemoveAll(p => p.PeerId == id);
                // During a match the slot stays in the simulation but is flagged disconnected. The
                // lobby is only re-broadcast between matches, so the Lobby entry is removed
                // silently while a game runs.
                session?.SetConnected(slot, false);
                if (!gameRunning) BroadcastLobby();
            }
        }

        private void AddLobbyPlayer(long peerId, string name)
        {
            // The slot is the current lobby size, so the first remote player after the host gets
            // 1, and on a dedicated server the first player gets 0.
            int slot = Lobby.Count;
            Lobby.Add(new LobbyPlayer { PeerId = peerId, Slot = slot, Name = name });
            peerToSlot[peerId] = slot;
        }

        [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void RegisterPlayer(string name)
        {
            if (!IsServer) return;
            long sender = Multiplayer.GetRemoteSenderId();
            // A repeated RegisterPlayer from an already seated peer is ignored rather than giving
            // that peer a second slot.
            if (peerToSlot.ContainsKey(sender)) return;   // deja inscrit : un seul slot par peer
            // Late joiners and overflow peers are kicked instead of being queued.
            if (gameRunning || Lobby.Count >= SimConstants.MaxPlayers)
            {
                Multiplayer.MultiplayerPeer.DisconnectPeer((int)sender);
                return;
            }
            AddLobbyPlayer(sender, Sanitize(name));
            BroadcastLobby();
        }

        private void BroadcastLobby()
        {
            string[] names = new string[Lobby.Count];
            long[] peers = new long[Lobby.Count];
            for (int i = 0; i < Lobby.Count; i++)
            {
                names[i] = Lobby[i].Name;
                peers[i] = Lobby[i].PeerId;
            }
            // Rpc does not run the method locally, so the server calls UpdateLobby itself to keep
            // its own Lobby and LocalSlot in step.
            Rpc(MethodName.UpdateLobby, names, peers);
            UpdateLobby(names, peers);   // et localement pour l'hote
        }

        [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void UpdateLobby(string[] names, long[] peers)
        {
            Lobby.Clear();
            for (int i = 0; i < names.Length; i++)
            {
                Lobby.Add(new LobbyPlayer { PeerId = peers[i], Slot = i, Name = names[i] });
                // The server renumbers peerToSlot to the broadcast order; clients never touch that
                // map.
                if (IsServer) peerToSlot[peers[i]] = i;
                if (peers[i] == Multiplayer.GetUniqueId()) LocalSlot = i;
            }
            LobbyChanged?.Invoke();
        }

        // ---------------------------------------------------------------- depart

        /// <summary>Serveur uniquement. Lance le match avec les joueurs du lobby.</summary>
        public void StartMatch()
        {
            // A dedicated server needs two humans to start a match, while a host can start alone.
            int minHumans = DedicatedMode ? 2 : 1;
            if (!IsServer || gameRunning || Lobby.Count < minHumans) return;

            // Two 32-bit random draws are combined into one 64-bit seed: the first fills the low
            // half and the second, shifted left by 32, fills the high half.
            ulong seed = (ulong)GD.Randi() | ((ulong)GD.Randi() << 32);
            string[] names = new string[Lobby.Count];
            for (int i = 0; i < Lobby.Count; i++) names[i] = Lobby[i].Name;

            // Every peer receives the same seed and name list; the direct call then starts the
            // match on the server, because Rpc skips the sender.
            Rpc(MethodName.BeginMatch, seed, names);
            BeginMatch(seed, names);
        }

        [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void BeginMatch(ulong seed, string[] names)
        {
            GD.Print($"[net] match demarre seed={seed} joueurs={names.Length} role={(IsServer ? "serveur" : "client")}");
            SlotNames = names;
            LatestSnapshot = null;
            PreviousSnapshot = null;

            if (IsServer)
            {
                // All lobby slots start as connected, 0 through names.Length - 1.
                var connected = new List<int>();
                for (int i = 0; i < names.Length; i++) connected.Add(i);
                session = new GameSession(seed, connected);
                // Old inputs are dropped so that a previous match's buttons do not carry over.
                currentInputs.Clear();
            }
            gameRunning = true;
            MatchStarted?.Invoke();
        }

        // ---------------------------------------------------------------- boucle de jeu

        public void SetLocalInput(byte buttons)
        {
            // The value is stored even outside a match, but it is only sent or used while
            // gameRunning is true.
            localButtons = buttons;
            if (!gameRunning) return;
            if (IsServer)
            {
                if (LocalSlot >= 0) currentInputs[LocalSlot] = buttons;
            }
            else
            {
                // Sent unreliable-ordered to the server (peer 1), so a lost packet is simply
                // replaced by the next frame's buttons.
                RpcId(1, MethodName.SubmitInput, buttons);
            }
        }

        [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered)]
        private void SubmitInput(byte buttons)
        {
            if (!IsServer || session == null) return;
            long sender = Multiplayer.GetRemoteSenderId();
            // Inputs from senders without a slot are dropped. A stored value persists until that
            // peer sends a new one, so held buttons remain held between packets.
            if (peerToSlot.TryGetValue(sender, out int slot)) currentInputs[slot] = buttons;
        }

        public override void _PhysicsProcess(double delta)
        {
            if (!IsServer) return;

            // The lifecycle runs before the gameRunning check, so it can start a match while none
            // is running.
            if (DedicatedMode) TickDedicatedLifecycle();
            if (!gameRunning || session == null) return;

            // Le serveur fait avancer la simulation avec les entrees recues et diffuse un
            // snapshot tous les 3 tics, ou a chaque tic hors de la phase de jeu.
            session.Step(currentInputs);

            // For example, if SnapshotEveryTicks is 3, ticks 3, 6 and 9 broadcast during Playing,
            // while every tick broadcasts in the other phases.
            if (session.Sim.Tick % SimConstants.SnapshotEveryTicks == 0 || session.Phase != SessionPhase.Playing)
            {
                var snapshot = Snapshot.Capture(session);
                byte[] data = snapshot.Serialize();
                Rpc(MethodName.ReceiveSnapshot, data);
                // The server applies its own snapshot directly, so the host's view takes the same
                // ApplySnapshot path as a client's.
                ApplySnapshot(snapshot);
            }
        }

        // ---------------------------------------------------------------- serveur dedie

        /// <summary>
        /// Tourne a chaque tic serveur. Attend le nombre de joueurs (depart automatique),
        /// puis apres la fin du match renvoie les joueurs connectes au lobby,
        /// pret pour le match suivant.
        /// </summary>
        private void TickDedicatedLifecycle()
        {
            if (!gameRunning)
            {
                if (Lobby.Count >= 2)
                {
                    // The counter must reach 600 ticks while two or more players stay in the
                    // lobby; a drop below two restarts the wait from zero.
                    if (++dedicatedStartTicks >= DedicatedStartDelayTicks) StartMatch();
                }
                else dedicatedStartTicks = 0;
                return;
            }

            // An empty lobby in mid-match resets at once, without waiting for MatchEnd.
            if (Lobby.Count == 0)
            {
                ResetToLobby();   // plus personne : on repart a froid
                return;
            }

            if (session != null && session.Phase == SessionPhase.MatchEnd)
            {
                if (++dedicatedResetTicks >= DedicatedResetDelayTicks) ResetToLobby();
            }
            else dedicatedResetTicks = 0;
        }

        private void ResetToLobby()
        {
            GD.Print("[net] retour au lobby, serveur pret pour un nouveau match");
            Rpc(MethodName.NotifyReturnToLobby);
            NotifyReturnToLobby();
            // NotifyReturnToLobby has already cleared the session, so the lobby broadcast sends
            // the current players with renumbered slots.
            BroadcastLobby();
        }

        [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void NotifyReturnToLobby()
        {
            gameRunning = false;
            session = null;
            currentInputs.Clear();
            dedicatedStartTicks = 0;
            dedicatedResetTicks = 0;
            LatestSnapshot = null;
            PreviousSnapshot = null;
            ReturnedToLobby?.Invoke();
        }

        [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered)]
        private void ReceiveSnapshot(byte[] data)
        {
            var snapshot = Snapshot.Deserialize(data);
            // A payload that Deserialize cannot read produces null and is ignored.
            if (snapshot == null) return;

            // Defense en profondeur pour le client : un snapshot en retard dans la meme
            // manche ne doit pas remettre un vieil etat. Ceux d'une autre manche passent.
            if (LatestSnapshot != null
                && snapshot.Tick < LatestSnapshot.Tick
                && snapshot.RoundIndex == LatestSnapshot.RoundIndex)
                return;

            ApplySnapshot(snapshot);
        }

        /// <summary>
        /// Remembers the last tick that was logged, so the log line does not repeat when several
        /// snapshots carry the same tick.
        /// </summary>
        private int lastLoggedTick;

        private void ApplySnapshot(Snapshot snapshot)
        {
            // The previous and latest snapshots are kept together with their arrival times in
            // seconds, so consumers can blend between the two.
            PreviousSnapshot = LatestSnapshot;
            PreviousSnapshotTime = LatestSnapshotTime;
            LatestSnapshot = snapshot;
            LatestSnapshotTime = Time.GetTicksMsec() / 1000.0;
            // Logs once every 600 ticks (10 s at the tick rate used above) and skips tick 0.
            if (snapshot.Tick > 0 && snapshot.Tick % 600 == 0 && snapshot.Tick != lastLoggedTick)
            {
                lastLoggedTick = snapshot.Tick;
                GD.Print($"[net] tick={snapshot.Tick} phase={(SessionPhase)snapshot.Phase} role={(IsServer ? "serveur" : "client")}");
            }
            SnapshotReceived?.Invoke(snapshot);
        }
    }
}
