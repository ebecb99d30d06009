using System.Collections.Generic;
using BlastGrid.Sim;
using Xunit;

namespace BlastGrid.Tests;

public class MapsAndSnapshotTests
{
    [Fact]
    public void OneSeedGivesOneGridWithWalledBordersAndFreeSpawns()
    {
        foreach (var map in Maps.All)
        {
            Maps.Generate(map, 5, 0, out var grid, out var bonus);
            Maps.Generate(map, 5, 0, out var again, out var bonusAgain);
            Maps.Generate(map, 6, 0, out var other, out _);
            Assert.Equal(grid, again);
            Assert.Equal(bonus, bonusAgain);
            Assert.NotEqual(grid, other);
            int w = map.Width, h = map.Height;
            for (int x = 0; x < w; x++)
                Assert.True(grid[x] == CellKind.Wall && grid[(h - 1) * w + x] == CellKind.Wall);
            for (int y = 0; y < h; y++)
                Assert.True(grid[y * w] == CellKind.Wall && grid[y * w + w - 1] == CellKind.Wall);
            foreach (var (sx, sy) in map.Spawns)
            {
                Assert.Equal(CellKind.Floor, grid[sy * w + sx]);
                Assert.Equal(CellKind.Floor, grid[sy * w + (sx == 1 ? 2 : sx - 1)]);
                Assert.Equal(CellKind.Floor, grid[(sy == 1 ? 2 : sy - 1) * w + sx]);
            }
        }
    }

    [Fact]
    public void SnapshotKeepsTheSessionState()
    {
        var session = new GameSession(11, new[] { 0, 1, 2 });
        var inputs = new Dictionary<int, byte>();
        for (int i = 0; i < 185; i++)
        {
            inputs[0] = i == 182 ? InputButtons.Bomb : InputButtons.Down;
            session.Step(inputs);
        }
        var snap = Snapshot.Capture(session);
        var copy = Snapshot.Deserialize(snap.Serialize());
        Assert.Equivalent(snap, copy, strict: true);
        Assert.Equal((byte)SessionPhase.Playing, copy.Phase);
        Assert.Equal(session.Sim.Tick, copy.Tick);
        Assert.Equal(session.Sim.Players[0].Y, copy.Players[0].Y);
        Assert.Equal(3, copy.Players.Length);
        Assert.Equal(0, Assert.Single(copy.Bombs).OwnerId);
    }

    [Fact]
    public void SnapshotRefusesBadMessages()
    {
        byte[] data = Snapshot.Capture(new GameSession(11, new[] { 0, 1 })).Serialize();
        byte[] otherVersion = (byte[])data.Clone();
        otherVersion[0] = Snapshot.ProtocolVersion + 1;
        Assert.Null(Snapshot.Deserialize(otherVersion));
        Assert.Null(Snapshot.Deserialize(data[..^3]));
        var crowded = new Snapshot { Width = 15, Height = 13, Grid = new byte[195], Players = new Snapshot.PlayerState[5] };
        Assert.Null(Snapshot.Deserialize(crowded.Serialize()));
        Assert.NotNull(Snapshot.Deserialize(data));
    }
}
