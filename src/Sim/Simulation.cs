/*
 * Runs one round of a grid bomb game in integer arithmetic. StartRound clears every list and
 * counter, generates the grid and hidden power-ups from the match seed and round index, and places
 * players on spawn points. Step then advances one tick through a fixed phase order.
 * detonationQueue fills during fuse countdown and remote triggers and drains in
 * ResolveDetonations. pendingReveals fills in Explode and drains on the next Step, so a power-up
 * appears one tick after its block breaks. RoundScoreDelta accumulates over the whole round, while
 * PendingEliminations holds only the latest tick's deaths.
 */
using System;
using System.Collections.Generic;

namespace BlastGrid.Sim;

/// <summary>
/// The deterministic game simulation. All state transitions run at a fixed
/// tick on every peer. There is no floating point on these paths.
/// </summary>
public sealed class Simulation
{
    /// <summary>
    /// Grid size in cells. Positions are in units of Scale per cell, and the code treats cell *
    /// Scale + 512 as a cell's centre.
    /// </summary>
    public int Width { get; private set; }
    public int Height { get; private set; }
    /// <summary>
    /// Counts Steps taken since StartRound. The first Step sets it to 1, and it stops advancing
    /// once RoundOver is set.
    /// </summary>
    public int Tick { get; private set; }

    /// <summary>
    /// Row-major, indexed cy * Width + cx. Cells outside the grid are treated as walls by every
    /// lookup below.
    /// </summary>
    public CellKind[] Grid;
    /// <summary>
    /// Parallel to Grid. An entry becomes visible as a SimBonus on the tick after the block at that
    /// index is destroyed, and is set to None once revealed or covered by an overtime wall.
    /// </summary>
    public BonusType[] HiddenBonus;
    public readonly List<SimPlayer> Players = new();
    public readonly List<SimBomb> Bombs = new();
    public readonly List<SimFlame> Flames = new();
    /// <summary>
    /// Visible power-ups lying on floor cells. They stop sliding bombs and are destroyed by flames
    /// passing over them.
    /// </summary>
    public readonly List<SimBonus> Bonuses = new();

    // Overtime state.
    public int OvertimeAnnouncedX = -1; // cell announced for the next overtime wall, -1 if none
    public int OvertimeAnnouncedY = -1;

    public bool RoundOver { get; private set; }
    /// <summary>
    /// Stays -1 while the round runs and after a draw.
    /// </summary>
    public int RoundWinner { get; private set; } = -1;

    /// <summary>
    /// Cleared at the start of each Step, so callers must read it after Step returns.
    /// </summary>
    public readonly List<EliminationEvent> PendingEliminations = new();
    /// <summary>
    /// Reset only by StartRound. A player id is absent until that player's first score change.
    /// </summary>
    public readonly Dictionary<int, int> RoundScoreDelta = new(); // playerId -> delta

    private const int Scale = SimConstants.TileUnits;
    private const int HalfSize = SimConstants.PlayerRadius;

    /// <summary>
    /// Restarts at 1 each round, so bomb ids are unique only within a round.
    /// </summary>
    private int nextBombId = 1;
    /// <summary>
    /// Can hold the same id twice, for example when a fuse expires on the same tick a remote
    /// trigger fires. ResolveDetonations skips the second copy.
    /// </summary>
    private readonly Queue<int> detonationQueue = new();
    private readonly List<(int cell, int ownerId)> pendingReveals = new();
    /// <summary>
    /// Up, right, down, left (negative Y is up, matching the Up button). This fixed order makes
    /// teleport candidates and flame creation come out in the same order on every peer.
    /// </summary>
    private static readonly (int x, int y)[] CanonicalDirs = { (0, -1), (1, 0), (0, 1), (-1, 0) };
    /// <summary>
    /// Index into overtimeSpiral of the currently announced cell, -1 before the first overtime
    /// step.
    /// </summary>
    private int overtimeAnnouncedIndex = -1;
    private List<(int x, int y)> overtimeSpiral;
    /// <summary>
    /// Created per round; it is advanced only by a teleport that finds candidates.
    /// </summary>
    private DeterministicRng teleportRng;

