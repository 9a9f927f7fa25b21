using System;
using System.Collections.Generic;
using MonoMod.ModInterop;

namespace Celeste.Mod.elrevik.Helpers;

/// <summary>
/// Class to assist with implementing SpeedrunTool save/load support.
/// 
/// This class works with interop, so no need to worry about adding dependencies.
/// To implement this in your trigger/entity:
/// 1. Create saveState and loadState delegates/methods where you store/retrieve data from the state dictionary
/// 2. Register save handlers with SpeedrunToolInterop.Register()
/// 3. Unregister save handlers with SpeedrunToolInterop.Unregister()
/// </summary>
public static class SpeedrunToolInterop
{
    /// <summary>
    /// Fields are filled from the SpeedrunTool.SaveLoad export by matching field names. They stay
    /// null when that mod is absent.
    /// </summary>
    [ModImportName("SpeedrunTool.SaveLoad")]
    public static class SRT
    {
        /// <summary>
        /// This delegate must match the exported signature exactly: save, load, clear, before-save,
        /// before-load, pre-clone, returning a handle.
        /// </summary>
        public static Func<Action<Dictionary<Type, Dictionary<string, object>>, Level>, Action<Dictionary<Type, Dictionary<string, object>>, Level>,
                Action, Action<Level>, Action<Level>, Action, object>
            RegisterSaveLoadAction;

        public static Action<object> Unregister;
    }

    public static object Handle;
    private static bool initialized = false;

    private static void EnsureInterop()
    {
        // Binding is attempted once; initialized is set even if the mod is missing, so later calls
        // do not retry.
        if (initialized) return;

        // Pass type only, *not* an instance
        ModInteropManager.ModInterop(typeof(SRT));
        initialized = true;
    }

    /// <summary>
    /// Registers the different callback functions the savestate system should use.
    /// Call Unregister() when cleaning up.
    /// ANY callback function can be null, as long as at least the load state callback is valid.
    /// </summary>
    /// <param name="saveState">Save state callback, null if not needed</param>
    /// <param name="loadState">Load state callback, null if not needed</param>
    /// <param name="clearState">Clear state callback, null if not needed</param>
    /// <param name="beforeSave">callback right before save</param>
    /// <param name="beforeLoad">callback right before load</param>
    /// <param name="preClone">callback right before a scene is cloned, used to remove unnecessary references</param>
    public static void Register(Action<Dictionary<Type, Dictionary<string, object>>, Level> saveState, Action<Dictionary<Type, Dictionary<string, object>>, Level> loadState, Action clearState = null,
        Action<Level> beforeSave = null, Action<Level> beforeLoad = null, Action preClone = null)
    {
        EnsureInterop();

        if (SRT.RegisterSaveLoadAction == null)
        {
            Logger.Log(LogLevel.Warn, "elrevik", "SpeedrunTool not found or ModInterop failed.");
            return;
        }

        // Null optional callbacks become no-ops, so the export never receives them as null. Only
        // the latest handle is kept, and a second Register overwrites it.
        Handle = SRT.RegisterSaveLoadAction(saveState, loadState, clearState ?? (() => { }), beforeSave ?? ((_) => { }), beforeLoad ?? ((_) => { }),
            preClone ?? (() => { }));
    }

    /// <summary>
    /// Unregister the save state callback functions.
    /// </summary>
    public static void Unregister()
    {
        // Does nothing when nothing was registered or the mod is absent. Clearing Handle makes
        // repeat calls no-ops.
        if (Handle == null || SRT.Unregister == null) return;
        SRT.Unregister(Handle);
        Handle = null;
    }
}
