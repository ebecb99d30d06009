/*
 * Draws the network layer's latest snapshot every frame as an isometric scene, reading the game
 * state without ever writing it. _Draw first derives zoom and origin from the viewport and grid
 * size, and every helper reads those two fields through Iso, so the helpers are only valid inside
 * a _Draw call after that layout step. Static floor and flames are painted first, then
 * depth-sorted volumes and sprites, then overlay rings and name labels. Player positions are
 * blended between the previous and latest snapshots using their arrival times, so motion stays
 * smooth between network updates.
 */
using Godot;
using BlastGrid.Sim;
using BlastGrid.Net;
using System.Collections.Generic;

namespace BlastGrid.Game;

/// <summary>
/// Renders the arena in isometric projection: floor, flames, then cells, bonuses, bombs and
/// players sorted by depth, followed by bomb and player markers. Purely presentational —
/// never mutates the game.
/// </summary>
public partial class GameView : Node2D
{
	/// <summary>
	/// At zoom 1 a tile is a 96×48 diamond, a 2:1 isometric ratio.
	/// </summary>
	private const float TileW = 96f;
	private const float TileH = 48f;
	private const float WallHeight = 28f;
	private const float BlockHeight = 20f;
	private const float PlayerRadius = 21f;
	/// <summary>
	/// Width kept clear on the left for a HUD, applied only when the viewport is at least 900
	/// pixels wide.
	/// </summary>
	private const float DesktopHudWidth = 175f;

	private NetworkManager net = default!;
	/// <summary>
	/// Layout values shared by every drawing helper; they are recomputed at the start of each
	/// _Draw.
	/// </summary>
	private Vector2 origin;
	private float zoom = 1f;

	public override void _Ready()
	{
		net = GetNode<NetworkManager>("/root/Net");
	}

	/// <summary>
	/// Redraws every frame, not only on new snapshots, because interpolation and the pulse effects
	/// depend on the clock.
	/// </summary>
	public override void _Process(double delta) => QueueRedraw();

	/// <summary>
	/// Tile x runs right-down and tile y runs left-down on screen; at zoom 1, tile (1,0) maps to
	/// origin+(48,24), (0,1) to origin+(-48,24) and (1,1) to origin+(0,48).
	/// </summary>
	private Vector2 Iso(float tx, float ty) =>
		origin + new Vector2((tx - ty) * TileW / 2f, (tx + ty) * TileH / 2f) * zoom;

	/// <summary>
	/// Corners go top, right, bottom, left; inset shrinks the diamond toward its centre in tile
	/// units, so 0.22 leaves a 0.56-tile-wide diamond.
	/// </summary>
	private Vector2[] CellDiamond(float cx, float cy, float inset = 0f) => new[]
	{
		Iso(cx + inset, cy + inset),
		Iso(cx + 1 - inset, cy + inset),
		Iso(cx + 1 - inset, cy + 1 - inset),
		Iso(cx + inset, cy + 1 - inset),
	};

	public override void _Draw()
	{
		var snap = net?.LatestSnapshot;
		if (snap == null) return;

		Vector2 vp = GetViewportRect().Size;
		// A W×H grid projects to (W+H)*48 by (W+H)*24 pixels; for example, 13×11 gives 1152×576,
		// plus wall height and 90 of margin, for 694 tall.
		float projW = (snap.Width + snap.Height) * TileW / 2f;
		float projH = (snap.Width + snap.Height) * TileH / 2f + WallHeight + 90f;
		float reservedX = vp.X >= 900f ? DesktopHudWidth : 0f;
		float availW = vp.X - reservedX;
		// The smaller ratio wins so both axes fit with margins. With a 1280×720 viewport and a
		// 13×11 grid: availW 1105, 1105/1192≈0.93 and 720/754≈0.95, so zoom≈0.93.
		zoom = Mathf.Clamp(Mathf.Min(availW / (projW + 40f), vp.Y / (projH + 60f)), 0.40f, 1.25f);
		// Origin is the top corner of tile (0,0), centred in the free width and placed so the
		// grid's projected height is centred vertically, nudged down by 30*zoom.
		origin = new Vector2(reservedX + availW / 2f,
			(vp.Y - (snap.Width + snap.Height) * TileH / 2f * zoom) / 2f + 30f * zoom);

		// Order matters: the floor must sit under everything, and the markers are drawn last so
		// that walls and other players cannot hide them.
		DrawFloorAndFlames(snap);
		DrawEntitiesSorted(snap);
		DrawOcclusionMarkers(snap);
		DrawPlayerVisibilityMarkers(snap);
	}

