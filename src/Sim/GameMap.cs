/*
 * Byte-backed enums for map cell contents and bonus pickup kinds.
 */
namespace BlastGrid.Sim;

public enum CellKind : byte { Floor, Wall, Block, OvertimeWall }
public enum BonusType : byte { None, BombCapacity, FlameRange, SpeedUp, Kick, Remote, Invincible, AirPump, Teleport }
