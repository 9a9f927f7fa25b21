// Small working replacement of the SpeedrunTool mod's save-state support, as far as other mods
// reach it: the "SpeedrunTool.SaveLoad" export registers save/load actions, and StateManager
// saves a state (each registered save action fills its own data) and loads it back (each
// registered load action gets the data it saved).
using System;
using System.Collections.Generic;
using Celeste;
using MonoMod.ModInterop;

namespace SpeedrunTool;

public class SaveLoadAction(
    Action<Dictionary<Type, Dictionary<string, object>>, Level> saveState,
    Action<Dictionary<Type, Dictionary<string, object>>, Level> loadState,
    Action clearState, Action<Level> beforeSaveState, Action<Level> beforeLoadState, Action preCloneEntities) {
    internal readonly Dictionary<Type, Dictionary<string, object>> SavedValues = new();

    internal void Save(Level level) {
        SavedValues.Clear();
        beforeSaveState?.Invoke(level);
        preCloneEntities?.Invoke();
        saveState?.Invoke(SavedValues, level);
    }

    internal void Load(Level level) {
        beforeLoadState?.Invoke(level);
        loadState?.Invoke(SavedValues, level);
    }

    internal void Clear() {
        SavedValues.Clear();
        clearState?.Invoke();
    }
}

public static class StateManager {
    internal static readonly List<SaveLoadAction> Actions = new();
    public static bool IsSaved { get; private set; }

    public static void SaveState(Level level) {
        foreach (SaveLoadAction action in Actions.ToArray()) action.Save(level);
        IsSaved = true;
    }

    /// <summary>Loads the saved state; false when nothing was saved.</summary>
    public static bool LoadState(Level level) {
        if (!IsSaved) return false;
        foreach (SaveLoadAction action in Actions.ToArray()) action.Load(level);
        return true;
    }

    public static void ClearState() {
        foreach (SaveLoadAction action in Actions.ToArray()) action.Clear();
        IsSaved = false;
    }
}

[ModExportName("SpeedrunTool.SaveLoad")]
public static class SaveLoadExports {
    public static object RegisterSaveLoadAction(
        Action<Dictionary<Type, Dictionary<string, object>>, Level> saveState,
        Action<Dictionary<Type, Dictionary<string, object>>, Level> loadState,
        Action clearState, Action<Level> beforeSaveState, Action<Level> beforeLoadState, Action preCloneEntities) {
        SaveLoadAction action = new(saveState, loadState, clearState, beforeSaveState, beforeLoadState, preCloneEntities);
        StateManager.Actions.Add(action);
        return action;
    }

    public static void Unregister(object handle) => StateManager.Actions.Remove(handle as SaveLoadAction);
}
