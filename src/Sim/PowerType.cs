/*
 * Lists the special powers a player can hold, with None for no power.
 */
namespace BlastGrid.Sim;

public enum PowerType : byte { None, Remote, AirPump, Teleport }