    public void StartRound(MapDefinition map, ulong matchSeed, int roundIndex,
        IReadOnlyList<int> playerIds)
    {
        Width = map.Width;
        Height = map.Height;
        Tick = 0;
        RoundOver = false;
        RoundWinner = -1;
        // Every piece of per-round state is reset here, because a Simulation instance is reused
        // across rounds.
        Bombs.Clear(); Flames.Clear(); Bonuses.Clear(); Players.Clear();
        PendingEliminations.Clear(); RoundScoreDelta.Clear();
        detonationQueue.Clear(); pendingReveals.Clear();
        nextBombId = 1;
        OvertimeAnnouncedX = OvertimeAnnouncedY = -1;
        overtimeAnnouncedIndex = -1;

        Maps.Generate(map, matchSeed, roundIndex, out Grid, out HiddenBonus);
        overtimeSpiral = Maps.BuildOvertimeSpiral(Width, Height);
        // Adding roundIndex to the seed gives each round a different teleport stream input under
        // the same match seed.
        teleportRng = DeterministicRng.DeriveStream(matchSeed + (ulong)roundIndex, "teleport");

        // Players are added in playerIds order. That order drives every later per-player loop,
        // such as who collects a shared power-up first, so all peers must pass the same order.
        for (int playerIndex = 0; playerIndex < playerIds.Count; playerIndex++)
        {
            // Spawns wrap by modulo. With 4 spawns, the player at index 5 uses spawn 1, so two
            // players can share a spawn.
            var spawn = map.Spawns[playerIndex % map.Spawns.Length];
            Players.Add(new SimPlayer
            {
                Id = playerIds[playerIndex],
                X = spawn.X * Scale + 512,
                Y = spawn.Y * Scale + 512
            });
        }
    }

    /// <summary>Advances the simulation by exactly one tick.</summary>
    public void Step(IReadOnlyDictionary<int, byte> inputs)
    {
        // Once the round is over, Step changes nothing, not even Tick.
        if (RoundOver) { return; }
        Tick += 1;
        PendingEliminations.Clear();

        // 1. Capture inputs / disconnect handling.
        foreach (var player in Players)
        {
            // Copied before the new input is stored, so the press checks below compare this tick
            // against the previous tick.
            player.PrevButtons = player.LastButtons;
            // A connected player with no entry in inputs keeps last tick's buttons held.
            if (player.Connected && inputs.TryGetValue(player.Id, out var buttons))
            {
                player.LastButtons = buttons;
            }
            else if (!player.Connected)
            {
                player.LastButtons = 0;
            }
            if (!player.Connected && player.Alive)
            {
                // A player is abandoned on the first disconnected tick where the count exceeds
                // ReconnectGraceTicks. With a grace of 60, that is the 61st tick.
                player.DisconnectTicks++;
                if (player.DisconnectTicks > SimConstants.ReconnectGraceTicks)
                {
                    EliminateByAbandon(player);
                }
            }
        }

        // 2. Player movement and input commands.
        foreach (var player in Players)
        {
            // Every player moves before anyone places a bomb, so a bomb lands in the cell the
            // player occupies after this tick's move.
            if (player.Alive) { MovePlayer(player); }
        }
        foreach (var player in Players)
        {
            if (!player.Alive) { continue; }
            // The decrement happens before the power check, so a cooldown of 3 set on tick 10
            // reaches 0 on tick 13, and the power can be used on that tick. It only counts down
            // while the player is alive.
            if (player.PowerCooldown > 0) { player.PowerCooldown--; }
            // Rising-edge detection: holding the button places one bomb, not one per tick.
            bool bombPressed = (player.LastButtons & InputButtons.Bomb) != 0 && (player.PrevButtons & InputButtons.Bomb) == 0;
            bool powerPressed = (player.LastButtons & InputButtons.Power) != 0 && (player.PrevButtons & InputButtons.Power) == 0;
            if (bombPressed) { TryPlaceBomb(player); }
            if (powerPressed) { TryUsePower(player); }
        }

        // 3. Bomb kick-slide motion.
        MoveBombs();
        // 4. Sync bomb ignition-grace state with who is currently standing on it.
        UpdateBombGrace();

        // 5. Fuse timers.
        foreach (var bomb in Bombs)
        {
            // Bombs enqueued here detonate later in this same Step, in phase 8.
            bomb.FuseTicks--;
            if (bomb.FuseTicks <= 0) { detonationQueue.Enqueue(bomb.Id); }
        }

        // 6. Flame lifetimes.
        foreach (var flame in Flames) { flame.TicksLeft -= 1; }
        // Decay runs before this tick's detonations, so new flames keep their full lifetime. A
        // flame created on tick t with FlameDurationTicks of 3 is checked for damage on ticks t,
        // t+1 and t+2 and is removed on t+3.
        Flames.RemoveAll(f => f.TicksLeft <= 0);

        // 7. Blocks destroyed last tick now show their power-up.
        RevealPendingBonuses();
        // 8. Bomb detonations.
        ResolveDetonations();
        // 9. Invulnerability countdown, then flame damage against players.
        foreach (var player in Players)
        {
            // A player starting the tick with 1 invulnerability tick reaches 0 here and can
            // already die this tick.
            if (player.InvulnTicks > 0) { player.InvulnTicks--; }
        }
        ResolveDeaths();
        // 10. Power-up pickup.
        CollectBonuses();
        // 11. Overtime walls.
        UpdateOvertime();
        // 12. Round end and survival scoring.
        CheckRoundEnd();
    }

