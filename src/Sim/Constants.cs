namespace BlastGrid.Sim;

/// <summary>
/// All gameplay constants. Positions live on an integer sub-tile grid:
/// 1024 units per tile side, simulated at a fixed 60 ticks/second.
/// </summary>
public static class SimConstants
{
	public const int TickHz = 60;
	public const int SnapshotEveryTicks = 3; // 20 Hz network state

	public const int TileUnits = 1024;
	public const int PlayerRadius = 307;     // collision half-extent (~0.30 tile)
	public const int BaseSpeed = 60;         // units per tick ~= 3.5 tiles/s
	public const int MaxSpeed = 96;
	public const int KickSpeed = 120;

	public const int BombFuseTicks = 144;          // 2.4 s
	public const int RemoteFuseTicks = 600;        // 10 s safety fuse for remote bombs
	public const int RemoteCooldownTicks = 15;
	public const int DefaultBombCapacity = 1;      // max simultaneous bombs
	public const int MaxBombCapacity = 8;
	public const int DefaultFlameRange = 2;        // tiles
	public const int MaxFlameRange = 8;
	public const int FlameDurationTicks = 27;      // 0.45 s
	public const int BombDropSnapDistance = 369;   // 0.36 tile

	public const int RoundRegulationTicks = 5400;  // 90 s
	public const int RoundHardLimitTicks = 7200;   // 120 s
	public const int OvertimeStepTicks = 45;       // 0.75 s

	public const int InvincibleTicks = 300;        // 5 s
	public const int TeleportCooldownTicks = 300;  // 5 s between teleports
	public const int TeleportMinDistance = 4;      // in tiles
	public const int AirPumpCharges = 3;
	public const int TeleportCharges = 2;

	// Network / lifecycle constants (in ticks)
	public const int ReconnectGraceTicks = 600; // 10 s
	public const int CountdownTicks = 180;      // 3 s
	public const int RoundEndFreezeTicks = 270; // 4.5 s

	// Match scoring
	public const int ScoreRoundWin = 250;
	public const int ScoreKill = 100;
	public const int ScoreSharedKill = 60;
	public const int ScoreChainBonus = 25;
	public const int ScoreBlock = 1;
	public const int ScoreBlockCap = 25;
	public const int ScoreSuicide = -50;
	public const int ScoreAbandon = -150;

	public const int RoundsToWin = 5;
	public const int MaxRounds = 9;

	public const int MaxPlayers = 4;
}
