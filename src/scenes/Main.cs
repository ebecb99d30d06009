/*
 * Builds the menu and lobby screens in code and switches between the menu, the lobby and a game
 * view in response to NetworkManager events. Command-line arguments can start a dedicated server,
 * host or join without any clicks. While a game view exists, each physics tick packs the held keys
 * into InputButtons bits and passes them to the network layer. The screens share one piece of
 * state: a non-null gameRoot marks the game view as shown, and input sampling and Escape handling
 * both check it.
 */
using Godot;
using BlastGrid.Net;
using BlastGrid.Sim;

namespace BlastGrid.Game;

/// <summary>
/// Main scene: main menu -> lobby -> game. Also the client's input sampler.
/// Can be launched headless with "-- serve [port]" to run a dedicated server.
/// </summary>
public partial class Main : Node
{
	/// <summary>
	/// Fetched from the /root/Net node in _Ready and used only after that point.
	/// </summary>
	private NetworkManager net = null!;

	private Control? menuRoot;
	private Control? lobbyRoot;
	/// <summary>
	/// Non-null exactly while a game view exists; DestroyGame clears it.
	/// </summary>
	private Node? gameRoot;

	private LineEdit nameEdit = null!;
	private LineEdit ipEdit = null!;
	private Label menuStatus = null!;
	private Label lobbyList = null!;
	private Button startButton = null!;

	public override void _Ready()
	{
		net = GetNode<NetworkManager>("/root/Net");
		net.LobbyChanged += RefreshLobby;
		net.MatchStarted += ShowGame;
		net.ReturnedToLobby += ShowLobby;
		net.ConnectionClosed += msg =>
		{
			ShowMenu();
			menuStatus.Text = msg;
		};

		// Both screens must exist before ShowMenu, which dereferences menuRoot and lobbyRoot with
		// !.
		BuildMenu();
		BuildLobby();
		ShowMenu();

		// Runs last so that nameEdit and ipEdit already exist when the host and join cases fill
		// them.
		HandleCommandLine();
	}

	private void HandleCommandLine()
	{
		string[] args = OS.GetCmdlineUserArgs();
		if (args.Length == 0) return;
		switch (args[0])
		{
			case "serve":
				// "serve 7000" gives port 7000, while "serve" alone or "serve abc" falls back to
				// DefaultPort.
				int port = args.Length > 1 && int.TryParse(args[1], out int p) ? p : NetworkManager.DefaultPort;
				Error serr = net.HostDedicated(port);
				if (serr != Error.Ok)
				{
					GD.PrintErr($"[net] echec du serveur dedie : {serr}");
					GetTree().Quit(1);
				}
				else ShowLobby();
				break;
			case "host":
				nameEdit.Text = args.Length > 1 ? args[1] : "Hote";
				// Set before OnHostPressed so that a later RefreshLobby starts the match once a
				// second player arrives.
				autoStart = true;
				OnHostPressed();
				break;
			// Expects "join <address> [name]"; with no address nothing matches and nothing
			// happens.
			case "join" when args.Length > 1:
				nameEdit.Text = args.Length > 2 ? args[2] : "Invite";
				ipEdit.Text = args[1];
				OnJoinPressed();
				break;
		}
	}

	private bool autoStart = false;

	// --- UI construction ---------------------------------------------------

	private void BuildMenu()
	{
		menuRoot = new Control();
		menuRoot.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		AddChild(menuRoot);

		var box = new VBoxContainer();
		box.SetAnchorsPreset(Control.LayoutPreset.Center);
		box.CustomMinimumSize = new Vector2(420, 0);
		// Shifting left by half the 420 minimum width centres the box on its centre anchor.
		box.Position = new Vector2(-210, -180);
		box.AddThemeConstantOverride("separation", 12);
		menuRoot.AddChild(box);

		var title = new Label { Text = "BLASTGRID", HorizontalAlignment = HorizontalAlignment.Center };
		title.AddThemeFontSizeOverride("font_size", 52);
		box.AddChild(title);

		var sub = new Label
		{
			Text = "Arene a bombes 2,5D - jusqu'a 4 joueurs en reseau",
			HorizontalAlignment = HorizontalAlignment.Center,
		};
		box.AddChild(sub);

		box.AddChild(new Label { Text = "Nom du joueur :" });
		nameEdit = new LineEdit { Text = "Joueur", MaxLength = 12 };
		box.AddChild(nameEdit);

		var hostBtn = new Button { Text = "Heberger une partie" };
		hostBtn.Pressed += OnHostPressed;
		box.AddChild(hostBtn);

		box.AddChild(new Label { Text = "Adresse de l'hote :" });
		ipEdit = new LineEdit { Text = "game-host.example" };
		box.AddChild(ipEdit);
		var joinBtn = new Button { Text = "Rejoindre" };
		joinBtn.Pressed += OnJoinPressed;
		box.AddChild(joinBtn);

		menuStatus = new Label { HorizontalAlignment = HorizontalAlignment.Center };
		menuStatus.AddThemeColorOverride("font_color", new Color(1f, 0.6f, 0.4f));
		box.AddChild(menuStatus);

		var controls = new Label
		{
			Text = "Controles : ZQSD ou fleches - Espace : bombe - Shift : pouvoir - Echap : quitter",
			HorizontalAlignment = HorizontalAlignment.Center,
		};
		controls.AddThemeFontSizeOverride("font_size", 13);
		box.AddChild(controls);
	}

