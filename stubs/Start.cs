// Stand-in for the Godot engine's start: it loads the game as the engine does (the game's plug-in initializer,
// then project.godot's autoloads and main scene) and runs the loop at 60 frames a second, with the console
// in place of the window: "keys [Key...]" holds keys, "click <text>" presses a button, "type N [text]" fills
// the Nth field, "screen" prints it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Godot.Bridge;
using Godot.NativeInterop;

namespace Godot;

public static class StandIn
{
    private static readonly object Gate = new();
    private static bool initialized;

    /// <summary>A new scene tree holding the autoloads, then the main scene, each ready as it enters.</summary>
    public static SceneTree Launch(params string[] userArgs)
    {
        Initialize();
        var tree = new SceneTree(userArgs);
        SceneTree.Current = tree;
        string section = "", mainScene = null;
        var autoloads = new List<(string Name, string Path)>();
        foreach (var raw in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "project.godot")))
        {
            string line = raw.Trim();
            int eq = line.IndexOf('=');
            if (line.StartsWith('[')) section = line.Trim('[', ']');
            else if (eq > 0 && section == "autoload") autoloads.Add((line[..eq], line[(eq + 1)..].Trim('"').TrimStart('*')));
            else if (eq > 0 && line[..eq] == "run/main_scene") mainScene = line[(eq + 1)..].Trim('"');
        }
        foreach (var (name, path) in autoloads) tree.Root.AddChild(Script(path, name));
        // Scenes are not loaded here: the main scene's root is the script of the same path and name.
        string mainScript = Path.ChangeExtension(mainScene, ".cs");
        tree.Root.AddChild(Script(mainScript, Path.GetFileNameWithoutExtension(mainScript)));
        return tree;
    }

    private static Node Script(string path, string name)
    {
        var node = (Node)Activator.CreateInstance(ScriptManagerBridge.Scripts[Path.GetFileNameWithoutExtension(path)]);
        node.Name = name;
        return node;
    }

    // The engine calls the game's initializer, godotsharp_game_main_init, once per process.
    private static unsafe void Initialize()
    {
        lock (Gate)
        {
            if (initialized) return;
            var init = typeof(StandIn).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                .First(m => m.GetCustomAttribute<UnmanagedCallersOnlyAttribute>()?.EntryPoint == "godotsharp_game_main_init");
            var entry = (delegate* unmanaged<IntPtr, IntPtr, IntPtr, int, godot_bool>)init.MethodHandle.GetFunctionPointer();
            if (entry(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0) != godot_bool.True)
                throw new InvalidOperationException("godotsharp_game_main_init failed");
            initialized = true;
        }
    }

    private static int Main(string[] args)
    {
        var tree = Launch(args);
        var lines = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Enqueue(line);
        }) { IsBackground = true }.Start();
        var clock = Stopwatch.StartNew();
        while (tree.ExitCode == null)
        {
            while (lines.TryDequeue(out var line)) Console.Write(tree.Command(line));
            tree.Frame();
            long wait = tree.Frames * 1000 / 60 - clock.ElapsedMilliseconds;
            if (wait > 0) Thread.Sleep((int)wait);
        }
        return tree.ExitCode.Value;
    }
}
