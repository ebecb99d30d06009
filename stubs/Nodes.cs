// Stand-in for the Godot engine's scene tree and the nodes that src/ builds: no window and no renderer.
// Draw calls are recorded (shapes and strings) and the console's "screen" prints them with the visible texts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Node : GodotObject
{
    internal string Name;
    internal Node Parent;
    internal readonly List<Node> Children = new();
    private SceneTree tree;
    private bool ready;

    /// <summary>
    /// The default name is the type name, and siblings with the same name are not renamed, unlike
    /// Godot, which keeps sibling names unique.
    /// </summary>
    public Node() { Name = GetType().Name; }

    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _UnhandledInput(InputEvent @event) { }

    public SceneTree GetTree() => tree;
    public MultiplayerApi Multiplayer => tree.Multiplayer;

    /// <summary>
    /// No check for an existing parent: Godot refuses a node that already has one, while here it is
    /// added again and also stays in the old parent's list.
    /// </summary>
    public void AddChild(Node node)
    {
        node.Parent = this;
        Children.Add(node);
        if (tree != null) node.Enter(tree);
    }

    // Children are ready before their parent, as in Godot.
    internal void Enter(SceneTree sceneTree)
    {
        tree = sceneTree;
        foreach (var child in Children.ToArray()) child.Enter(sceneTree);
        if (ready) return;
        ready = true;
        _Ready();
    }

    internal void Exit()
    {
        Parent?.Children.Remove(this);
        Parent = null;
        foreach (var node in Subtree()) node.tree = null;
    }

    /// <summary>
    /// Outside a tree the node leaves at once, where Godot still defers the deletion; here a freed
    /// node is only detached, not disposed.
    /// </summary>
    public void QueueFree()
    {
        if (tree != null) tree.FreeQueue.Add(this);
        else Exit();
    }

    /// <summary>
    /// No ".." steps, and a missing node or one of another type gives null, where Godot logs an
    /// error for a missing node and throws InvalidCastException for a wrong type.
    /// </summary>
    public T GetNode<T>(string path) where T : class
    {
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        Node node = this;
        if (path.StartsWith('/'))
        {
            node = tree.Root;
            parts = parts.Skip(1).ToArray();
        }
        foreach (var part in parts) node = node?.Children.Find(c => c.Name == part);
        return node as T;
    }

    internal string GetPath() => Parent == null ? "/" + Name : Parent.GetPath() + "/" + Name;

    internal IEnumerable<Node> Subtree() => Children.ToArray().SelectMany(c => c.Subtree()).Prepend(this);

    public Error Rpc(StringName method, params Variant[] args) => Multiplayer.Send(this, 0, method, args);
    public Error RpcId(long peerId, StringName method, params Variant[] args) => Multiplayer.Send(this, peerId, method, args);
}

public partial class SceneTree : GodotObject
{
    [ThreadStatic] internal static SceneTree Current;

    public Node Root { get; } = new() { Name = "root" };
    internal readonly MultiplayerApi Multiplayer;
    internal readonly string[] UserArgs;
    internal readonly HashSet<Key> HeldKeys = new();
    internal readonly List<Node> FreeQueue = new();
    internal long Frames;
    public int? ExitCode { get; private set; }

    internal SceneTree(string[] userArgs)
    {
        UserArgs = userArgs;
        Multiplayer = new MultiplayerApi(Root);
        Root.Enter(this);
    }

    public void Quit(int exitCode = 0) => ExitCode = exitCode;

    /// <summary>One frame of the loop: network, physics, process, redraws, then freed nodes leave.</summary>
    public void Frame()
    {
        Current = this;
        Frames++;
        Multiplayer.Poll();
        // A fixed 1/60 s delta, each callback once a frame whatever the real time taken, where
        // Godot passes measured time.
        foreach (var node in Root.Subtree()) node._PhysicsProcess(1.0 / 60);
        foreach (var node in Root.Subtree()) node._Process(1.0 / 60);
        // Only items that called QueueRedraw are drawn; Godot also draws an item when it enters
        // the tree.
        foreach (var item in Root.Subtree().OfType<CanvasItem>().Where(c => c.RedrawQueued && Shown(c)))
        {
            item.RedrawQueued = false;
            item.Drawn.Clear();
            item._Draw();
        }
        foreach (var node in FreeQueue) node.Exit();
        FreeQueue.Clear();
    }

