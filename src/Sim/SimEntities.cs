/*
 * Mutable state records for the simulation: players, bombs, flames, bonuses lying on the grid, and
 * elimination records. Player positions are in fixed-point sub-tile units. Bombs, flames and
 * bonuses sit on whole cells.
 */
using System.Collections.Generic;

namespace BlastGrid.Sim;

public sealed class SimPlayer
{
    public int Id, X, Y; // X,Y in Q22.10 units
    /// <summary>
    /// Integer division truncates toward zero, so this gives the containing cell only while the
    /// coordinate is non-negative.
    /// </summary>
    public int CellX => X / SimConstants.TileUnits;
    public int CellY => Y / SimConstants.TileUnits;
    public bool Alive = true;
    public bool Connected = true;
    public sbyte FaceX = 0, FaceY = 1;
    public int Speed = SimConstants.BaseSpeed;
    public int BombCapacity = SimConstants.DefaultBombCapacity;
    public int FlameRange = SimConstants.DefaultFlameRange;
    public int ActiveBombs = 0;
    public bool HasKick = false;
    public PowerType Power;
    public int PowerCharges = 0;
    public int PowerCooldown = 0;
    public int InvulnTicks = 0;
    public int DisconnectTicks = 0;
    public int BlocksScored = 0;
    public byte LastButtons;
    public byte PrevButtons;
}

public sealed class SimBomb
{
    public int Id, OwnerId, CellX, CellY;
    public int FuseTicks;
    public int Range;
    public bool RemoteControlled;
    public sbyte VelX, VelY;
    public int MoveAccum;
    public bool ChainChild;
    public readonly HashSet<int> PassGrace = new();
}

public sealed class SimFlame
{
    public int CellX, CellY, TicksLeft, OwnerId;
    public bool ViaChain;
}

public sealed class SimBonus
{
    public int CellX, CellY;
    public BonusType Type;
}

public sealed class EliminationEvent
{
    public int Tick, VictimId;
    public List<int> HostileOwners = new();
    public bool Suicide;
    public bool Environment;
}
