/*
 * Runs a match as a per-tick state machine over one Simulation: countdown, playing, a round-end
 * freeze, then either the next round or the match end. Step is called once per tick with each
 * player's input byte, and input reaches the simulation only during Playing. When a round ends,
 * the simulation's results are added to the match-wide score and round-win tallies. Those tallies
 * decide whether the match ends early on round wins, ends at the round limit on points, or goes on
 * to the next map in the rotation.
 */
using System.Collections.Generic;
using System.Linq;

namespace BlastGrid.Sim;

public sealed class GameSession
{
    public readonly Simulation Sim = new();
    public readonly Dictionary<int, int> MatchScore = new();
    public readonly Dictionary<int, int> RoundWins = new();

    public int RoundIndex { get; private set; } = 0;
    /// <summary>
    /// Maps rotate from a start chosen by the seed. With the 4 maps and seed 10, firstMapIndex is
    /// 2, so rounds 0, 1 and 2 use maps 2, 3 and 0.
    /// </summary>
    public int MapIndex => (firstMapIndex + RoundIndex) % Maps.All.Length;
    public SessionPhase Phase { get; private set; } = SessionPhase.Countdown;
    public int PhaseTicksLeft { get; private set; } = SimConstants.CountdownTicks;
    public int LastRoundWinner { get; private set; } = -1;
    public int MatchWinner { get; private set; } = -1;

    private readonly ulong matchSeed;
    private readonly List<int> playerIds;
    private readonly int firstMapIndex;

    public GameSession(ulong seed, IReadOnlyList<int> ids)
    {
        matchSeed = seed;
        // The ids are copied, so later changes to the caller's list don't change who is started in
        // each round.
        playerIds = new List<int>(ids);
        firstMapIndex = (int)(seed % (ulong)Maps.All.Length);
        foreach (int id in playerIds)
        {
            MatchScore[id] = 0;
            RoundWins[id] = 0;
        }
        Sim.StartRound(Maps.All[MapIndex], matchSeed, RoundIndex, playerIds);
    }

    public void Step(IReadOnlyDictionary<int, byte> inputs)
    {
        switch (Phase)
        {
            case SessionPhase.Countdown:
                // Pre-decrement means that with a countdown of N ticks, play begins on the Nth
                // Step call, and that call does not simulate.
                if (--PhaseTicksLeft <= 0) Phase = SessionPhase.Playing;
                break;
            case SessionPhase.Playing:
                Sim.Step(inputs);
                if (Sim.RoundOver) EndRound();
                break;
            case SessionPhase.RoundEnd:
                if (--PhaseTicksLeft <= 0) NextRoundOrEnd();
                break;
            case SessionPhase.MatchEnd:
                break;
        }
    }

    public void SetConnected(int playerId, bool connected)
    {
        foreach (var player in Sim.Players)
        {
            if (player.Id == playerId)
            {
                player.Connected = connected;
                if (connected) player.DisconnectTicks = 0;
            }
        }
    }

    private void EndRound()
    {
        LastRoundWinner = Sim.RoundWinner;
        foreach (var kv in Sim.RoundScoreDelta)
            MatchScore[kv.Key] = MatchScore.GetValueOrDefault(kv.Key) + kv.Value;
        // A negative winner means the round had no winner, so no round win is added, but the score
        // deltas above still apply.
        if (LastRoundWinner >= 0)
            RoundWins[LastRoundWinner] = RoundWins.GetValueOrDefault(LastRoundWinner) + 1;
        Phase = SessionPhase.RoundEnd;
        PhaseTicksLeft = SimConstants.RoundEndFreezeTicks;
    }

    private void NextRoundOrEnd()
    {
        if (RoundWins.Any(kv => kv.Value >= SimConstants.RoundsToWin))
        {
            // If several players reach the threshold, the first one in the dictionary's
            // enumeration order wins.
            ConcludeMatch(RoundWins.First(kv => kv.Value >= SimConstants.RoundsToWin).Key);
            return;
        }
        if (RoundIndex + 1 >= SimConstants.MaxRounds)
        {
            int best = -1, bestScore = int.MinValue;
            // Strict greater-than keeps the first entry found when points are tied. With no
            // players, best stays at -1.
            foreach (var kv in MatchScore)
                if (kv.Value > bestScore) { best = kv.Key; bestScore = kv.Value; }
            ConcludeMatch(best);
            return;
        }
        RoundIndex++;
        // The same match seed is used with the new round index, so each round gets a new layout
        // that can still be reproduced.
        Sim.StartRound(Maps.All[MapIndex], matchSeed, RoundIndex, playerIds);
        Phase = SessionPhase.Countdown;
        PhaseTicksLeft = SimConstants.CountdownTicks;
    }

    private void ConcludeMatch(int winner)
    {
        MatchWinner = winner;
        Phase = SessionPhase.MatchEnd;
        PhaseTicksLeft = 0;
    }
}