    /// <summary>A line of the console: "keys [Key...]", "click text", "type N [text]" or "screen". Returns what it prints.</summary>
    public string Command(string line)
    {
        Current = this;
        var words = line.Trim().Split(' ', 2);
        switch (words[0])
        {
            case "keys":
                var keys = (words.Length > 1 ? words[1] : "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(k => Enum.TryParse(k, true, out Key key) ? key : (Key?)null).Where(k => k != null).Select(k => k.Value).ToList();
                var pressed = keys.Where(k => !HeldKeys.Contains(k)).ToList();
                HeldKeys.Clear();
                HeldKeys.UnionWith(keys);
                foreach (var key in pressed)
                    foreach (var node in Root.Subtree().Reverse()) node._UnhandledInput(new InputEventKey { Pressed = true, Keycode = key });
                return "";
            case "click" when words.Length > 1:
                var button = Root.Subtree().OfType<Button>().FirstOrDefault(b => b.Text == words[1] && !b.Disabled && Shown(b));
                if (button == null) return $"no button \"{words[1]}\"\n";
                button.Press();
                return "";
            case "type" when words.Length > 1:
                var field = words[1].Split(' ', 2);
                var edit = int.TryParse(field[0], out int n) && n > 0
                    ? Root.Subtree().OfType<LineEdit>().Where(Shown).ElementAtOrDefault(n - 1) : null;
                if (edit == null) return $"no field {field[0]}\n";
                edit.Text = field.Length > 1 ? field[1] : "";
                return "";
            case "screen":
                return string.Concat(Root.Subtree().Where(Shown).Select(Describe));
            default:
                return "keys [W A S D Up Down Left Right Space Shift Escape] | click <button text> | type <field number> [text] | screen\n";
        }
    }

    private static string Describe(Node node) => node switch
    {
        Label l when l.Text != "" => $"Label: {l.Text}\n",
        Button b => $"Button: {b.Text}{(b.Disabled ? " (disabled)" : "")}\n",
        LineEdit e => $"LineEdit: {e.Text}\n",
        Node2D n when n.Drawn.Count > 0 =>
            $"{n.Name}: {string.Join(", ", n.Drawn.GroupBy(d => d).Select(g => $"{g.Count()} {g.Key}"))}\n",
        _ => "",
    };

    // Visible in the tree: the node and every canvas item or layer above it.
    private static bool Shown(Node node)
    {
        for (var n = node; n != null; n = n.Parent)
            if (n is CanvasItem { Visible: false } || n is CanvasLayer { Visible: false }) return false;
        return true;
    }
}

public partial class CanvasItem : Node
{
    internal readonly List<string> Drawn = new();
    internal bool RedrawQueued;

    public bool Visible { get; set; } = true;
    public virtual void _Draw() { }
    public void QueueRedraw() => RedrawQueued = true;
    /// <summary>
    /// A fixed size here; Godot gives the viewport's current size.
    /// </summary>
    public Rect2 GetViewportRect() => new(Vector2.Zero, new Vector2(1152, 648));

    public void DrawColoredPolygon(Vector2[] points, Color color) => Drawn.Add("polygon");
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1) => Drawn.Add("line");
    public void DrawCircle(Vector2 position, float radius, Color color) => Drawn.Add("circle");
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1) => Drawn.Add("arc");
    public void DrawRect(Rect2 rect, Color color) => Drawn.Add("rect");
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left,
        float width = -1, int fontSize = 16, Color? modulate = null) => Drawn.Add($"text \"{text}\"");
    public void DrawSetTransform(Vector2 position, float rotation, Vector2 scale) { }
}

public partial class Node2D : CanvasItem { }

public partial class CanvasLayer : Node
{
    public bool Visible { get; set; } = true;
}

public partial class Control : CanvasItem
{
    public enum LayoutPreset { FullRect, Center, TopWide, CenterTop }

    public Vector2 Position { get; set; }
    public Vector2 CustomMinimumSize { get; set; }
    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false) { }
    public void AddThemeConstantOverride(StringName name, int constant) { }
    public void AddThemeFontSizeOverride(StringName name, int fontSize) { }
    public void AddThemeColorOverride(StringName name, Color color) { }
}

public partial class VBoxContainer : Control { }

public partial class Label : Control
{
    public string Text { get; set; } = "";
    public HorizontalAlignment HorizontalAlignment { get; set; }
}

public partial class LineEdit : Control
{
    private string text = "";

    // Kept within MaxLength when it has one, as the engine keeps what is set or typed.
    public string Text { get => text; set => text = MaxLength > 0 && value.Length > MaxLength ? value[..MaxLength] : value; }
    public int MaxLength { get; set; }
}

public partial class Button : Control
{
    public string Text { get; set; } = "";
    public bool Disabled { get; set; }
    public event Action Pressed;
    internal void Press() => Pressed?.Invoke();
}
