using System;
using System.Collections.Generic;
using System.Linq;
using BlastGrid.Sim;
using Xunit;

namespace BlastGrid.Tests;

public class SimulationTests
{
    // Border walls only, no random blocks: each case lays out what it needs.
    private static Simulation Open(int players)
    {
        var map = new MapDefinition
        {
            MapId = "test", DisplayName = "Test", DensityPercent = 0,
            Spawns = new[] { (1, 1), (13, 1), (1, 11), (13, 11) },
            IsFixedWall = (x, y) => false,
        };
        var sim = new Simulation();
        sim.StartRound(map, 7, 0, Enumerable.Range(0, players).ToList());
        return sim;
    }

    private static void Place(SimPlayer p, int cx, int cy)
    {
        // Positions are in 1024ths of a cell; adding 512 puts the player at the cell centre.
        p.X = cx * 1024 + 512;
        p.Y = cy * 1024 + 512;
    }

    private static void Step(Simulation sim, int ticks = 1, byte buttons = 0)
    {
        var inputs = new Dictionary<int, byte> { [0] = buttons };
        for (int i = 0; i < ticks; i++) sim.Step(inputs);
    }

    // Player 0 presses then releases a button.
    private static void Press(Simulation sim, byte button)
    {
        Step(sim, 1, button);
        Step(sim);
    }

    private static SimBomb Bomb(Simulation sim, int owner, int cx, int cy, int fuse = 1, int range = 2)
    {
        var bomb = new SimBomb { Id = 100 + sim.Bombs.Count, OwnerId = owner, CellX = cx, CellY = cy, FuseTicks = fuse, Range = range };
        sim.Bombs.Add(bomb);
        return bomb;
    }

    [Fact]
    public void WallsAndBlocksStopMovement()
    {
        var sim = Open(2);
        var p = sim.Players[0];
        Step(sim, 30, InputButtons.Left);
        // From the spawn at (1,1), walking left stops the player's centre 307 units past the
        // border wall's face.
        Assert.Equal(1024 + 307, p.X);
        sim.Grid[1 * sim.Width + 3] = CellKind.Block;
        Step(sim, 60, InputButtons.Right);
        // A block at (3,1) stops the player 307 units short of its face, and Y stays unchanged.
        Assert.Equal(3 * 1024 - 307, p.X);
        Assert.Equal(1 * 1024 + 512, p.Y);
    }

    [Fact]
    public void BombsDropNearACellCentreWithinCapacity()
    {
        var sim = Open(2);
        var p = sim.Players[0];
        Place(p, 5, 5);
        // 370 units off centre is too far to drop a bomb; 369 is close enough.
        p.X += 370;
        Press(sim, InputButtons.Bomb);
        Assert.Empty(sim.Bombs);
        p.X -= 1;
        Press(sim, InputButtons.Bomb);
        Assert.Single(sim.Bombs);
        Place(p, 7, 5);
        // With capacity 1 the second cell gets no bomb until capacity is raised.
        Press(sim, InputButtons.Bomb);
        Assert.Single(sim.Bombs);
        p.BombCapacity = 2;
        Press(sim, InputButtons.Bomb);
        Assert.Equal(2, sim.Bombs.Count);
        Assert.Equal(2, p.ActiveBombs);
    }

    [Fact]
    public void BlastStopsAtABlockAndItsBonusShowsTheNextTick()
    {
        var sim = Open(2);
        int w = sim.Width;
        sim.Grid[5 * w + 7] = sim.Grid[5 * w + 8] = CellKind.Block;
        sim.HiddenBonus[5 * w + 7] = BonusType.FlameRange;
        Bomb(sim, 0, 5, 5, range: 4);
        // Range 4 from (5,5) is cut at the first block at (7,5), which breaks for 1 point while
        // (8,5) survives. Its hidden bonus appears a tick later.
        Step(sim);
        Assert.Equal(CellKind.Floor, sim.Grid[5 * w + 7]);
        Assert.Equal(CellKind.Block, sim.Grid[5 * w + 8]);
        Assert.Equal(1, sim.RoundScoreDelta[0]);
        Assert.Empty(sim.Bonuses);
        Step(sim);
        var bonus = Assert.Single(sim.Bonuses);
        Assert.Equal((7, 5, BonusType.FlameRange), (bonus.CellX, bonus.CellY, bonus.Type));
    }

    [Fact]
    public void BlastReachingABombSetsItOff()
    {
        var sim = Open(2);
        Bomb(sim, 0, 5, 5);
        var second = Bomb(sim, 1, 7, 5, fuse: 100);
        // The fuse-1 bomb goes off in the first step. The bomb it hits goes off in the next step
        // despite its long fuse, and its flames are marked as chained. Range 2 from (7,5) reaches
        // (9,5).
        Step(sim);
        Assert.Same(second, Assert.Single(sim.Bombs));
        Step(sim);
        Assert.Empty(sim.Bombs);
        Assert.Contains(sim.Flames, f => f.CellX == 9 && f.CellY == 5 && f.ViaChain);
    }

    [Fact]
    public void KillsScoreForTheirOwners()
    {
        // Player 3 stands at (7,7); each case lays bombs (owner, x, fuse) on row 7.
        Dictionary<int, int> Kill(params (int owner, int x, int fuse)[] bombs)
        {
            var sim = Open(4);
            Place(sim.Players[3], 7, 7);
            foreach (var (owner, x, fuse) in bombs) Bomb(sim, owner, x, 7, fuse);
            // Two steps let a chained bomb go off after the bomb that set it off.
            Step(sim, 2);
            Assert.False(sim.Players[3].Alive);
            Assert.False(sim.RoundOver);
            return sim.RoundScoreDelta;
        }

        // A sole kill is worth 100, and two bombs in the same tick give 60 each. A chained kill
        // gives 125 to the chained bomb's owner and nothing to the player who set it off. A
        // self-kill costs 50.
        Assert.Equal(100, Kill((0, 5, 1))[0]);
        var shared = Kill((0, 5, 1), (1, 9, 1));
        Assert.Equal((60, 60), (shared[0], shared[1]));
        var chained = Kill((0, 3, 1), (1, 5, 100));
        Assert.Equal(125, chained[1]);
        Assert.False(chained.ContainsKey(0));
        Assert.Equal(-50, Kill((3, 7, 1))[3]);
    }

