using System;
using System.Collections.Generic;
using System.Diagnostics;
using BlastGrid.Net;
using BlastGrid.Sim;
using Godot;
using Xunit;

namespace BlastGrid.Tests;

// Games started as the README starts them, several in this process on port 24240, stepped frame by frame.
public sealed class PlayTests : IDisposable
{
    private readonly List<SceneTree> trees = new();

    private SceneTree Start(params string[] args)
    {
        var tree = StandIn.Launch(args);
        trees.Add(tree);
        return tree;
    }

    private static NetworkManager Net(SceneTree tree) => tree.Root.GetNode<NetworkManager>("/root/Net");
    private static SessionPhase? Phase(SceneTree tree) => (SessionPhase?)Net(tree).LatestSnapshot?.Phase;
    private static string Screen(SceneTree tree) => tree.Command("screen");

    private void Run(int frames)
    {
        for (int i = 0; i < frames; i++)
            foreach (var tree in trees) tree.Frame();
    }

    // Steps every game until done; returns how many frames that took.
    private int Until(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        int frames = 0;
        for (; !done(); frames++)
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "timed out");
            Run(1);
        }
        return frames;
    }

    public void Dispose()
    {
        foreach (var tree in trees) Net(tree).Leave();
    }

    [Fact]
    public void DedicatedServerRunsAMatchThenReturnsToTheLobby()
    {
        var server = Start("serve");
        var alice = Start("join", "127.0.0.1", "Alice");
        var bob = Start("join", "127.0.0.1", "Bob");
        Until(() => Net(server).Lobby.Count == 2);
        Assert.Equal(599, Until(() => Net(server).LatestSnapshot != null));
        Until(() => Phase(alice) == SessionPhase.Countdown && Phase(bob) == SessionPhase.Countdown);

        var late = Start("join", "127.0.0.1", "Carl");
        Until(() => Screen(late).Contains("Label: Serveur deconnecte."));

        // Alice drops a bomb where she stands each round: Bob wins 5 rounds.
        for (int round = 0; round < 5; round++)
        {
            Until(() => Phase(alice) == SessionPhase.Playing);
            alice.Command("keys Space");
            Until(() => Net(alice).LatestSnapshot.Bombs.Length == 1);
            alice.Command("keys");
            Until(() => Screen(bob).Contains("Label: Manche gagnee par Bob"));
        }
        Until(() => Phase(server) == SessionPhase.MatchEnd);
        int seen = Until(() => Screen(alice).Contains("Label: Victoire de Bob"));
        Assert.Equal(600, seen + Until(() => Net(server).LatestSnapshot == null));
        Until(() => Screen(alice).Contains("Label: LOBBY") && Screen(bob).Contains("Joueurs (2/4)"));
    }

    [Fact]
    public void HostStartsWithTheSecondPlayerWhoPlaysThenLeaves()
    {
        var host = Start("host", "Alice");
        Assert.Contains("1. Alice (hote)", Screen(host));
        var guest = Start();
        guest.Command("type 1 Bob");
        guest.Command("type 2 127.0.0.1");
        guest.Command("click Rejoindre");
        Until(() => Phase(guest) == SessionPhase.Countdown);
        Assert.Contains("1 text \"J1  Alice\", 1 text \"J2  Bob\"", Screen(guest));
        Assert.Contains("Label: Manche 1/9", Screen(guest));
        Assert.Contains("Label: 3", Screen(guest));

        Until(() => Phase(guest) == SessionPhase.Playing);
        guest.Command("keys A Space");
        Until(() => Net(guest).LatestSnapshot.Bombs.Length == 1);
        guest.Command("keys");
        Assert.Equal(1, Net(guest).LatestSnapshot.Bombs[0].OwnerId);
        Assert.True(Net(guest).LatestSnapshot.Players[1].X < 13 * 1024 + 512);
        int snapshots = 0;
        Net(guest).SnapshotReceived += _ => snapshots++;
        Run(60);
        Assert.InRange(snapshots, 19, 21);
        Assert.Contains("Bombes 1/1", Screen(guest));

        // Bob's own bomb ends round 1; in round 2 he leaves.
        Until(() => Screen(guest).Contains("Label: Manche gagnee par Alice"));
        Until(() => Phase(guest) == SessionPhase.Playing);
        guest.Command("keys Escape");
        Assert.Contains("Button: Heberger une partie", Screen(guest));
        Until(() => Screen(host).Contains("Bob [DECO]"));
        Until(() => Phase(host) == SessionPhase.RoundEnd);
        Assert.Equal(-50 - 150, Net(host).LatestSnapshot.Players[1].MatchScore);
        Assert.Equal(2, Net(host).LatestSnapshot.Players[0].RoundWins);
    }

    [Fact]
    public void MenuHostListsTheLobbyAndItsGuestsFollowItOut()
    {
        var host = Start();
        host.Command("click Heberger une partie");
        Assert.Contains("Button: En attente d'un 2e joueur... (disabled)", Screen(host));
        var guest = Start("join", "127.0.0.1", "  ");
        Until(() => Screen(guest).Contains("2. Joueur\n"));
        Assert.Contains("Joueurs (2/4) :\n  1. Joueur (hote)\n", Screen(guest));
        Assert.DoesNotContain("Demarrer", Screen(guest));
        Net(guest).RpcId(1, NetworkManager.MethodName.RegisterPlayer, "Bis");
        Start("join", "127.0.0.1", "Carl");
        Until(() => Screen(host).Contains("Carl"));
        Assert.Contains("Joueurs (3/4) :\n  1. Joueur (hote)\n  2. Joueur\n  3. Carl\n", Screen(host));
        host.Command("click Demarrer le match");
        Until(() => Phase(guest) == SessionPhase.Countdown);
        host.Command("keys Escape");
        Assert.Contains("Button: Rejoindre", Screen(host));
        Until(() => Screen(guest).Contains("Label: Serveur deconnecte."));
        Assert.Contains("Button: Heberger une partie", Screen(guest));
    }

    [Fact]
    public void ConnectionErrorsShowOnTheMenuOrEndTheServer()
    {
        var lone = Start("join", "127.0.0.1", "Bob");
        Until(() => Screen(lone).Contains("Label: Connexion impossible."));
        var blank = Start();
        blank.Command("type 2");
        blank.Command("click Rejoindre");
        Assert.Contains("Label: Echec connexion : CantResolve", Screen(blank));

        Start("serve");
        Assert.Equal(1, Start("serve").ExitCode);
        Assert.Contains("Label: Echec hebergement : CantCreate", Screen(Start("host", "Alice")));
    }

    [Fact]
    public void FullLobbyTurnsAGuestAwayAndStaleSnapshotsAreIgnored()
    {
        var host = Start();
        host.Command("click Heberger une partie");
        var guest = Start("join", "127.0.0.1", "G1");
        Start("join", "127.0.0.1", "G2");
        Start("join", "127.0.0.1", "G3");
        Until(() => Net(host).Lobby.Count == 4);
        var fifth = Start("join", "127.0.0.1", "G4");
        Until(() => Screen(fifth).Contains("Label: Connexion impossible."));
        Assert.Contains("Joueurs (4/4)", Screen(host));

        host.Command("click Demarrer le match");
        Until(() => Net(guest).LatestSnapshot?.Tick >= 30);
        byte[] stale = Net(guest).LatestSnapshot.Serialize();
        Until(() => Net(guest).LatestSnapshot.Tick >= 60);
        int current = Net(guest).LatestSnapshot.Tick;
        var ahead = Snapshot.Deserialize(stale);
        ahead.Tick = current + 1000;
        Net(host).Rpc(NetworkManager.MethodName.ReceiveSnapshot, stale);
        Net(host).Rpc(NetworkManager.MethodName.ReceiveSnapshot, ahead.Serialize());
        for (var clock = Stopwatch.StartNew(); Net(guest).LatestSnapshot.Tick != current + 1000 && clock.ElapsedMilliseconds < 9000;)
            guest.Frame();
        Assert.Equal(current, Net(guest).PreviousSnapshot.Tick);
    }
}
