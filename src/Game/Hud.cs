/*
 * Builds a Godot HUD overlay in code and refreshes it every frame from the newest network
 * snapshot. _Ready finds the network node at /root/Net and creates a top banner, a center message
 * and one colored card per player slot. _Process then reads LatestSnapshot and passes it to three
 * update methods that rewrite label text. Without a snapshot, the banner and center message are
 * blanked, but the player cards keep their last text.
 */
using BlastGrid.Net;
using BlastGrid.Sim;
using Godot;

namespace BlastGrid.Game;

public partial class Hud : CanvasLayer
{
    private NetworkManager net;
    private readonly Label[] playerCards = new Label[SimConstants.MaxPlayers];
    private Label banner;
    private Label centerMessage;

    public override void _Ready()
    {
        net = GetNode<NetworkManager>("/root/Net");

        banner = MakeLabel(18);
        banner.HorizontalAlignment = HorizontalAlignment.Center;
        banner.SetAnchorsPreset(Control.LayoutPreset.TopWide);
        banner.Position = new Vector2(0, 8);
        AddChild(banner);

        centerMessage = MakeLabel(34);
        centerMessage.HorizontalAlignment = HorizontalAlignment.Center;
        centerMessage.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        centerMessage.Position = new Vector2(0, 120);
        // Re-anchoring to TopWide with keepOffsets true replaces the CenterTop preset and keeps
        // the offsets produced by the position set above.
        centerMessage.SetAnchorsPreset(Control.LayoutPreset.TopWide, true);
        AddChild(centerMessage);

        for (int i = 0; i < SimConstants.MaxPlayers; i++)
        {
            var card = MakeLabel(14);
            // Cards stack 92 pixels apart from y 60, so slot 2 sits at y 244.
            card.Position = new Vector2(10, 60 + i * 92);
            card.AddThemeColorOverride("font_color", Palette.PlayerColors[i]);
            AddChild(card);
            playerCards[i] = card;
        }
    }

    private static Label MakeLabel(int size)
    {
        var l = new Label();
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.8f));
        l.AddThemeConstantOverride("outline_size", 4);
        return l;
    }

    public override void _Process(double delta)
    {
        Snapshot snap = net?.LatestSnapshot;
        if (snap == null) { banner.Text = ""; centerMessage.Text = ""; return; }

        UpdateBanner(snap);
        UpdateCenterMessage(snap);
        UpdatePlayerCards(snap);
    }

    private void UpdateBanner(Snapshot snap)
    {
        // Whole elapsed seconds come from integer division of the tick count, so a tick count
        // worth 30 seconds leaves 60, shown as "1:00".
        int secondsLeft = 90 - snap.Tick / SimConstants.TickHz;
        string timeStr = snap.Tick >= SimConstants.RoundRegulationTicks ? "OVERTIME" : $"{secondsLeft / 60}:{secondsLeft % 60:00}";
        // The modulo keeps the index inside Maps.All, so index 5 with four maps picks map 1.
        var map = Maps.All[snap.MapIndex % Maps.All.Length];
        banner.Text = $"Manche {snap.RoundIndex + 1}/{SimConstants.MaxRounds}   {map.DisplayName}   Temps {timeStr}";
    }

    private void UpdateCenterMessage(Snapshot snap)
    {
        switch ((SessionPhase)snap.Phase)
        {
            case SessionPhase.Countdown:
                // Adding one makes the count read 3, 2, 1 rather than 2, 1, 0: fewer ticks than
                // one second shows "1".
                centerMessage.Text = $"{snap.PhaseTicksLeft / SimConstants.TickHz + 1}";
                break;
            case SessionPhase.RoundEnd:
                // A negative slot means no winner, so the draw text is shown.
                centerMessage.Text = snap.LastRoundWinner >= 0
                    ? $"Manche gagnee par {NameOf(snap.LastRoundWinner)}"
                    : "Manche nulle";
                break;
            case SessionPhase.MatchEnd:
                centerMessage.Text = snap.MatchWinner >= 0
                    ? $"Victoire de {NameOf(snap.MatchWinner)} - Echap pour quitter"
                    : "Match termine - Echap pour quitter";
                break;
            default:
                centerMessage.Text = "";
                break;
        }
    }

    private string NameOf(int slot)
    {
        // An out-of-range slot falls back to a one-based label, so slot 3 becomes "J4".
        if (slot < 0 || slot >= net.SlotNames.Length) return $"J{slot + 1}";
        return net.SlotNames[slot];
    }

    private void UpdatePlayerCards(Snapshot snap)
    {
        for (int i = 0; i < SimConstants.MaxPlayers; i++)
        {
            // Cards for slots beyond the snapshot's player array are emptied so that text from
            // earlier snapshots does not linger.
            if (i >= snap.Players.Length) { playerCards[i].Text = ""; continue; }
            var p = snap.Players[i];

            string powerStr = (PowerType)p.Power switch
            {
                PowerType.Remote => "  Pouvoir: RC",
                PowerType.AirPump => $"  Pouvoir: AP x{p.PowerCharges}",
                PowerType.Teleport => $"  Pouvoir: TP x{p.PowerCharges}",
                _ => ""
            };
            string kickStr = p.HasKick ? "  Kick" : "";
            // A disconnected player shows [DECO] even when also dead.
            string nameStr = NameOf(p.Id) + (p.Connected ? (p.Alive ? "" : " [KO]") : " [DECO]");
            // Speed is shown as a multiple of BaseSpeed with one decimal, so 1.5 times BaseSpeed
            // reads "x1.5".
            playerCards[i].Text =
                $"{nameStr}\n" +
                $"Score {p.MatchScore}  Manches {p.RoundWins}\n" +
                $"Bombes {p.ActiveBombs}/{p.BombCapacity}  Portee {p.FlameRange}\n" +
                $"Vitesse x{p.Speed / (float)SimConstants.BaseSpeed:0.0}{kickStr}{powerStr}";
        }
    }
}