    // ------------------------------------------------------------------
    // Movement
    // ------------------------------------------------------------------

    private void MovePlayer(SimPlayer p)
    {
        // Pressing both opposite buttons cancels that axis to 0.
        int inX = ((p.LastButtons & InputButtons.Right) != 0 ? 1 : 0) - ((p.LastButtons & InputButtons.Left) != 0 ? 1 : 0);
        int inY = ((p.LastButtons & InputButtons.Down) != 0 ? 1 : 0) - ((p.LastButtons & InputButtons.Up) != 0 ? 1 : 0);
        // When both axes are pressed, facing takes the horizontal direction.
        if (inX != 0) { p.FaceX = (sbyte)inX; p.FaceY = 0; }
        else if (inY != 0) { p.FaceX = 0; p.FaceY = (sbyte)inY; }

        // The axes are resolved separately, X first, so a diagonal press against a wall still
        // slides along the free axis.
        if (inX != 0) { TryMoveAxis(p, inX, 0); }
        if (inY != 0) { TryMoveAxis(p, 0, inY); }

        // Gentle perpendicular recentre so turning into a corridor just works.
        if (inX != 0 && inY == 0) { Recenter(ref p.Y, p.Speed / 2); }
        // Recentring happens only for single-axis input, at half speed, pulling the other
        // coordinate toward the current cell's centre.
        if (inY != 0 && inX == 0) { Recenter(ref p.X, p.Speed / 2); }
    }

    private static void Recenter(ref int coord, int step)
    {
        // Clamped pull toward the centre. A coordinate 40 units past the centre with a step of 25
        // moves 25 back. One already within the step lands exactly on the centre.
        int center = (coord / Scale) * Scale + 512;
        int delta = center - coord;
        if (delta > step) { delta = step; }
        if (delta < -step) { delta = -step; }
        coord += delta;
    }

    private void TryMoveAxis(SimPlayer p, int dx, int dy)
    {
        int step = p.Speed;
        int nx = p.X + dx * step;
        int ny = p.Y + dy * step;
        // The cell that holds the player's leading edge after the tentative move.
        int cell = FloorDiv(dx != 0 ? nx + dx * HalfSize
                                    : ny + dy * HalfSize, Scale);
        int perpMin, perpMax;
        if (dx != 0)
        {
            // The +1/-1 keeps an edge that lies exactly on a cell boundary from counting the
            // neighbouring cell. Otherwise a player aligned to a row would also collide with the
            // rows above and below.
            perpMin = FloorDiv(p.Y - HalfSize + 1, Scale);
            perpMax = FloorDiv(p.Y + HalfSize - 1, Scale);
        }
        else
        {
            perpMin = FloorDiv(p.X - HalfSize + 1, Scale);
            perpMax = FloorDiv(p.X + HalfSize - 1, Scale);
        }

        bool blocked = false;
        int openLane = int.MinValue;
        for (int perp = perpMin; perp <= perpMax; perp++)
        {
            int cx = dx != 0 ? cell : perp;
            int cy = dx != 0 ? perp : cell;
            // A floor cell the player already overlaps never blocks, even if it holds a bomb, so a
            // player who is already inside a bomb's cell is never trapped by it.
            if (OverlapsCell(p, cx, cy) && CellAt(cx, cy) == CellKind.Floor) { openLane = perp; continue; }
            if (IsSolidForPlayer(p, cx, cy)) { blocked = true; continue; }
            // openLane ends up as the highest-index open lane in the span.
            openLane = perp;
        }

        if (!blocked)
        {
            p.X = nx;
            p.Y = ny;
            return;
        }

        // Blocked: snap to the boundary before the obstacle.
        if (dx > 0)
        {
            // Snaps the leading edge flush against the obstacle. The check only allows moving
            // forward, never pulling the player back.
            int limit = cell * Scale - HalfSize;
            if (limit >= p.X) { p.X = limit; }
        }
        else if (dx < 0)
        {
            int limit = (cell + 1) * Scale + HalfSize;
            if (limit <= p.X) { p.X = limit; }
        }
        else if (dy > 0)
        {
            int limit = cell * Scale - HalfSize;
            if (limit >= p.Y) { p.Y = limit; }
        }
        else
        {
            int limit = (cell + 1) * Scale + HalfSize;
            if (limit <= p.Y) { p.Y = limit; }
        }

        // Corner nudging applies only when the player straddles two or more lanes and at least one
        // is open. For example, moving right while straddling rows 3 and 4 with a wall ahead in
        // row 3 shifts Y toward row 4's centre by up to Speed, if that position is free.
        if (openLane != int.MinValue && perpMin != perpMax)
        {
            int targetPerp = openLane * Scale + 512;
            if (dx != 0)
            {
                int correctedY = NudgedValue(p.Y, targetPerp, p.Speed);
                if (CanOccupy(p, p.X, correctedY)) { p.Y = correctedY; }
            }
            else
            {
                int correctedX = NudgedValue(p.X, targetPerp, p.Speed);
                if (CanOccupy(p, correctedX, p.Y)) { p.X = correctedX; }
            }
        }

        // Bomb kick: pushing against a stationary bomb starts it sliding.
        if (p.HasKick)
        {
            // The kick target is the blocked cell ahead in the player's own row or column, taken
            // from the cell of the player's centre.
            int bombCx = dx != 0 ? cell : p.CellX;
            int bombCy = dx != 0 ? p.CellY : cell;
            var bomb = BombAt(bombCx, bombCy);
            // Only a stationary bomb the player has no pass grace on can be kicked, so walking off
            // a freshly dropped bomb does not launch it.
            if (bomb != null && bomb.VelX == 0 && bomb.VelY == 0 && !bomb.PassGrace.Contains(p.Id))
            {
                bomb.VelX = (sbyte)dx;
                bomb.VelY = (sbyte)dy;
                bomb.MoveAccum = 0;
            }
        }
    }

