namespace BlastGrid.Sim;

/// <summary>Bit flags of one player's held buttons for a tick.</summary>
public static class InputButtons
{
	public const byte Up = 1;
	public const byte Right = 2;
	public const byte Down = 4;
	public const byte Left = 8;
	public const byte Bomb = 16;
	public const byte Power = 32;
}