	private void BuildLobby()
	{
		lobbyRoot = new Control();
		lobbyRoot.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		AddChild(lobbyRoot);

		var box = new VBoxContainer();
		box.SetAnchorsPreset(Control.LayoutPreset.Center);
		box.CustomMinimumSize = new Vector2(420, 0);
		box.Position = new Vector2(-210, -160);
		box.AddThemeConstantOverride("separation", 12);
		lobbyRoot.AddChild(box);

		var title = new Label { Text = "LOBBY", HorizontalAlignment = HorizontalAlignment.Center };
		title.AddThemeFontSizeOverride("font_size", 36);
		box.AddChild(title);

		lobbyList = new Label();
		lobbyList.AddThemeFontSizeOverride("font_size", 18);
		box.AddChild(lobbyList);

		startButton = new Button { Text = "Demarrer le match" };
		// RefreshLobby shows this button only on a server that is not dedicated.
		startButton.Pressed += () => net.StartMatch();
		box.AddChild(startButton);

		var leaveBtn = new Button { Text = "Retour au menu" };
		leaveBtn.Pressed += () => { net.Leave(); ShowMenu(); };
		box.AddChild(leaveBtn);
	}

	private void BuildGame()
	{
		gameRoot = new Node();
		AddChild(gameRoot);
		gameRoot.AddChild(new GameView());
		gameRoot.AddChild(new Hud());
	}

	// --- Navigation --------------------------------------------------------

	private void ShowMenu()
	{
		menuRoot!.Visible = true;
		lobbyRoot!.Visible = false;
		DestroyGame();
	}

	private void ShowLobby()
	{
		menuRoot!.Visible = false;
		lobbyRoot!.Visible = true;
		DestroyGame();
		RefreshLobby();
	}

	private void ShowGame()
	{
		menuRoot!.Visible = false;
		lobbyRoot!.Visible = false;
		// Clearing the old view first means a repeated MatchStarted replaces the game view rather
		// than stacking a second one.
		DestroyGame();
		BuildGame();
	}

	private void DestroyGame()
	{
		if (gameRoot is null) return;
		// QueueFree frees the node later, so the reference is cleared at once to stop input
		// sampling and Escape handling straight away.
		gameRoot.QueueFree();
		gameRoot = null;
	}

	// --- Handlers ----------------------------------------------------------

	private void OnHostPressed()
	{
		menuStatus.Text = "";
		Error err = net.Host(nameEdit.Text, NetworkManager.DefaultPort);
		if (err != Error.Ok) menuStatus.Text = $"Echec hebergement : {err}";
		else ShowLobby();
	}

	private void OnJoinPressed()
	{
		menuStatus.Text = "";
		Error err = net.Join(nameEdit.Text, ipEdit.Text.Trim(), NetworkManager.DefaultPort);
		if (err != Error.Ok) menuStatus.Text = $"Echec connexion : {err}";
		else ShowLobby();
	}

	private void RefreshLobby()
	{
		// Bails out only when every screen is hidden; during a game it still updates the hidden
		// lobby label.
		if (!lobbyRoot!.Visible && !menuRoot!.Visible && gameRoot is null) return;
		// A lobby update that arrives while the menu is showing switches to the lobby; ShowLobby
		// re-enters this method, but the menu is hidden by then, so it does not recurse again.
		if (menuRoot!.Visible) ShowLobby();
		string names = "";
		foreach (var p in net.Lobby)
			names += $"  {p.Slot + 1}. {p.Name}{(p.PeerId == 1 ? " (hote)" : "")}\n";
		if (net.Lobby.Count == 0) names = "  Connexion en cours...";
		lobbyList.Text = $"Joueurs ({net.Lobby.Count}/{SimConstants.MaxPlayers}) :\n{names}";
		// A dedicated server has no local player, so it never shows the start button.
		startButton.Visible = net.IsServer && !net.DedicatedMode;
		startButton.Disabled = net.Lobby.Count < 2;
		startButton.Text = net.Lobby.Count < 2 ? "En attente d'un 2e joueur..." : "Demarrer le match";

		// With "host" on the command line, the first refresh that sees 2 or more players starts
		// the match once, then clears the flag.
		if (autoStart && net.IsServer && !net.DedicatedMode && net.Lobby.Count >= 2)
		{
			autoStart = false;
			net.StartMatch();
		}
	}

	// --- Input sampling (physical keys for layout independence) ------------

	public override void _PhysicsProcess(double delta)
	{
		if (gameRoot is null) return;
		byte bits = 0;
		// Physical keys follow QWERTY positions, so W/A/S/D match Z/Q/S/D on AZERTY as the
		// controls label says; the arrows use logical keycodes.
		if (Input.IsPhysicalKeyPressed(Key.W) || Input.IsKeyPressed(Key.Up)) bits |= InputButtons.Up;
		if (Input.IsPhysicalKeyPressed(Key.D) || Input.IsKeyPressed(Key.Right)) bits |= InputButtons.Right;
		if (Input.IsPhysicalKeyPressed(Key.S) || Input.IsKeyPressed(Key.Down)) bits |= InputButtons.Down;
		if (Input.IsPhysicalKeyPressed(Key.A) || Input.IsKeyPressed(Key.Left)) bits |= InputButtons.Left;
		if (Input.IsKeyPressed(Key.Space)) bits |= InputButtons.Bomb;
		if (Input.IsKeyPressed(Key.Shift)) bits |= InputButtons.Power;
		// Sent every physics tick while a game view exists, including 0 when nothing is held.
		net.SetLocalInput(bits);
	}

	public override void _UnhandledInput(InputEvent @event)
	{
		// Escape acts only during a game; in the menu and lobby it is ignored here.
		if (@event is InputEventKey k && k.Pressed && k.Keycode == Key.Escape && gameRoot is not null)
		{
			net.Leave();
			ShowMenu();
		}
	}
}