    /// <summary>Moves coord toward target by at most step (used for corner nudging).</summary>
    private static int NudgedValue(int coord, int target, int step)
    {
        int delta = target - coord;
        if (delta > step) { delta = step; }
        if (delta < -step) { delta = -step; }
        return coord + delta;
    }

    /// <summary>Would a player at this position overlap any solid cell or bomb?</summary>
    private bool CanOccupy(SimPlayer p, int x, int y)
    {
        // Same inclusive cell span as OverlapsCell, but tested at the candidate position.
        int left = FloorDiv(x - HalfSize + 1, Scale);
        int right = FloorDiv(x + HalfSize - 1, Scale);
        int top = FloorDiv(y - HalfSize + 1, Scale);
        int bottom = FloorDiv(y + HalfSize - 1, Scale);
        for (int cy = top; cy <= bottom; cy++)
        {
            for (int cx = left; cx <= right; cx++)
            {
                if (IsSolidForPlayer(p, cx, cy)) { return false; }
            }
        }
        return true;
    }

    private bool OverlapsCell(SimPlayer p, int cx, int cy)
    {
        int left = FloorDiv(p.X - HalfSize + 1, Scale);
        int right = FloorDiv(p.X + HalfSize - 1, Scale);
        int top = FloorDiv(p.Y - HalfSize + 1, Scale);
        int bottom = FloorDiv(p.Y + HalfSize - 1, Scale);
        return cx >= left && cx <= right && cy >= top && cy <= bottom;
    }

    /// <summary>
    /// Rounds toward negative infinity, unlike C# division. FloorDiv(-1, b) gives -1 where -1 / b
    /// gives 0, so positions left of or above the grid map to out-of-range cells.
    /// </summary>
    private static int FloorDiv(int a, int b) => a >= 0 ? a / b : (a - (b - 1)) / b;

    private CellKind CellAt(int cx, int cy)
    {
        if (cx < 0 || cy < 0 || cx >= Width || cy >= Height) { return CellKind.Wall; }
        return Grid[cy * Width + cx];
    }

    private bool IsSolidForPlayer(SimPlayer p, int cx, int cy)
    {
        if (cx < 0 || cy < 0 || cx >= Width || cy >= Height) { return true; }
        // Blocks, walls and overtime walls are all non-floor, so all three are solid.
        if (Grid[cy * Width + cx] != CellKind.Floor) { return true; }
        var bomb = BombAt(cx, cy);
        // A bomb is solid except to players still listed in its pass grace.
        return bomb != null && !bomb.PassGrace.Contains(p.Id);
    }

    private SimBomb? BombAt(int cx, int cy)
    {
        // Returns the first match. Placement refuses occupied cells, and sliding bombs stop before
        // other bombs.
        foreach (var bomb in Bombs)
        {
            if (bomb.CellX == cx && bomb.CellY == cy) { return bomb; }
        }
        return null;
    }

    // ------------------------------------------------------------------
    // Bombs
    // ------------------------------------------------------------------

