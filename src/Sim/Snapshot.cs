/*
 * Copies a GameSession's simulation state into a flat record of scalar fields and arrays of small
 * structs, and converts that record to and from a compact byte buffer. Capture reads both the
 * session and its Sim, narrowing most counters and coordinates into byte, sbyte or short fields.
 * Serialize writes a version byte and then every field in a fixed order, and Deserialize reads
 * them back in exactly that order. A field added, removed or moved must therefore change both
 * methods the same way. Deserialize returns null instead of a snapshot when the version differs,
 * the grid size or player count is out of range, or the data ends early.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BlastGrid.Sim
{
    /// <summary>
    /// Per-tick view of a GameSession: struct-based records packed into flat
    /// arrays, serializable without any Godot types.
    /// </summary>
    public sealed class Snapshot
    {
        /// <summary>
        /// Written as the first byte of every serialized buffer; Deserialize returns null for any
        /// buffer whose first byte differs, so change this whenever the byte layout changes.
        /// </summary>
        public const byte ProtocolVersion = 1;

        public byte Phase;
        public int Tick;
        public int PhaseTicksLeft;
        public byte RoundIndex;
        public byte MapIndex;
        /// <summary>
        /// -1 is the default here, and Capture copies the session's winner values through an sbyte
        /// cast, which keeps -1 as -1.
        /// </summary>
        public sbyte LastRoundWinner = -1;
        public sbyte MatchWinner = -1;
        public byte Width, Height;
        /// <summary>
        /// Flat copy of sim.Grid, one byte per cell. Serialize writes it with no length prefix, so
        /// Deserialize takes its length from Width * Height; for example, a 15 by 13 map is read as
        /// 195 bytes.
        /// </summary>
        public byte[] Grid;
        public sbyte OvertimeX = -1, OvertimeY = -1;

        /// <summary>
        /// Empty arrays rather than null, so a snapshot with no entities still writes a zero count
        /// for each list.
        /// </summary>
        public PlayerState[] Players = System.Array.Empty<PlayerState>();
        public BombState[] Bombs = System.Array.Empty<BombState>();
        public FlameState[] Flames = System.Array.Empty<FlameState>();
        public BonusState[] Bonuses = System.Array.Empty<BonusState>();

        public struct PlayerState
        {
            public byte Id;
            public bool Alive, Connected;
            /// <summary>
            /// Unlike the byte cell coordinates of the other records, player position is kept as a
            /// full int and takes 4 bytes each in the stream.
            /// </summary>
            public int X, Y;
            public sbyte FaceX, FaceY;
            public byte BombCapacity, ActiveBombs, FlameRange;
            public short Speed;
            public bool HasKick;
            public byte Power, PowerCharges;
            public short InvulnTicks;
            public int MatchScore;
            public byte RoundWins;
        }

        /// <summary>
        /// Each bomb takes 10 bytes in the stream: two cell bytes, a 2-byte fuse, owner, remote
        /// flag, two velocity bytes and a 2-byte move accumulator.
        /// </summary>
        public struct BombState
        {
            public byte CellX, CellY;
            public short FuseTicks;
            public byte OwnerId;
            public bool Remote;
            public sbyte VelX, VelY;
            public short MoveAccum;
        }

        /// <summary>
        /// Flames and bonuses take 3 bytes each in the stream.
        /// </summary>
        public struct FlameState { public byte CellX, CellY, TicksLeft; }
        public struct BonusState { public byte CellX, CellY, Type; }

        /// <summary>Builds a snapshot from the authoritative session state.</summary>
        public static Snapshot Capture(GameSession session)
        {
            // The session supplies phase, round, map, winners and per-player scores, while Sim
            // supplies the tick, grid and entity lists.
            var sim = session.Sim;
            var snap = new Snapshot
            {
                Phase = (byte)session.Phase,
                Tick = sim.Tick,
                PhaseTicksLeft = session.PhaseTicksLeft,
                RoundIndex = (byte)session.RoundIndex,
                MapIndex = (byte)session.MapIndex,
                LastRoundWinner = (sbyte)session.LastRoundWinner,
                MatchWinner = (sbyte)session.MatchWinner,
                Width = (byte)sim.Width,
                Height = (byte)sim.Height,
                OvertimeX = (sbyte)sim.OvertimeAnnouncedX,
                OvertimeY = (sbyte)sim.OvertimeAnnouncedY,
            };

            snap.Grid = new byte[sim.Grid.Length];
            for (int i = 0; i < sim.Grid.Length; i++) snap.Grid[i] = (byte)sim.Grid[i];

            snap.Players = new PlayerState[sim.Players.Count];
            for (int i = 0; i < sim.Players.Count; i++)
            {
                var p = sim.Players[i];
                snap.Players[i] = new PlayerState
                {
                    Id = (byte)p.Id, Alive = p.Alive, Connected = p.Connected,
                    X = p.X, Y = p.Y, FaceX = p.FaceX, FaceY = p.FaceY,
                    BombCapacity = (byte)p.BombCapacity, ActiveBombs = (byte)p.ActiveBombs,
                    FlameRange = (byte)p.FlameRange, Speed = (short)p.Speed, HasKick = p.HasKick,
                    Power = (byte)p.Power, PowerCharges = (byte)p.PowerCharges,
                    InvulnTicks = (short)p.InvulnTicks,
                    MatchScore = session.MatchScore.GetValueOrDefault(p.Id),
                    RoundWins = (byte)session.RoundWins.GetValueOrDefault(p.Id),
                };
            }

            snap.Bombs = new BombState[sim.Bombs.Count];
            for (int i = 0; i < sim.Bombs.Count; i++)
            {
                var b = sim.Bombs[i];
                snap.Bombs[i] = new BombState
                {
                    CellX = (byte)b.CellX, CellY = (byte)b.CellY, FuseTicks = (short)b.FuseTicks,
                    OwnerId = (byte)b.OwnerId, Remote = b.RemoteControlled,
                    VelX = b.VelX, VelY = b.VelY, MoveAccum = (short)b.MoveAccum,
                };
            }

            snap.Flames = new FlameState[sim.Flames.Count];
            for (int i = 0; i < sim.Flames.Count; i++)
            {
                var f = sim.Flames[i];
                snap.Flames[i] = new FlameState { CellX = (byte)f.CellX, CellY = (byte)f.CellY, TicksLeft = (byte)f.TicksLeft };
            }

            snap.Bonuses = new BonusState[sim.Bonuses.Count];
            for (int i = 0; i < sim.Bonuses.Count; i++)
            {
                var b = sim.Bonuses[i];
                snap.Bonuses[i] = new BonusState { CellX = (byte)b.CellX, CellY = (byte)b.CellY, Type = (byte)b.Type };
            }

            return snap;
        }

        // ------------------------------------------------------------------
        // Serialization (versioned, little-endian, no Godot dependency).
        // ------------------------------------------------------------------
        public byte[] Serialize()
        {
            // 2048 is only the starting capacity; the stream grows as needed, and ToArray returns
            // just the bytes written.
            using var ms = new MemoryStream(2048);
            using var w = new BinaryWriter(ms);
            // Header layout: version, phase, two 4-byte tick values, round, map, two winner bytes,
            // width, height; 16 bytes before the grid.
            w.Write(ProtocolVersion);
            w.Write(Phase); w.Write(Tick); w.Write(PhaseTicksLeft);
            w.Write(RoundIndex); w.Write(MapIndex);
            w.Write(LastRoundWinner); w.Write(MatchWinner);
            w.Write(Width); w.Write(Height);
            w.Write(Grid);
            w.Write(OvertimeX); w.Write(OvertimeY);

            // Each list is preceded by its length as a single byte, which Deserialize reads to
            // size the array before reading that many records.
            w.Write((byte)Players.Length);
            foreach (var p in Players)
            {
                // Each player record is 28 bytes, counting each bool as one byte as BinaryWriter
                // writes it; the order here must match the initializer in Deserialize.
                w.Write(p.Id); w.Write(p.Alive); w.Write(p.Connected);
                w.Write(p.X); w.Write(p.Y); w.Write(p.FaceX); w.Write(p.FaceY);
                w.Write(p.BombCapacity); w.Write(p.ActiveBombs); w.Write(p.FlameRange);
                w.Write(p.Speed); w.Write(p.HasKick); w.Write(p.Power); w.Write(p.PowerCharges);
                w.Write(p.InvulnTicks); w.Write(p.MatchScore); w.Write(p.RoundWins);
            }
            w.Write((byte)Bombs.Length);
            foreach (var b in Bombs)
            {
                w.Write(b.CellX); w.Write(b.CellY); w.Write(b.FuseTicks);
                w.Write(b.OwnerId); w.Write(b.Remote);
                w.Write(b.VelX); w.Write(b.VelY); w.Write(b.MoveAccum);
            }
            w.Write((byte)Flames.Length);
            foreach (var f in Flames) { w.Write(f.CellX); w.Write(f.CellY); w.Write(f.TicksLeft); }
            w.Write((byte)Bonuses.Length);
            foreach (var b in Bonuses) { w.Write(b.CellX); w.Write(b.CellY); w.Write(b.Type); }
            return ms.ToArray();
        }

        public static Snapshot Deserialize(byte[] data)
        {
            // Reading past the end of the buffer throws EndOfStreamException from the Read calls,
            // and the catch below turns that into null; other exceptions are not caught.
            try
            {
                using var ms = new MemoryStream(data);
                using var r = new BinaryReader(ms);
                // A different version byte means the rest of the layout cannot be trusted to
                // match, so nothing further is read.
                if (r.ReadByte() != ProtocolVersion) return null;
                var s = new Snapshot
                {
                    Phase = r.ReadByte(), Tick = r.ReadInt32(), PhaseTicksLeft = r.ReadInt32(),
                    RoundIndex = r.ReadByte(), MapIndex = r.ReadByte(),
                    LastRoundWinner = r.ReadSByte(), MatchWinner = r.ReadSByte(),
                    Width = r.ReadByte(), Height = r.ReadByte(),
                };
                // The cell count must be 1 to 4096: a zero width or height returns null, a 64 by
                // 64 grid (4096) is accepted, and 65 by 64 is rejected.
                int total = s.Width * s.Height;
                if (total <= 0 || total > 4096) return null;
                s.Grid = r.ReadBytes(total);
                s.OvertimeX = r.ReadSByte(); s.OvertimeY = r.ReadSByte();
                int np = r.ReadByte();
                // Only the player count is checked against a limit here; bomb, flame and bonus
                // counts are bounded just by the byte they are read from, 0 to 255.
                if (np > SimConstants.MaxPlayers) return null;
                s.Players = new PlayerState[np];
                for (int i = 0; i < np; i++)
                {
                    s.Players[i] = new PlayerState
                    {
                        Id = r.ReadByte(), Alive = r.ReadBoolean(), Connected = r.ReadBoolean(),
                        X = r.ReadInt32(), Y = r.ReadInt32(), FaceX = r.ReadSByte(), FaceY = r.ReadSByte(),
                        BombCapacity = r.ReadByte(), ActiveBombs = r.ReadByte(), FlameRange = r.ReadByte(),
                        Speed = r.ReadInt16(), HasKick = r.ReadBoolean(), Power = r.ReadByte(), PowerCharges = r.ReadByte(),
                        InvulnTicks = r.ReadInt16(), MatchScore = r.ReadInt32(), RoundWins = r.ReadByte(),
                    };
                }
                // Bomb fields are read in the same order Serialize wrote them: cell, fuse, owner,
                // remote flag, velocity, move accumulator.
                int nb = r.ReadByte();
                s.Bombs = new BombState[nb];
                for (int i = 0; i < nb; i++)
                {
                    s.Bombs[i] = new BombState
                    {
                        CellX = r.ReadByte(), CellY = r.ReadByte(), FuseTicks = r.ReadInt16(),
                        OwnerId = r.ReadByte(), Remote = r.ReadBoolean(),
                        VelX = r.ReadSByte(), VelY = r.ReadSByte(), MoveAccum = r.ReadInt16(),
                    };
                }
                int nf = r.ReadByte();
                s.Flames = new FlameState[nf];
                for (int i = 0; i < nf; i++) s.Flames[i] = new FlameState { CellX = r.ReadByte(), CellY = r.ReadByte(), TicksLeft = r.ReadByte() };
                // Bonuses are the last block, so this method does not check whether any bytes
                // remain after them.
                int bn = r.ReadByte();
                s.Bonuses = new BonusState[bn];
                for (int i = 0; i < bn; i++) s.Bonuses[i] = new BonusState { CellX = r.ReadByte(), CellY = r.ReadByte(), Type = r.ReadByte() };
                return s;
            }
            catch (EndOfStreamException) { return null; }
        }
    }
}