    [Fact]
    public void PickUpsStopAtTheirCaps()
    {
        var sim = Open(2);
        var p = sim.Players[0];
        p.BombCapacity = 8;
        p.FlameRange = 8;
        p.Speed = 90;
        // Each bonus lands on player 0's spawn cell and is picked up in the next step. Capacity
        // and range cap at 8, speed at 96.
        foreach (var type in new[] { BonusType.BombCapacity, BonusType.FlameRange, BonusType.SpeedUp, BonusType.Kick })
        {
            sim.Bonuses.Add(new SimBonus { CellX = 1, CellY = 1, Type = type });
            Step(sim);
        }
        Assert.Equal((8, 8, 96, true), (p.BombCapacity, p.FlameRange, p.Speed, p.HasKick));
        Assert.Empty(sim.Bonuses);
    }

    [Fact]
    public void KickSlidesABombUntilSomethingBlocksIt()
    {
        var sim = Open(2);
        sim.Players[0].HasKick = true;
        var bomb = Bomb(sim, 1, 3, 1, fuse: 500);
        Step(sim, 100, InputButtons.Right);
        // The slide stops in the cell before the other player.
        Assert.Equal(12, bomb.CellX);   // player 1 stands at (13,1)
    }

    [Fact]
    public void PowersActOnPress()
    {
        // Remote: the owner's bombs go off, others' stay.
        var sim = Open(2);
        var p = sim.Players[0];
        p.Power = PowerType.Remote;
        Press(sim, InputButtons.Bomb);
        // The remote bomb left at the spawn survives the walk to (5,5) and goes off on Power; the
        // other owner's bomb stays.
        Assert.True(sim.Bombs[0].RemoteControlled);
        var other = Bomb(sim, 1, 9, 9, fuse: 500);
        Place(p, 5, 5);
        Press(sim, InputButtons.Power);
        Assert.Same(other, Assert.Single(sim.Bombs));
        Assert.Contains(sim.Flames, f => f.CellX == 1 && f.CellY == 1);

        // Air pump: a bomb two cells ahead starts sliding.
        sim = Open(2);
        p = sim.Players[0];
        p.Power = PowerType.AirPump;
        p.PowerCharges = 3;
        // Facing right, the bomb at (3,1) is two cells ahead of the spawn.
        p.FaceX = 1;
        p.FaceY = 0;
        var pumped = Bomb(sim, 1, 3, 1, fuse: 500);
        Press(sim, InputButtons.Power);
        Assert.Equal(1, pumped.VelX);
        Assert.Equal(2, p.PowerCharges);

        // Teleport: at least 4 cells away, then a cooldown.
        sim = Open(2);
        p = sim.Players[0];
        p.Power = PowerType.Teleport;
        p.PowerCharges = 2;
        Press(sim, InputButtons.Power);
        // The jump covers at least 4 cells by Manhattan distance. A second press during the
        // cooldown neither moves the player nor spends a charge.
        Assert.True(Math.Abs(p.CellX - 1) + Math.Abs(p.CellY - 1) >= 4);
        var landed = (p.X, p.Y);
        Press(sim, InputButtons.Power);
        Assert.Equal(landed, (p.X, p.Y));
        Assert.Equal(1, p.PowerCharges);
    }

    [Fact]
    public void OvertimeWallsCrushAndTheLastAliveWins()
    {
        var sim = Open(2);
        // Overtime announces (1,1) first at tick 5400. The wall lands 45 ticks later, crushing
        // player 0 and giving player 1 the round and 250.
        Step(sim, 5400);
        Assert.Equal((1, 1), (sim.OvertimeAnnouncedX, sim.OvertimeAnnouncedY));
        Assert.False(sim.RoundOver);
        Step(sim, 45);
        Assert.Equal(CellKind.OvertimeWall, sim.Grid[1 * sim.Width + 1]);
        Assert.False(sim.Players[0].Alive);
        Assert.True(sim.RoundOver);
        Assert.Equal(1, sim.RoundWinner);
        Assert.Equal(250, sim.RoundScoreDelta[1]);
    }

    [Fact]
    public void RoundIsADrawAtTheHardLimit()
    {
        var sim = Open(2);
        Place(sim.Players[0], 6, 6);
        Place(sim.Players[1], 8, 6);
        Step(sim, 7199);
        Assert.False(sim.RoundOver);
        // The round ends as a draw, with winner -1, at tick 7200; the steps after that leave Tick
        // unchanged.
        Step(sim, 5);
        Assert.Equal(7200, sim.Tick);
        Assert.True(sim.RoundOver);
        Assert.Equal(-1, sim.RoundWinner);
    }

    [Fact]
    public void DisconnectedPlayerIsEliminatedAfterTheGrace()
    {
        var sim = Open(2);
        sim.Players[1].Connected = false;
        // The disconnection grace is 600 ticks. Elimination on the next tick costs 150 and hands
        // the round to player 0.
        Step(sim, 600);
        Assert.True(sim.Players[1].Alive);
        Step(sim);
        Assert.False(sim.Players[1].Alive);
        Assert.Equal(-150, sim.RoundScoreDelta[1]);
        Assert.Equal(0, sim.RoundWinner);
    }
}
