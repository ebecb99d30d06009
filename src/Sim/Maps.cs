/*
 * Holds the fixed set of arena layouts and builds a round's grid from one of them. The grid gets
 * border and layout walls, cleared cells around each spawn, then seeded destructible blocks, some
 * of which hide a bonus. Blocks and loot are drawn from separate RNG streams derived from the
 * match seed plus the round index, so the same seed and round always give the same grid. It also
 * produces an inward spiral ordering of the interior cells.
 */
using System;
using System.Collections.Generic;

namespace BlastGrid.Sim;

public sealed class MapDefinition
{
    public string MapId = null!;
    public string DisplayName = null!;
    /// <summary>
    /// Cells are indexed y * Width + x. The spawn points and the open_01 wall rule (x &lt; 14, y
    /// &lt; 12) are written for 15x13.
    /// </summary>
    public int Width = 15;
    public int Height = 13;
    public int DensityPercent;
    public (int X, int Y)[] Spawns = null!;
    /// <summary>
    /// Consulted only for interior cells, because Generate walls the outer border first.
    /// </summary>
    public Func<int, int, bool> IsFixedWall = null!;
}

public static class Maps
{
    public static readonly MapDefinition[] All =
    {
        new()
        {
            MapId = "classic_01", DisplayName = "Classique", DensityPercent = 55,
            Spawns = new[] { (1, 1), (13, 1), (1, 11), (13, 11) },
            IsFixedWall = (x, y) => x % 2 == 0 && y % 2 == 0
        },
        new()
        {
            MapId = "foundry_01", DisplayName = "Fonderie", DensityPercent = 50,
            Spawns = new[] { (1, 1), (13, 1), (1, 11), (13, 11) },
            IsFixedWall = (x, y) =>
            {
                if (x % 2 == 0 && y % 2 == 0) return true;
                // Walls row 6 at x = 5, 6, 8 and 9, leaving x = 7 open. Column 7 is instead walled
                // at y = 4 and y = 8.
                if (y == 6 && x >= 5 && x <= 9 && x != 7) return true;
                return x == 7 && (y == 4 || y == 8);
            }
        },
        new()
        {
            MapId = "corridors_01", DisplayName = "Couloirs", DensityPercent = 60,
            Spawns = new[] { (1, 1), (13, 1), (1, 11), (13, 11) },
            IsFixedWall = (x, y) =>
            {
                // Rows 3 and 9 are wall except where x % 4 is 1 or 2, which leaves gaps at x = 1,
                // 2, 5, 6, 9, 10 and 13.
                if (y == 3 || y == 9) return x % 4 != 1 && x % 4 != 2;
                return y == 6 && x % 3 == 0;
            }
        },
        new()
        {
            MapId = "open_01", DisplayName = "Arene ouverte", DensityPercent = 45,
            Spawns = new[] { (1, 1), (13, 1), (1, 11), (13, 11) },
            IsFixedWall = (x, y) => x % 3 == 0 && y % 3 == 0 && x > 0 && y > 0 && x < 14 && y < 12
        },
    };

    public static void Generate(MapDefinition def, ulong matchSeed, int roundIndex,
        out CellKind[] grid, out BonusType[] hiddenBonus)
    {
        int w = def.Width, h = def.Height;
        grid = new CellKind[w * h];
        hiddenBonus = new BonusType[w * h];
        // Separate domain tags keep the block and loot sequences independent, so drawing loot
        // never shifts where blocks are placed.
        var density = DeterministicRng.DeriveStream(matchSeed + (ulong)roundIndex, "map_gen");
        var loot = DeterministicRng.DeriveStream(matchSeed + (ulong)roundIndex, "hidden_loot");

        var safe = new HashSet<int>();
        foreach (var (sx, sy) in def.Spawns)
        {
            for (int r = 0; r <= 2; r++)
            {
                // Reserves up to two cells each way along the spawn's row and column, clamped to
                // the interior. For spawn (13,1), the row gives x = 11 to 13 and the column gives
                // y = 1 to 3.
                safe.Add(sy * w + Math.Min(w - 2, Math.Max(1, sx + r)));
                safe.Add(sy * w + Math.Min(w - 2, Math.Max(1, sx - r)));
                safe.Add(Math.Min(h - 2, Math.Max(1, sy + r)) * w + sx);
                safe.Add(Math.Min(h - 2, Math.Max(1, sy - r)) * w + sx);
            }
        }

        var destructible = new List<int>();
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int idx = y * w + x;
                if (x == 0 || y == 0 || x == w - 1 || y == h - 1) { grid[idx] = CellKind.Wall; continue; }
                if (def.IsFixedWall(x, y)) { grid[idx] = CellKind.Wall; continue; }
                // This test comes after the wall tests, so a fixed wall inside a spawn's safe zone
                // stays a wall.
                if (safe.Contains(idx)) { grid[idx] = CellKind.Floor; continue; }
                // A density value is drawn only for cells that reach this test, so the sequence
                // depends on the layout's walls. Cells that fail the roll keep CellKind's default
                // value.
                if (density.NextInt(100) < def.DensityPercent)
                {
                    grid[idx] = CellKind.Block;
                    destructible.Add(idx);
                }
            }
        }

        int[] categoryWeights = { 45, 35, 12, 8 };
        foreach (int idx in destructible)
        {
            // About 35 of every 100 blocks hide a bonus. The loot stream is consumed in block
            // order.
            if (loot.NextInt(100) >= 35) continue;
            // The weights 45/35/12/8 pick bomb capacity, flame range, speed, or the rare group.
            // The rare group then picks one of its five types evenly, so each comes up for 1.6% of
            // hidden bonuses.
            int category = loot.NextWeighted(categoryWeights);
            hiddenBonus[idx] = category switch
            {
                0 => BonusType.BombCapacity,
                1 => BonusType.FlameRange,
                2 => BonusType.SpeedUp,
                _ => new[] { BonusType.Kick, BonusType.Remote, BonusType.Invincible, BonusType.AirPump, BonusType.Teleport }[loot.NextInt(5)],
            };
        }
    }

    /// <summary>
    /// Lists the interior cells ring by ring from the outside in. Each ring starts at its top-left
    /// and goes along the top row, down the right column, back along the bottom row and up the left
    /// column. The y0 &lt; y1 and x0 &lt; x1 guards keep a single leftover row or column from being
    /// added twice. For 15x13 the list holds all 143 interior cells.
    /// </summary>
    public static List<(int X, int Y)> BuildOvertimeSpiral(int w, int h)
    {
        var result = new List<(int X, int Y)>();
        int x0 = 1, y0 = 1, x1 = w - 2, y1 = h - 2;
        while (x0 <= x1 && y0 <= y1)
        {
            for (int x = x0; x <= x1; x++) result.Add((x, y0));
            for (int y = y0 + 1; y <= y1; y++) result.Add((x1, y));
            if (y0 < y1) for (int x = x1 - 1; x >= x0; x--) result.Add((x, y1));
            if (x0 < x1) for (int y = y1 - 1; y > y0; y--) result.Add((x0, y));
            x0++; y0++; x1--; y1--;
        }
        return result;
    }
}
