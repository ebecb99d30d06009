using System.Collections.Generic;
using System.Linq;
using BlastGrid.Sim;
using Xunit;

namespace BlastGrid.Tests;

public class SessionTests
{
    /// <summary>
    /// No buttons for any player; the same empty dictionary serves every step.
    /// </summary>
    private static readonly Dictionary<int, byte> NoInput = new();

    // Plays one round in which the given players leave, through to the next phase.
    private static void PlayRound(GameSession session, params int[] leavers)
    {
        while (session.Phase == SessionPhase.Countdown) session.Step(NoInput);
        // Leavers disconnect only once play has started, so they are still in the round and get
        // eliminated during it.
        foreach (int id in leavers) session.SetConnected(id, false);
        while (session.Phase == SessionPhase.Playing) session.Step(NoInput);
        while (session.Phase == SessionPhase.RoundEnd) session.Step(NoInput);
    }

    [Fact]
    public void CountdownPlayRoundEndThenTheNextMap()
    {
        var session = new GameSession(3, new[] { 0, 1 });
        int firstMap = session.MapIndex;
        // The countdown lasts 180 ticks: still counting after 179 steps, playing from the 180th.
        for (int i = 0; i < 179; i++) session.Step(NoInput);
        Assert.Equal(SessionPhase.Countdown, session.Phase);
        session.Step(NoInput);
        Assert.Equal(SessionPhase.Playing, session.Phase);

        session.SetConnected(1, false);
        while (session.Phase == SessionPhase.Playing) session.Step(NoInput);
        Assert.Equal(SessionPhase.RoundEnd, session.Phase);
        Assert.Equal(0, session.LastRoundWinner);
        // The last player alive takes a round win and 250 points; the leaver loses 150 once
        // eliminated.
        Assert.Equal((1, 250, -150), (session.RoundWins[0], session.MatchScore[0], session.MatchScore[1]));
        // RoundEnd holds for 270 ticks, then the next round starts on the following map, wrapping
        // at the end of the list.
        for (int i = 0; i < 269; i++) session.Step(NoInput);
        Assert.Equal(SessionPhase.RoundEnd, session.Phase);
        session.Step(NoInput);
        Assert.Equal(SessionPhase.Countdown, session.Phase);
        Assert.Equal(1, session.RoundIndex);
        Assert.Equal((firstMap + 1) % Maps.All.Length, session.MapIndex);
        Assert.True(session.Sim.Players.All(p => p.Alive));
    }

    [Fact]
    public void MatchIsWonAtFiveRoundWins()
    {
        var session = new GameSession(3, new[] { 0, 1 });
        for (int round = 0; round < 5; round++) PlayRound(session, 1);
        Assert.Equal(SessionPhase.MatchEnd, session.Phase);
        Assert.Equal(0, session.MatchWinner);
        // Wins in rounds 0 to 4: the fifth win ends the match without advancing the round index.
        Assert.Equal(4, session.RoundIndex);
    }

    [Fact]
    public void AfterNineRoundsTheBestScoreWins()
    {
        var session = new GameSession(3, new[] { 0, 1 });
        PlayRound(session, 0);
        // Player 1 won round 0; after that both leave every round, so the ninth round ends the
        // match on score.
        for (int round = 1; round < 9; round++) PlayRound(session, 0, 1);
        Assert.Equal(SessionPhase.MatchEnd, session.Phase);
        Assert.Equal(8, session.RoundIndex);
        Assert.Equal(1, session.RoundWins[1]);
        Assert.Equal(1, session.MatchWinner);
    }
}