	private void DrawFloorAndFlames(Snapshot snap)
	{
		double timeSec = Time.GetTicksMsec() / 1000.0;
		for (int cy = 0; cy < snap.Height; cy++)
		{
			for (int cx = 0; cx < snap.Width; cx++)
			{
				var kind = (CellKind)snap.Grid[cy * snap.Width + cx];
				// Wall floors are skipped because their prisms cover the cell in the sorted pass.
				if (kind is CellKind.Wall or CellKind.OvertimeWall) continue;
				Color floor = ((cx + cy) % 2 == 0) ? new Color(0.23f, 0.27f, 0.31f, 1) : new Color(0.27f, 0.31f, 0.36f, 1);
				// The overtime target cell pulses toward red at 18 rad/s, with a blend weight
				// between 0.35 and 0.8.
				if (cx == snap.OvertimeX && cy == snap.OvertimeY)
				{
					float pulse = 0.5f + 0.5f * Mathf.Sin((float)(timeSec * 18));
					floor = floor.Lerp(new Color(0.85f, 0.15f, 0.10f, 1), 0.35f + 0.45f * pulse);
				}
				var diamond = CellDiamond(cx, cy);
				DrawColoredPolygon(diamond, floor);
				DrawDiamondOutline(diamond, new Color(0.10f, 0.12f, 0.14f, 0.72f), Mathf.Max(1f, 1.25f * zoom));
			}
		}
		foreach (var f in snap.Flames)
		{
			// life falls from 1 toward 0 as the flame runs out, fading the outer alpha from 0.9
			// toward 0.55.
			float life = f.TicksLeft / (float)SimConstants.FlameDurationTicks;
			DrawColoredPolygon(CellDiamond(f.CellX, f.CellY, 0.05f), new Color(0.95f, 0.45f, 0.1f, 0.55f + 0.35f * life));
			DrawColoredPolygon(CellDiamond(f.CellX, f.CellY, 0.28f), new Color(1f, 0.92f, 0.55f, 0.75f + 0.25f * life));
		}
	}

	private void DrawEntitiesSorted(Snapshot snap)
	{
		// Painter's ordering: depth is the tile-space x+y, which grows toward the bottom of the
		// screen, so nearer items are drawn over farther ones.
		var queue = new List<(float depth, System.Action draw)>();

		for (int y = 0; y < snap.Height; y++)
		for (int x = 0; x < snap.Width; x++)
		{
			var kind = (CellKind)snap.Grid[y * snap.Width + x];
			// Copies of the loop variables give each lambda its own cell, because a C# for-loop
			// variable is shared across iterations.
			int cx = x;
			int cy = y;
			if (kind == CellKind.Wall)
				queue.Add((cx + cy, () => DrawPrism(cx, cy, WallHeight,
					new Color(0.45f, 0.48f, 0.53f, 1), new Color(0.33f, 0.36f, 0.40f, 1), new Color(0.26f, 0.28f, 0.32f, 1))));
			else if (kind == CellKind.OvertimeWall)
				queue.Add((cx + cy, () => DrawPrism(cx, cy, WallHeight,
					new Color(0.50f, 0.22f, 0.22f, 1), new Color(0.38f, 0.16f, 0.16f, 1), new Color(0.30f, 0.12f, 0.12f, 1))));
			else if (kind == CellKind.Block)
				queue.Add((cx + cy, () => DrawPrism(cx, cy, BlockHeight,
					new Color(0.78f, 0.54f, 0.29f, 1), new Color(0.57f, 0.36f, 0.17f, 1), new Color(0.43f, 0.27f, 0.13f, 1))));
		}
		foreach (var b in snap.Bonuses)
		{
			// The +0.01 puts a bonus after a prism of equal depth.
			queue.Add((b.CellX + b.CellY + 0.01f, () => DrawBonus(b)));
		}
		foreach (var b in snap.Bombs)
		{
			// The bomb sits at its cell centre plus its partial slide; with VelX 1 and MoveAccum
			// at half of TileUnits, it is drawn half a tile further along x.
			float bx = b.CellX + 0.5f + b.VelX * b.MoveAccum / (float)SimConstants.TileUnits;
			float by = b.CellY + 0.5f + b.VelY * b.MoveAccum / (float)SimConstants.TileUnits;
			queue.Add((bx + by, () => DrawBomb(b, bx, by)));
		}
		for (int i = 0; i < snap.Players.Length; i++)
		{
			var p = snap.Players[i];
			if (!p.Alive) continue;
			var (px, py) = InterpolatedPlayerPos(p);
			int slot = p.Id;
			// The +0.02 orders a player after a bonus or prism at the same depth.
			queue.Add((px + py + 0.02f, () => DrawPlayer(p, slot, px, py)));
		}

		queue.Sort((a, b) => a.depth.CompareTo(b.depth));
		foreach (var d in queue) d.draw();
	}

