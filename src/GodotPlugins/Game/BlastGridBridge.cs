/*
 * Exported native entry point that the engine calls to start managed scripting for the game. It
 * sends the core assembly's native library lookups through a resolver built from the handle it is
 * given, sets up the native function table, fills the managed callback table and registers the
 * script classes in this assembly. It returns success as a godot_bool.
 */
using System;
using System.Runtime.InteropServices;
using Godot;
using Godot.Bridge;
using Godot.NativeInterop;
using Console = System.Console;

namespace GodotPlugins.Game;

internal static class Main
{
    [UnmanagedCallersOnly(EntryPoint = "godotsharp_game_main_init")]
    private static godot_bool InitializeFromGameProject(IntPtr godotDllHandle, IntPtr outManagedCallbacks, IntPtr unmanagedCallbacks, int unmanagedCallbacksSize)
    {
        try
        {
            DllImportResolver dllImportResolver = new GodotDllImportResolver(godotDllHandle).OnResolveDllImport;
            var coreAssembly = typeof(Godot.GodotObject).Assembly;
            // A resolver can be set only once per assembly. It is installed before the remaining
            // setup so that DllImport calls declared in the core assembly load against the
            // engine's own handle.
            System.Runtime.InteropServices.NativeLibrary.SetDllImportResolver(coreAssembly, dllImportResolver);
            
            NativeFuncs.Initialize(unmanagedCallbacks, unmanagedCallbacksSize);
            ManagedCallbacks.Create(outManagedCallbacks);
            
            // Explicitly scan our specific game assembly for scripts
            ScriptManagerBridge.LookupScriptsInAssembly(typeof(Main).Assembly);
            
            return godot_bool.True;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            return godot_bool.False;
        }
    }
}
