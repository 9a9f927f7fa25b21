// Stand-in for the game's map data, entity data, session, save data and the small global pieces
// (freeze, audio, input, tags) that the mod calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public class Celeste {
        /// <summary>Stops the scene's updates for `time` seconds (the longer of this and any freeze running).</summary>
        public static void Freeze(float time) {
            if (Engine.FreezeTimer < time) Engine.FreezeTimer = time;
            Engine.Record($"freeze {time:0.###}");
        }
    }

    public struct EntityID(string level, int id) : IEquatable<EntityID> {
        public string Level = level;
        public int ID = id;

        public bool Equals(EntityID other) => Level == other.Level && ID == other.ID;
        public override bool Equals(object obj) => obj is EntityID other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Level, ID);
        public override string ToString() => $"{Level}:{ID}";
    }

    /// <summary>One entity or trigger of a room, as the map stores it; Position is room-relative.</summary>
    public class EntityData {
        public int ID;
        public string Name;
        public LevelData Level;
        public Vector2 Position;
        public int Width, Height;
        public Vector2[] Nodes = Array.Empty<Vector2>();
        public Dictionary<string, object> Values = new();

        public Vector2[] NodesOffset(Vector2 offset) => Nodes.Select(n => n + offset).ToArray();

        private bool TryGet(string key, out object value) => Values.TryGetValue(key, out value) && value != null;

        public string Attr(string key, string defaultValue = "") =>
            TryGet(key, out object v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : defaultValue;

        public string String(string key, string defaultValue = null) => TryGet(key, out object v) ? Attr(key) : defaultValue;

        public bool Bool(string key, bool defaultValue = false) {
            if (!TryGet(key, out object v)) return defaultValue;
            return v is bool b ? b : bool.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out b) ? b : defaultValue;
        }

        public float Float(string key, float defaultValue = 0f) {
            if (!TryGet(key, out object v)) return defaultValue;
            return v is string s ? (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : defaultValue)
                                 : Convert.ToSingle(v, CultureInfo.InvariantCulture);
        }

        public int Int(string key, int defaultValue = 0) {
            if (!TryGet(key, out object v)) return defaultValue;
            return v is string s ? (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : defaultValue)
                                 : Convert.ToInt32(v, CultureInfo.InvariantCulture);
        }

        public char Char(string key, char defaultValue = '0') {
            string s = Attr(key, null);
            return string.IsNullOrEmpty(s) ? defaultValue : s[0];
        }

        public T Enum<T>(string key, T defaultValue = default) where T : struct =>
            TryGet(key, out object v) && System.Enum.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), true, out T e) ? e : defaultValue;

        public Color HexColor(string key, Color defaultValue = default) {
            if (!TryGet(key, out object v)) return defaultValue;
            try { return Calc.HexToColor(Convert.ToString(v, CultureInfo.InvariantCulture)); }
            catch (FormatException) { return defaultValue; }
        }
    }

    public class LevelData {
        public string Name;
        public Rectangle Bounds;
        public Vector2 Spawn;
        public List<EntityData> Entities = new(), Triggers = new();

        public Vector2 Position => new(Bounds.X, Bounds.Y);
    }

    public class MapData {
        public List<LevelData> Levels = new();
        public List<BinaryPacker.Element> Backgrounds = new();

        public LevelData Get(string levelName) => Levels.FirstOrDefault(l => l.Name == levelName);
    }

    public enum AreaMode { Normal, BSide, CSide }

    public struct AreaKey(int id, AreaMode mode = AreaMode.Normal) {
        public int ID = id;
        public AreaMode Mode = mode;
    }

    /// <summary>The run's state: flags, counters, sliders, which entities not to load again, deaths.</summary>
    public class Session {
        public enum CoreModes { None, Hot, Cold }

        public AreaKey Area;
        public MapData MapData;
        public string Level, FurthestSeenLevel;
        public CoreModes CoreMode;
        public int Deaths;
        public HashSet<string> Flags = new(), LevelFlags = new();
        public Dictionary<string, int> Counters = new();
        public Dictionary<string, float> Sliders = new();
        public HashSet<EntityID> DoNotLoad = new(), Strawberries = new();

        public Session(AreaKey area) { Area = area; }

        public LevelData LevelData => MapData?.Get(Level);

        public bool GetFlag(string flag) => Flags.Contains(flag);

        public void SetFlag(string flag, bool setTo = true) {
            if (setTo) Flags.Add(flag);
            else Flags.Remove(flag);
        }

        public bool GetLevelFlag(string level) => LevelFlags.Contains(level);
        public int GetCounter(string counter) => Counters.GetValueOrDefault(counter);
        public void SetCounter(string counter, int value) => Counters[counter] = value;
        public void IncrementCounter(string counter) => Counters[counter] = GetCounter(counter) + 1;
        public float GetSlider(string slider) => Sliders.GetValueOrDefault(slider);
        public void SetSlider(string slider, float value) => Sliders[slider] = value;
    }

    public class AreaModeStats {
        public bool Completed;
        public HashSet<EntityID> Strawberries = new();
    }

    public class AreaStats {
        public AreaModeStats[] Modes = { new(), new(), new() };
    }

    public class SaveData {
        public static SaveData Instance;
        public bool CheatMode;
        public List<AreaStats> Areas_Safe = new();

        /// <summary>Stats of an area, made on first use.</summary>
        public AreaStats Area(int id) {
            while (Areas_Safe.Count <= id) Areas_Safe.Add(new AreaStats());
            return Areas_Safe[id];
        }

        public bool CheckStrawberry(AreaKey area, EntityID strawberry) =>
            Area(area.ID).Modes[(int) area.Mode].Strawberries.Contains(strawberry);
    }

    public static class Tags {
        /// <summary>
        /// These are fixed ints here, unlike the game, where Tags holds BitTag values.
        /// </summary>
        public static readonly int Persistent = 1, Global = 2;
    }

    public static class Audio {
        public static FMOD.Studio.EventInstance Play(string path, Vector2 position) {
            // Only logs the event path and returns an instance that plays nothing, whereas the
            // game's Audio.Play starts the FMOD event at the given position.
            Engine.Record("audio " + path);
            return new FMOD.Studio.EventInstance(path);
        }
    }

    public enum RumbleStrength { Light, Medium, Strong, Climb }
    public enum RumbleLength { Short, Medium, Long, FullSecond }

    public static class Input {
        public static readonly VirtualButton Jump = new("Jump", 0.08f), Talk = new("Talk", 0.08f);
        public static readonly VirtualButton[] Buttons = { Jump, Talk };

        public static void Update() {
            foreach (VirtualButton button in Buttons) button.Update();
        }

        /// <summary>No controller is attached, so there is nothing to rumble.</summary>
        public static void Rumble(RumbleStrength strength, RumbleLength length) { }
    }

    public static class GameplayBuffers {
        public static readonly VirtualRenderTarget TempA = new() { Name = "temp-a", Width = 320, Height = 180 };
    }

    public static class GaussianBlur {
        public enum Samples { Three, Five, Nine }
        public enum Direction { Both, Horizontal, Vertical }

        public static VirtualRenderTarget Blur(VirtualRenderTarget image, VirtualRenderTarget temp, VirtualRenderTarget output,
            float fade = 0f, bool clear = true, Samples samples = Samples.Nine, float sampleScale = 1f,
            Direction direction = Direction.Both, float alpha = 1f) {
            // Only counts the call and returns output untouched, whereas the game's
            // GaussianBlur.Blur renders blurred passes of image through temp into output.
            Draw.Count("blurs");
            return output;
        }
    }

    public static class SlashFx {
        /// <summary>A drawn slash effect; there is no renderer, so it draws nothing.</summary>
        public static void Burst(Vector2 position, float direction) { }
    }
}

namespace Celeste.BinaryPacker {
    /// <summary>A map element (here, a backdrop entry) and its attributes.</summary>
    public class Element {
        public string Name;
        public Dictionary<string, object> Attributes = new();

        private EntityData AsData => new() { Values = Attributes };

        public string Attr(string name, string defaultValue = "") => AsData.Attr(name, defaultValue);
        public bool AttrBool(string name, bool defaultValue = false) => AsData.Bool(name, defaultValue);
        public float AttrFloat(string name, float defaultValue = 0f) => AsData.Float(name, defaultValue);
        public int AttrInt(string name, int defaultValue = 0) => AsData.Int(name, defaultValue);
    }
}

namespace FMOD.Studio {
    /// <summary>A playing sound event; no sound is made.</summary>
    public class EventInstance(string path) {
        public string Path = path;
    }
}