    private void TryPlaceBomb(SimPlayer p)
    {
        // ActiveBombs is decremented on detonation, or when an overtime wall swallows the bomb.
        if (p.ActiveBombs >= p.BombCapacity) { return; }
        int cx = p.CellX, cy = p.CellY;
        int cellCenterX = cx * Scale + 512;
        int cellCenterY = cy * Scale + 512;
        // The player must be within BombDropSnapDistance of the cell centre on both axes, or the
        // press is ignored.
        if (Math.Abs(p.X - cellCenterX) > SimConstants.BombDropSnapDistance) { return; }
        if (Math.Abs(p.Y - cellCenterY) > SimConstants.BombDropSnapDistance) { return; }
        if (Grid[cy * Width + cx] != CellKind.Floor) { return; }
        if (BombAt(cx, cy) != null) { return; }

        var bomb = new SimBomb
        {
            Id = nextBombId++,
            OwnerId = p.Id,
            CellX = cx,
            CellY = cy,
            Range = p.FlameRange,
            RemoteControlled = p.Power == PowerType.Remote,
            FuseTicks = p.Power == PowerType.Remote
                ? SimConstants.RemoteFuseTicks
                : SimConstants.BombFuseTicks
        };
        // Everyone standing on the cell, owner included, gets pass grace so they can walk off the
        // new bomb.
        foreach (var other in Players)
        {
            if (other.Alive && other.CellX == cx && other.CellY == cy) { bomb.PassGrace.Add(other.Id); }
        }
        Bombs.Add(bomb);
        p.ActiveBombs += 1;
    }

    private void TryUsePower(SimPlayer p)
    {
        switch (p.Power)
        {
            case PowerType.Remote:
                // Remote uses only the cooldown. ApplyBonus gives it 0 charges.
                if (p.PowerCooldown > 0) { return; }
                p.PowerCooldown = SimConstants.RemoteCooldownTicks;
                // Detonates every bomb the player owns, remote or not. They explode in this Step's
                // detonation phase.
                foreach (var bomb in Bombs)
                {
                    if (bomb.OwnerId == p.Id) { detonationQueue.Enqueue(bomb.Id); }
                }
                break;

            case PowerType.AirPump:
                if (p.PowerCharges <= 0) { return; }
                // Checks 1 and then 2 cells ahead in the facing direction and pushes only the
                // nearest bomb found. A push spends one charge and also redirects a bomb that is
                // already moving.
                for (int range = 1; range <= 2; range++)
                {
                    int tx = p.CellX + p.FaceX * range;
                    int ty = p.CellY + p.FaceY * range;
                    var bomb = BombAt(tx, ty);
                    if (bomb != null)
                    {
                        bomb.VelX = p.FaceX;
                        bomb.VelY = p.FaceY;
                        bomb.MoveAccum = 0;
                        p.PowerCharges -= 1;
                        break;
                    }
                }
                break;

            case PowerType.Teleport:
                if (p.PowerCharges <= 0 || p.PowerCooldown > 0) { return; }
                // Charge and cooldown are spent only when a destination was found.
                if (TryTeleport(p))
                {
                    p.PowerCharges -= 1;
                    p.PowerCooldown = SimConstants.TeleportCooldownTicks;
                }
                break;
        }
    }

    private bool TryTeleport(SimPlayer p)
    {
        // Deterministic BFS in a fixed direction order; candidates are >= 4 cells away
        // and free of walls, bombs, flames and the announced overtime cell.
        var candidates = new List<(int x, int y)>();
        // Reachability follows floor cells only. Bombs and flames do not stop the search, but they
        // exclude a cell from being chosen.
        var visited = new bool[Width * Height];
        var queue = new Queue<(int x, int y)>();
        queue.Enqueue((p.CellX, p.CellY));
        visited[p.CellY * Width + p.CellX] = true;
        while (queue.Count > 0)
        {
            var (cx, cy) = queue.Dequeue();
            foreach (var (dx, dy) in CanonicalDirs)
            {
                int nx = cx + dx, ny = cy + dy;
                if (nx < 0 || ny < 0 || nx >= Width || ny >= Height) { continue; }
                int index = ny * Width + nx;
                if (visited[index] || Grid[index] != CellKind.Floor) { continue; }
                visited[index] = true;
                queue.Enqueue((nx, ny));
                // The minimum distance is measured as Manhattan distance from the start cell, not
                // as path length.
                int distance = Math.Abs(nx - p.CellX) + Math.Abs(ny - p.CellY);
                if (distance >= SimConstants.TeleportMinDistance && BombAt(nx, ny) == null && !HasFlame(nx, ny)
                    && !(nx == OvertimeAnnouncedX && ny == OvertimeAnnouncedY))
                {
                    candidates.Add((nx, ny));
                }
            }
        }
        if (candidates.Count == 0) { return false; }
        // Candidates come out in BFS order with fixed directions, so the same random index picks
        // the same cell on every peer.
        var pick = candidates[teleportRng.NextInt(candidates.Count)];
        p.X = pick.x * Scale + 512;
        p.Y = pick.y * Scale + 512;
        return true;
    }