	private (float x, float y) InterpolatedPlayerPos(Snapshot.PlayerState p)
	{
		var prev = net.PreviousSnapshot;
		var latest = net.LatestSnapshot;
		float x = p.X / (float)SimConstants.TileUnits;
		float y = p.Y / (float)SimConstants.TileUnits;
		// Without a usable previous snapshot from the same round, the player is shown at the
		// latest position unblended.
		if (prev == null || latest == null || prev.RoundIndex != latest.RoundIndex) return (x, y);
		double span = net.LatestSnapshotTime - net.PreviousSnapshotTime;
		// Gaps shorter than 1 ms or longer than 0.5 s are treated as unusable for blending.
		if (span <= 0.001 || span > 0.5) return (x, y);
		// t is the time since the latest snapshot arrived, divided by the gap between the last
		// two. With a 0.05 s gap and 0.02 s elapsed, t=0.4, so the view trails one snapshot
		// behind.
		float t = Mathf.Clamp((float)((Time.GetTicksMsec() / 1000.0 - net.LatestSnapshotTime) / span), 0f, 1f);
		foreach (var q in prev.Players)
		{
			if (q.Id != p.Id || !q.Alive) continue;
			float px = q.X / (float)SimConstants.TileUnits, py = q.Y / (float)SimConstants.TileUnits;
			// A jump of more than 3 tiles on either axis snaps to the new position instead of
			// sliding across the map.
			if (Mathf.Abs(px - x) > 3f || Mathf.Abs(py - y) > 3f) return (x, y);
			return (Mathf.Lerp(px, x, t), Mathf.Lerp(py, y, t));
		}
		// A player who is missing or dead in the previous snapshot is drawn at the latest
		// position.
		return (x, y);
	}

	/// <summary>An isometric cell volume: top face plus two visible side faces.</summary>
	private void DrawPrism(int cx, int cy, float h, Color top, Color right, Color left)
	{
		// Only the right (b–c) and front-left (c–d) sides face the viewer; the top is painted
		// after them and covers their upper edges.
		float hp = h * zoom;
		Vector2 a = Iso(cx, cy), b = Iso(cx + 1, cy), c = Iso(cx + 1, cy + 1), d = Iso(cx, cy + 1);
		Vector2 up = new Vector2(0, -hp);

		DrawColoredPolygon(new[] { b, c, c + up, b + up }, right);
		DrawColoredPolygon(new[] { c, d, d + up, c + up }, left);
		DrawColoredPolygon(new[] { a + up, b + up, c + up, d + up }, top);
		Color edge = new Color(0.09f, 0.10f, 0.12f, 0.8f);
		float edgeW = Mathf.Max(1f, 1.35f * zoom);
		DrawDiamondOutline(new[] { a + up, b + up, c + up, d + up }, edge, edgeW);
		DrawLine(b, b + up, edge, edgeW);
		DrawLine(c, c + up, edge, edgeW);
		DrawLine(d, d + up, edge, edgeW);
	}

	private void DrawDiamondOutline(Vector2[] diamond, Color color, float width)
	{
		// The modulo joins the last corner back to the first.
		for (int i = 0; i < diamond.Length; i++)
			DrawLine(diamond[i], diamond[(i + 1) % diamond.Length], color, width);
	}

