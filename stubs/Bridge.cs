// Stand-in for the Godot engine's C# glue (Godot.Bridge, Godot.NativeInterop): what the game's plug-in
// initializer, src/GodotPlugins/Game/BlastGridBridge.cs, calls. There is no native side: the script classes are
// registered by name, as Godot names a script's class after its file.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Godot.NativeInterop
{
    public enum godot_bool : byte { False, True }

    public static class NativeFuncs
    {
        public static void Initialize(IntPtr unmanagedCallbacks, int unmanagedCallbacksSize) { }
    }
}

namespace Godot.Bridge
{
    public static class ManagedCallbacks
    {
        public static void Create(IntPtr outManagedCallbacks) { }
    }

    public static class ScriptManagerBridge
    {
        internal static readonly Dictionary<string, Type> Scripts = new();

        public static void LookupScriptsInAssembly(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes())
                if (type.IsSubclassOf(typeof(GodotObject)) && !type.IsAbstract) Scripts[type.Name] = type;
        }
    }

    public sealed class GodotDllImportResolver
    {
        public GodotDllImportResolver(IntPtr godotDllHandle) { }

        // No engine library to hand out: the default probing applies.
        public IntPtr OnResolveDllImport(string libraryName, Assembly assembly, DllImportSearchPath? searchPath) => IntPtr.Zero;
    }
}