    private void MoveBombs()
    {
        foreach (var bomb in Bombs)
        {
            if (bomb.VelX == 0 && bomb.VelY == 0) { continue; }
            // Fixed-point progress. Each full Scale of accumulated movement moves the bomb one
            // cell, so a KickSpeed of Scale / 2 advances it every second tick.
            bomb.MoveAccum += SimConstants.KickSpeed;
            while (bomb.MoveAccum >= Scale)
            {
                bomb.MoveAccum -= Scale;
                int nextX = bomb.CellX + bomb.VelX;
                int nextY = bomb.CellY + bomb.VelY;
                if (IsBombPathBlocked(nextX, nextY))
                {
                    // Clearing the accumulator as well means a later kick starts from rest.
                    bomb.VelX = 0; bomb.VelY = 0; bomb.MoveAccum = 0;
                    break;
                }
                bomb.CellX = nextX;
                bomb.CellY = nextY;
            }
            if (bomb.VelX != 0 || bomb.VelY != 0)
            {
                int aheadX = bomb.CellX + bomb.VelX;
                int aheadY = bomb.CellY + bomb.VelY;
                // A bomb more than halfway toward a blocked cell stops now, instead of carrying
                // leftover progress into its resting cell.
                if (IsBombPathBlocked(aheadX, aheadY) && bomb.MoveAccum > Scale / 2)
                {
                    bomb.VelX = 0; bomb.VelY = 0; bomb.MoveAccum = 0;
                }
            }
        }
    }

    private bool IsBombPathBlocked(int cx, int cy)
    {
        if (cx < 0 || cy < 0 || cx >= Width || cy >= Height) { return true; }
        if (Grid[cy * Width + cx] != CellKind.Floor) { return true; }
        // The bomb's own cell is never tested here, because the tests are only for cells ahead of
        // it.
        if (BombAt(cx, cy) != null) { return true; }
        foreach (var player in Players)
        {
            if (player.Alive && player.CellX == cx && player.CellY == cy) { return true; }
        }
        foreach (var bonus in Bonuses)
        {
            if (bonus.CellX == cx && bonus.CellY == cy) { return true; }
        }
        return false;
    }

    private void UpdateBombGrace()
    {
        foreach (var bomb in Bombs)
        {
            // Grace is dropped once a player leaves the cell or dies, and it is never re-added, so
            // the bomb becomes solid to that player from then on.
            bomb.PassGrace.RemoveWhere(pid =>
            {
                var p = FindPlayer(pid);
                return p == null || !p.Alive || p.CellX != bomb.CellX || p.CellY != bomb.CellY;
            });
        }
    }

    private void ResolveDetonations()
    {
        // Only ids queued before this call are processed. Chained bombs instead get their fuse cut
        // to 1 and detonate through the fuse phase on the next tick.
        int count = detonationQueue.Count;
        for (int k = 0; k < count; k++)
        {
            int bombId = detonationQueue.Dequeue();
            var bomb = Bombs.Find(b => b.Id == bombId);
            // A duplicate queue entry finds no bomb and is skipped.
            if (bomb == null) { continue; } // already detonated this tick
            Bombs.Remove(bomb);
            var owner = FindPlayer(bomb.OwnerId);
            // Clamped at 0 so ActiveBombs cannot go negative.
            if (owner != null) { owner.ActiveBombs = Math.Max(0, owner.ActiveBombs - 1); }
            Explode(bomb);
        }
    }

    private void Explode(SimBomb bomb)
    {
        // ViaChain is taken from the bomb's ChainChild flag, so flames from a chained bomb earn
        // kill bonuses.
        AddFlame(bomb.CellX, bomb.CellY, bomb.OwnerId, bomb.ChainChild);
        foreach (var (dirX, dirY) in CanonicalDirs)
        {
            for (int distance = 1; distance <= bomb.Range; distance++)
            {
                int cx = bomb.CellX + dirX * distance;
                int cy = bomb.CellY + dirY * distance;
                if (cx < 0 || cy < 0 || cx >= Width || cy >= Height) { break; }
                int index = cy * Width + cx;
                var kind = Grid[index];
                // Walls absorb the ray and get no flame.
                if (kind == CellKind.Wall || kind == CellKind.OvertimeWall) { break; }
                if (kind == CellKind.Block)
                {
                    // A block is cleared and stops the ray without a flame on its cell. With range
                    // 3 and a block at distance 2, only distance 1 burns.
                    Grid[index] = CellKind.Floor;
                    pendingReveals.Add((index, bomb.OwnerId));
                    ScoreBlock(bomb.OwnerId);
                    break;
                }
                var other = BombAt(cx, cy);
                if (other != null)
                {
                    AddFlame(cx, cy, bomb.OwnerId, bomb.ChainChild);
                    other.ChainChild = true;
                    // Min keeps a shorter fuse. The bomb reaches 0 in the next tick's fuse phase.
                    other.FuseTicks = Math.Min(other.FuseTicks, 1);
                    break;
                }
                // Power-ups in the flame's path are destroyed.
                Bonuses.RemoveAll(bonus => bonus.CellX == cx && bonus.CellY == cy);
                AddFlame(cx, cy, bomb.OwnerId, bomb.ChainChild);
            }
        }
    }