	private void DrawBomb(Snapshot.BombState b, float bx, float by)
	{
		Vector2 gp = Iso(bx, by);
		Vector2 lift = new Vector2(0, -12f * zoom);
		float r = 15f * zoom;

		DrawShadow(gp, r);
		Vector2 body = gp + lift;
		Color black = new Color(0.12f, 0.12f, 0.14f, 1);

		// Timed bombs in their last 60 fuse ticks get a glow and up to 8% swelling; remote bombs
		// never pulse.
		if (b.FuseTicks <= 60 && !b.Remote)
		{
			float pulse = 0.5f + 0.5f * Mathf.Sin((float)(Time.GetTicksMsec() / 1000.0 * 22));
			DrawCircle(body, r + (3f + 4f * pulse) * zoom, new Color(1f, 0.30f, 0.10f, 0.35f + 0.30f * pulse));
			r *= 1f + 0.08f * pulse;
		}

		DrawCircle(body, r, black);
		DrawCircle(body + new Vector2(-r * 0.30f, -r * 0.30f), r * 0.30f, new Color(0.35f, 0.35f, 0.40f, 1));
		Vector2 knob = body + new Vector2(r * 0.2f, -r - 6f * zoom);
		DrawLine(body + new Vector2(0, -r * 0.8f), knob, new Color(0.8f, 0.7f, 0.5f, 1), 2f * zoom);
		// The fuse tip is blue for remote bombs and amber for timed ones.
		DrawCircle(knob, 3f * zoom, b.Remote ? new Color(0.3f, 0.8f, 1f) : new Color(1f, 0.75f, 0.2f));
	}

	private void DrawBonus(Snapshot.BonusState b)
	{
		Vector2 center = Iso(b.CellX + 0.5f, b.CellY + 0.5f);
		Color cardBg = new Color(0.08f, 0.08f, 0.10f, 1f);
		DrawColoredPolygon(CellDiamond(b.CellX, b.CellY, 0.22f), BonusColor((BonusType)b.Type));
		Font font = ThemeDB.FallbackFont;
		string label = BonusLabel((BonusType)b.Type);
		// The label is laid out in a box BlockHeight*zoom wide, shifted left and down from the
		// cell centre.
		DrawString(font, center + new Vector2(-10f * zoom, 5f * zoom), label,
			HorizontalAlignment.Center, BlockHeight * zoom, (int)(15f * zoom), cardBg);
	}

	private static Color BonusColor(BonusType t) => t switch
	{
		BonusType.BombCapacity => new Color(0.95f, 0.65f, 0.75f),
		BonusType.FlameRange => new Color(0.99f, 0.55f, 0.25f),
		BonusType.SpeedUp => new Color(0.55f, 0.85f, 1.00f),
		BonusType.Kick => new Color(0.75f, 0.95f, 0.55f),
		BonusType.Remote => new Color(0.55f, 0.95f, 0.95f),
		BonusType.Invincible => new Color(1.00f, 0.95f, 0.55f),
		BonusType.AirPump => new Color(0.80f, 0.75f, 1.00f),
		BonusType.Teleport => new Color(0.95f, 0.60f, 0.95f),
		_ => new Color(0.8f, 0.8f, 0.8f),
	};

	/// <summary>
	/// Unknown types fall back to "?" here and to grey in BonusColor.
	/// </summary>
	public static string BonusLabel(BonusType t) => t switch
	{
		BonusType.BombCapacity => "B+",
		BonusType.FlameRange => "F+",
		BonusType.SpeedUp => "S+",
		BonusType.Kick => "KI",
		BonusType.Remote => "RC",
		BonusType.Invincible => "IN",
		BonusType.AirPump => "AP",
		BonusType.Teleport => "TP",
		_ => "?",
	};

