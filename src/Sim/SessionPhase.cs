/*
 * Names the match stages, from lobby through countdown, play and round end to match end.
 */
namespace BlastGrid.Sim;

public enum SessionPhase : byte { Lobby, Countdown, Playing, RoundEnd, MatchEnd }