    private void AddFlame(int cx, int cy, int ownerId, bool viaChain)
    {
        Flames.Add(new SimFlame
        {
            CellX = cx,
            CellY = cy,
            OwnerId = ownerId,
            TicksLeft = SimConstants.FlameDurationTicks,
            ViaChain = viaChain
        });
    }

    private void RevealPendingBonuses()
    {
        // Only the cell index is used. A cell with no hidden power-up reveals nothing.
        foreach (var (index, _) in pendingReveals)
        {
            var type = HiddenBonus[index];
            if (type == BonusType.None) { continue; }
            HiddenBonus[index] = BonusType.None;
            Bonuses.Add(new SimBonus { CellX = index % Width, CellY = index / Width, Type = type });
        }
        pendingReveals.Clear();
    }

    private bool HasFlame(int cx, int cy)
    {
        foreach (var flame in Flames)
        {
            if (flame.CellX == cx && flame.CellY == cy) { return true; }
        }
        return false;
    }

    private void ResolveDeaths()
    {
        foreach (var player in Players)
        {
            if (!player.Alive || player.InvulnTicks > 0) { continue; }
            // Overlapping flames on one cell are collapsed to distinct owners.
            var hostileOwners = new HashSet<int>();
            bool suicide = false, chainBonus = false;
            bool hit = false;
            foreach (var flame in Flames)
            {
                if (flame.CellX != player.CellX || flame.CellY != player.CellY) { continue; }
                hit = true;
                if (flame.OwnerId == player.Id) { suicide = true; }
                else
                {
                    hostileOwners.Add(flame.OwnerId);
                    if (flame.ViaChain) { chainBonus = true; }
                }
            }
            if (!hit) { continue; }

            player.Alive = false;
            var evt = new EliminationEvent { Tick = Tick, VictimId = player.Id };
            // Hostile credit takes priority over suicide. If the victim's own flame and one enemy
            // flame share the cell, the enemy gets the full kill and no suicide penalty applies.
            // The chain bonus goes to every hostile owner if any hostile flame there came from a
            // chain.
            if (hostileOwners.Count == 1)
            {
                foreach (var owner in hostileOwners)
                {
                    evt.HostileOwners.Add(owner);
                    AddScore(owner, SimConstants.ScoreKill + (chainBonus ? SimConstants.ScoreChainBonus : 0));
                }
            }
            else if (hostileOwners.Count > 1)
            {
                foreach (var owner in hostileOwners)
                {
                    evt.HostileOwners.Add(owner);
                    AddScore(owner, SimConstants.ScoreSharedKill + (chainBonus ? SimConstants.ScoreChainBonus : 0));
                }
            }
            else if (suicide)
            {
                evt.Suicide = true;
                AddScore(player.Id, SimConstants.ScoreSuicide);
            }
            PendingEliminations.Add(evt);
        }
    }

    private void EliminateByAbandon(SimPlayer player)
    {
        player.Alive = false;
        // The penalty is applied to the abandoning player.
        AddScore(player.Id, SimConstants.ScoreAbandon);
        PendingEliminations.Add(new EliminationEvent { Tick = Tick, VictimId = player.Id, Environment = true });
    }

    private void ScoreBlock(int ownerId)
    {
        var owner = FindPlayer(ownerId);
        // Players are recreated in StartRound, so the cap limits block points per round. An owner
        // who is dead but still listed keeps scoring.
        if (owner == null || owner.BlocksScored >= SimConstants.ScoreBlockCap) { return; }
        owner.BlocksScored += 1;
        AddScore(ownerId, SimConstants.ScoreBlock);
    }

    private void AddScore(int playerId, int delta)
    {
        // TryGetValue leaves current at 0 for a missing id, so the first change creates the entry.
        RoundScoreDelta.TryGetValue(playerId, out int current);
        RoundScoreDelta[playerId] = current + delta;
    }

    private SimPlayer? FindPlayer(int id)
    {
        foreach (var player in Players) { if (player.Id == id) { return player; } }
        return null;
    }

    // ------------------------------------------------------------------
    // Bonuses
    // ------------------------------------------------------------------