	private void DrawPlayer(Snapshot.PlayerState p, int slot, float px, float py)
	{
		Vector2 ground = Iso(px, py);
		float r = PlayerRadius * zoom;
		DrawShadow(ground, r);
		// Ids beyond the palette size wrap around and reuse colours.
		Color c = Palette.PlayerColors[slot % Palette.PlayerColors.Length];
		Vector2 center = ground + new Vector2(0, -19f * zoom);

		if (p.InvulnTicks > 0)
		{
			float pulse = 0.5f + 0.5f * Mathf.Sin((float)(Time.GetTicksMsec() / 1000.0 * 12));
			DrawCircle(center, r + 6f * zoom, new Color(1f, 1f, 0.8f, 0.25f + 0.25f * pulse));
		}
		DrawCircle(center, r + 2f * zoom, new Color(0.05f, 0.05f, 0.08f, 1f));
		DrawCircle(center, r, c);
		DrawArc(center, r, 0, Mathf.Tau, 24, Colors.White, Mathf.Max(1.5f, 2f * zoom));

		Color shape = new Color(1, 1, 1, 0.85f);
		// The inner glyph cycles square, circle, triangle, diamond by slot, so slots four apart
		// share a glyph.
		switch (slot % 4)
		{
			case 0: DrawRect(new Rect2(center - new Vector2(r * 0.35f, r * 0.35f), new Vector2(r * 0.7f, r * 0.7f)), shape); break;
			case 1: DrawCircle(center, r * 0.4f, shape); break;
			case 2: DrawColoredPolygon(new[] { center + new Vector2(0, -r * 0.45f), center + new Vector2(r * 0.42f, r * 0.35f), center + new Vector2(-r * 0.42f, r * 0.35f) }, shape); break;
			case 3: DrawColoredPolygon(new[] { center + new Vector2(0, -r * 0.5f), center + new Vector2(r * 0.5f, 0), center + new Vector2(0, r * 0.5f), center + new Vector2(-r * 0.5f, 0) }, shape); break;
		}
		// Facing is projected with the same isometric mapping; for example, (1,0) becomes (1,0.5),
		// which points right-down before normalising.
		var face = new Vector2(p.FaceX - p.FaceY, (p.FaceX + p.FaceY) * 0.5f).Normalized();
		DrawCircle(center + face * r * 0.75f, r * 0.18f, new Color(0.05f, 0.05f, 0.08f, 1f));
	}

	private void DrawShadow(Vector2 ground, float r)
	{
		// Scaling y by half squashes the circle into a ground ellipse; the transform is reset
		// afterwards so that later draws are not squashed.
		DrawSetTransform(ground, 0, new Vector2(1f, 0.5f));
		DrawCircle(Vector2.Zero, r * 0.9f, new Color(0, 0, 0, 0.30f));
		DrawSetTransform(Vector2.Zero, 0, Vector2.One);
	}

	private void DrawOcclusionMarkers(Snapshot snap)
	{
		foreach (var b in snap.Bombs)
		{
			// This position must match the formula in DrawEntitiesSorted, or the ring will drift
			// off the bomb.
			float bx = b.CellX + 0.5f + b.VelX * b.MoveAccum / (float)SimConstants.TileUnits;
			float by = b.CellY + 0.5f + b.VelY * b.MoveAccum / (float)SimConstants.TileUnits;
			Vector2 center = Iso(bx, by) + new Vector2(0, -12f * zoom);
			DrawArc(center, 19f * zoom, 0, Mathf.Tau, 24, new Color(1f, 0.35f, 0.10f, 0.55f), 2f * zoom);
		}
	}

	private void DrawPlayerVisibilityMarkers(Snapshot snap)
	{
		Font font = ThemeDB.FallbackFont;
		foreach (var p in snap.Players)
		{
			if (!p.Alive) continue;
			var (px, py) = InterpolatedPlayerPos(p);
			Vector2 ground = Iso(px, py);
			Vector2 center = ground + new Vector2(0, -19f * zoom);
			Color identity = Palette.PlayerColors[p.Id % Palette.PlayerColors.Length];
			float r = 26f * zoom;
			float lineW = Mathf.Max(2.5f, 3.5f * zoom);

			DrawArc(center, r, 0, Mathf.Tau, 32, new Color(identity.R, identity.G, identity.B, 0.95f), lineW);

			// Ids without an entry in SlotNames fall back to a J-number label.
			string name = p.Id < net.SlotNames.Length ? net.SlotNames[p.Id] : $"J{p.Id + 1}";
			string text = $"J{p.Id + 1}  {name}";
			float sx = 112f * zoom;
			int fontSize = Mathf.Max(12, (int)(14f * zoom));
			// The label box is centred above the identity ring, padded by 3 pixels on each side.
			Vector2 textPos = center + new Vector2(-sx / 2f, -r - 23f * zoom);
			DrawRect(new Rect2(textPos - new Vector2(3, fontSize), new Vector2(sx + 6, fontSize + 7)), new Color(0.04f, 0.05f, 0.06f, 0.82f));
			DrawString(font, textPos, text, HorizontalAlignment.Center, sx, fontSize, Colors.White);
		}
	}
}