    private void CollectBonuses()
    {
        foreach (var player in Players)
        {
            if (!player.Alive) { continue; }
            // Each player takes at most one power-up per tick. When two players share a cell, the
            // earlier one in Players takes it.
            var bonus = Bonuses.Find(b => b.CellX == player.CellX && b.CellY == player.CellY);
            if (bonus == null) { continue; }
            Bonuses.Remove(bonus);
            ApplyBonus(player, bonus.Type);
        }
    }

    private static void ApplyBonus(SimPlayer p, BonusType type)
    {
        switch (type)
        {
            case BonusType.BombCapacity: p.BombCapacity = Math.Min(SimConstants.MaxBombCapacity, p.BombCapacity + 1); break;
            case BonusType.FlameRange: p.FlameRange = Math.Min(SimConstants.MaxFlameRange, p.FlameRange + 1); break;
            // Integer multiplication by 1.2 truncates. Speed 55 becomes 66, and speed 4 stays 4,
            // because 48 / 10 = 4.
            case BonusType.SpeedUp: p.Speed = Math.Min(SimConstants.MaxSpeed, p.Speed * 12 / 10); break;
            case BonusType.Kick: p.HasKick = true; break;
            case BonusType.Invincible: p.InvulnTicks = SimConstants.InvincibleTicks; break;
            // A new power replaces the old one and its charges.
            case BonusType.Remote: p.Power = PowerType.Remote; p.PowerCharges = 0; break;
            case BonusType.AirPump: p.Power = PowerType.AirPump; p.PowerCharges = SimConstants.AirPumpCharges; break;
            case BonusType.Teleport: p.Power = PowerType.Teleport; p.PowerCharges = SimConstants.TeleportCharges; break;
        }
    }

    // ------------------------------------------------------------------
    // Overtime
    // ------------------------------------------------------------------

    private void UpdateOvertime()
    {
        // Overtime steps fall on RoundRegulationTicks and every OvertimeStepTicks after it. With
        // 100 and 10, they fall on ticks 100, 110, 120 and so on.
        if (Tick < SimConstants.RoundRegulationTicks) { return; }
        if ((Tick - SimConstants.RoundRegulationTicks) % SimConstants.OvertimeStepTicks != 0) { return; }

        // Wall for the previously announced cell goes up now.
        if (overtimeAnnouncedIndex >= 0 && overtimeAnnouncedIndex < overtimeSpiral.Count)
        {
            var (cx, cy) = overtimeSpiral[overtimeAnnouncedIndex];
            int index = cy * Width + cx;
            Grid[index] = CellKind.OvertimeWall;
            HiddenBonus[index] = BonusType.None;
            Bonuses.RemoveAll(bonus => bonus.CellX == cx && bonus.CellY == cy);
            var bomb = BombAt(cx, cy);
            if (bomb != null)
            {
                var owner = FindPlayer(bomb.OwnerId);
                // A swallowed bomb never explodes, so its owner's bomb slot is returned here.
                if (owner != null) { owner.ActiveBombs = Math.Max(0, owner.ActiveBombs - 1); }
                Bombs.Remove(bomb);
            }
            foreach (var player in Players)
            {
                // Crushed players are eliminated as environment deaths, and no score is awarded.
                if (player.Alive && player.CellX == cx && player.CellY == cy)
                {
                    player.Alive = false;
                    PendingEliminations.Add(new EliminationEvent
                    {
                        Tick = Tick, VictimId = player.Id, Environment = true
                    });
                }
            }
        }

        overtimeAnnouncedIndex += 1;
        // The index keeps growing after the spiral is exhausted, and the bounds checks keep it
        // from being used.
        if (overtimeAnnouncedIndex < overtimeSpiral.Count)
        {
            var next = overtimeSpiral[overtimeAnnouncedIndex];
            OvertimeAnnouncedX = next.x;
            OvertimeAnnouncedY = next.y;
        }
        else
        {
            OvertimeAnnouncedX = OvertimeAnnouncedY = -1;
        }
    }

    private void CheckRoundEnd()
    {
        int aliveCount = 0;
        int lastAlive = -1;
        foreach (var player in Players)
        {
            if (player.Alive) { aliveCount++; lastAlive = player.Id; }
        }
        // A lone survivor wins only when the round started with more than one player, so a
        // one-player round ends only by death or the hard limit.
        if (aliveCount == 1 && Players.Count > 1)
        {
            RoundOver = true;
            RoundWinner = lastAlive;
            AddScore(lastAlive, SimConstants.ScoreRoundWin);
        }
        else if (aliveCount == 0)
        {
            RoundOver = true;
            RoundWinner = -1;
        }
        else if (Tick >= SimConstants.RoundHardLimitTicks)
        {
            RoundOver = true;
            RoundWinner = -1;
        }
    }
}
