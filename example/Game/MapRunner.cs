// The example game host: plays a JSON map through the mod the way the game and Everest would,
// and prints one line per recorded event and per `print` script action.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.elrevik;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.ModInterop;
using SpeedrunTool;

namespace Elrevik.Game;

/// <summary>
/// Drives one run. Play builds save data, the session and the level from the JSON, then steps
/// Engine.Frame for the requested number of frames, running that frame's script actions before each
/// step. Every line goes through Emit, so it is both collected for Run and echoed.
/// </summary>
public class MapRunner {
    /// <summary>
    /// Lets reflection reach both public and private instance members, for the player values set
    /// from JSON and for the fields Describe lists.
    /// </summary>
    private const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// Every emitted line in order; Run returns this list.
    /// </summary>
    private readonly List<string> output = new();
    private readonly Action<string> echo;
    /// <summary>
    /// Maps each entity's room and id to the name the map gave it. ReadEntity fills it, and Print
    /// uses it to find entities by map name instead of class name.
    /// </summary>
    private readonly Dictionary<EntityID, string> names = new();
    /// <summary>
    /// Backdrops are not entities, so they are kept here with their map names for print lookups.
    /// </summary>
    private readonly List<(string Name, Backdrop Backdrop)> backdrops = new();
    /// <summary>
    /// Set in Play. Do and Print read it, so they only work once Play has created the level.
    /// </summary>
    private Level level;
    /// <summary>
    /// Stays 0 during setup, which prefixes setup messages with frame 0. It runs from 1 to frames
    /// in the loop and ends one past frames.
    /// </summary>
    private int frame;

    private MapRunner(Action<string> echo) { this.echo = echo; }

    public static void Main(string[] args) {
        // Exactly one argument, the map path, is accepted. Anything else exits with code 2.
        if (args.Length != 1) {
            Console.Error.WriteLine("usage: elrevik.Game MAP.json");
            Environment.Exit(2);
        }
        Run(File.ReadAllText(args[0]), Console.WriteLine);
    }

    /// <summary>Plays the map and returns every line it printed.</summary>
    public static List<string> Run(string json, Action<string> echo = null) {
        // Each run gets a fresh runner, so names and backdrops start empty.
        MapRunner runner = new(echo);
        using JsonDocument document = JsonDocument.Parse(json);
        // Play must read everything it needs from the JSON here, because the using disposes the
        // document when Run returns.
        runner.Play(document.RootElement);
        return runner.output;
    }

    /// <summary>
    /// The line is stored first and then echoed. A null echo, as from Run without one, only stores.
    /// </summary>
    private void Emit(string line) {
        output.Add(line);
        echo?.Invoke(line);
    }

    private void Play(JsonElement map) {
        // Global engine state is reset so that runs in one process start alike: no freeze, random
        // seed 1, no saved state, no recorded textures and empty input buffers.
        Engine.FreezeTimer = 0f;
        // The frame is read when each record is made, so records carry the frame they happened on.
        Engine.OnRecord = line => Emit($"frame {frame}: {line}");
        Calc.Random = new Random(1);
        // Everest has loaded the SpeedrunTool mod, whose export other mods reach by ModInterop.
        typeof(SaveLoadExports).ModInterop();
        StateManager.ClearState();
        GFX.Game.Asked.Clear();
        foreach (VirtualButton button in Input.Buttons) button.bufferCounter = 0f;

        JsonElement s = Get(map, "session");
        // A missing area is 0 and a missing mode is Normal. The mode name goes through Enum.Parse,
        // which is case-sensitive and throws on an unknown name.
        AreaKey area = new(Int(s, "area"), Str(s, "mode") is { } mode ? Enum.Parse<AreaMode>(mode) : AreaMode.Normal);
        JsonElement saveData = Get(map, "saveData");
        // Only a JSON true turns this on, and the same holds for completed below. A missing or
        // false value leaves it off.
        SaveData.Instance = new SaveData { CheatMode = Get(saveData, "cheatMode").ValueKind == JsonValueKind.True };
        AreaModeStats stats = SaveData.Instance.Area(area.ID).Modes[(int) area.Mode];
        stats.Completed = Get(saveData, "completed").ValueKind == JsonValueKind.True;
        // Strawberry ids are "room:id" strings, as ReadID expects.
        foreach (JsonElement berry in Items(Get(saveData, "strawberries"))) stats.Strawberries.Add(ReadID(berry));

        // MapData is set before Level because the fallback reads its first room.
        Session session = new(area) { MapData = ReadMapData(map), Deaths = Int(s, "deaths") };
        // With no level given, the first room in the map is used.
        session.Level = Str(s, "level") ?? session.MapData.Levels[0].Name;
        session.FurthestSeenLevel = Str(s, "furthestSeenLevel");
        foreach (JsonElement flag in Items(Get(s, "flags"))) session.SetFlag(flag.GetString());
        foreach (JsonElement flag in Items(Get(s, "levelFlags"))) session.LevelFlags.Add(flag.GetString());
        foreach (JsonProperty p in Members(Get(s, "counters"))) session.SetCounter(p.Name, p.Value.GetInt32());
        foreach (JsonProperty p in Members(Get(s, "sliders"))) session.SetSlider(p.Name, p.Value.GetSingle());
        foreach (JsonElement id in Items(Get(s, "doNotLoad"))) session.DoNotLoad.Add(ReadID(id));
        // A missing coreMode keeps the session's default. A given one is parsed case-sensitively.
        if (Str(s, "coreMode") is { } coreMode) session.CoreMode = Enum.Parse<Session.CoreModes>(coreMode);

        // Registration comes before the settings, since SetSetting writes through
        // elrevikModule.Settings.
        elrevikModule module = Everest.Register<elrevikModule>();
        // Settings go through their property setters, so any setter side effects run before
        // Engine.Scene holds this level.
        foreach (JsonProperty p in Members(Get(map, "settings"))) SetSetting(p.Name, p.Value);

        Engine.Scene = level = new Level(session);
        // An unknown backdrop is reported at frame 0 and skipped, and the run goes on.
        foreach (Celeste.BinaryPacker.Element element in session.MapData.Backgrounds) {
            if (Everest.LoadBackdrop(element) is { } backdrop) {
                level.Backgrounds.Add(backdrop);
                backdrops.Add((element.Name, backdrop));
            }
            else Emit($"frame 0: unknown backdrop {element.Name}");
        }
        // The player is found only after the room loads. The map's player values are then applied
        // over what the spawn set.
        level.LoadLevel(Player.IntroTypes.Respawn, isFromLoader: true);
        if (level.Tracker.GetEntity<Player>() is { } player) SetMembers(player, Get(map, "player"));

        List<JsonElement> script = Items(Get(map, "script")).ToList();
        // Without a numeric frames value the run lasts 60 frames.
        int frames = Get(map, "frames").ValueKind == JsonValueKind.Number ? Get(map, "frames").GetInt32() : 60;
        for (frame = 1; frame <= frames; frame++) {
            // Several actions on one frame run in script order before that frame's step. An action
            // whose frame lies outside 1 to frames never runs.
            foreach (JsonElement action in script.Where(a => Get(a, "frame").GetInt32() == frame)) Do(action);
            Engine.Frame();
        }
        // Teardown ends the level, drops the module and clears the global scene and record hook,
        // so a later run starts fresh.
        level.End();
        Everest.Unregister(module);
        Engine.Scene = null;
        Engine.OnRecord = null;
    }

    /// <summary>
    /// Rooms default to 320 by 184 at the origin, so {"name":"a"} gives bounds (0,0,320,184).
    /// </summary>
    private MapData ReadMapData(JsonElement map) {
        MapData data = new();
        foreach (JsonElement room in Items(Get(map, "rooms"))) {
            LevelData levelData = new() {
                Name = Get(room, "name").GetString(),
                Bounds = new Rectangle(Int(room, "x"), Int(room, "y"), Int(room, "width", 320), Int(room, "height", 184)),
            };
            // Without a spawn array, the spawn is the room's top-left corner.
            levelData.Spawn = Get(room, "spawn").ValueKind == JsonValueKind.Array ? ReadVector(Get(room, "spawn")) : levelData.Position;
            foreach (JsonElement e in Items(Get(room, "entities"))) levelData.Entities.Add(ReadEntity(e, levelData));
            // Triggers use the same reader, so they share the names map with entities. A trigger
            // with an entity's id in the same room replaces that name.
            foreach (JsonElement e in Items(Get(room, "triggers"))) levelData.Triggers.Add(ReadEntity(e, levelData));
            data.Levels.Add(levelData);
        }
        foreach (JsonElement b in Items(Get(map, "backdrops")))
            data.Backgrounds.Add(new Celeste.BinaryPacker.Element { Name = Get(b, "name").GetString(), Attributes = ReadAttributes(Get(b, "attrs")) });
        return data;
    }

    private EntityData ReadEntity(JsonElement e, LevelData levelData) {
        EntityData data = new() {
            ID = Int(e, "id"), Name = Get(e, "name").GetString(), Level = levelData,
            Position = new Vector2(Int(e, "x"), Int(e, "y")), Width = Int(e, "width"), Height = Int(e, "height"),
            Nodes = Items(Get(e, "nodes")).Select(ReadVector).ToArray(), Values = ReadAttributes(Get(e, "attrs")),
        };
        // A later entry with the same room and id replaces the earlier name.
        names[new EntityID(levelData.Name, data.ID)] = data.Name;
        return data;
    }

    /// <summary>
    /// Whole numbers that fit an int become int and other numbers become float. For example, 3
    /// gives int 3 and 2.5 gives float 2.5. Arrays, objects and null give null.
    /// </summary>
    private static Dictionary<string, object> ReadAttributes(JsonElement attrs) =>
        Members(attrs).ToDictionary(p => p.Name, p => p.Value.ValueKind switch {
            JsonValueKind.String => p.Value.GetString(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => p.Value.TryGetInt32(out int i) ? i : (object) p.Value.GetSingle(),
            _ => (object) null,
        });

    private void Do(JsonElement action) {
        string verb = Get(action, "do").GetString();
        // The player is looked up for each action. Dash and player actions do nothing when none
        // exists.
        Player player = level.Tracker.GetEntity<Player>();
        switch (verb) {
            case "dash":
                player?.Dash(ReadVector(Get(action, "dir")));
                break;
            case "press":
                string name = Get(action, "button").GetString();
                if (Input.Buttons.FirstOrDefault(b => b.Name == name) is { } button) button.Press();
                else Emit($"frame {frame}: unknown button {name}");
                break;
            case "talk":
                // The first component in entity order wins, provided its area contains the
                // player's position and it has a handler.
                TalkComponent talker = level.Entities.SelectMany(e => e.Components).OfType<TalkComponent>()
                    .FirstOrDefault(t => player != null && t.OnTalk != null && t.Contains(player.Position));
                if (talker != null) talker.OnTalk(player);
                else Emit($"frame {frame}: nobody to talk to");
                break;
            case "setting":
                SetSetting(Get(action, "name").GetString(), Get(action, "value"));
                break;
            case "savestate":
                StateManager.SaveState(level);
                break;
            case "loadstate":
                // A false result means nothing was loaded. It is reported and the run continues.
                if (!StateManager.LoadState(level)) Emit($"frame {frame}: no saved state to load");
                break;
            case "player":
                if (player != null) SetMembers(player, Get(action, "set"));
                break;
            case "print":
                foreach (JsonElement what in Items(Get(action, "what"))) Print(what.GetString());
                break;
            default:
                Emit($"frame {frame}: unknown script action {verb}");
                break;
        }
    }

    /// <summary>Changes a mod setting through its property setter, as the options menu does.</summary>
    private void SetSetting(string name, JsonElement value) {
        // The lookup is case-sensitive and public only. An unknown name is reported rather than
        // thrown.
        PropertyInfo property = typeof(elrevikModuleSettings).GetProperty(name);
        if (property == null) Emit($"frame {frame}: unknown setting {name}");
        else property.SetValue(elrevikModule.Settings, Convert(value, property.PropertyType));
    }

    private void SetMembers(object target, JsonElement values) {
        foreach (JsonProperty p in Members(values)) {
            // Names match ignoring case, private members included, and the first field or writable
            // property wins. A read-only property counts as unknown.
            MemberInfo member = target.GetType().GetMember(p.Name, AnyInstance | BindingFlags.IgnoreCase | BindingFlags.FlattenHierarchy)
                .FirstOrDefault(m => m is FieldInfo || m is PropertyInfo { CanWrite: true });
            if (member is FieldInfo field) field.SetValue(target, Convert(p.Value, field.FieldType));
            else if (member is PropertyInfo property) property.SetValue(target, Convert(p.Value, property.PropertyType));
            else Emit($"frame {frame}: unknown member {p.Name} of {target.GetType().Name}");
        }
    }

    /// <summary>
    /// The order is Vector2 from a two-element array, enums by name ignoring case or by number,
    /// strings as they are, and anything else through ChangeType. For example, 1.7 for an int
    /// becomes 2, and true for a float becomes 1.
    /// </summary>
    private static object Convert(JsonElement value, Type type) {
        if (type == typeof(Vector2)) return ReadVector(value);
        if (type.IsEnum) return value.ValueKind == JsonValueKind.String ? Enum.Parse(type, value.GetString(), true) : Enum.ToObject(type, value.GetInt32());
        if (type == typeof(string)) return value.GetString();
        return System.Convert.ChangeType(value.ValueKind switch {
            JsonValueKind.True => true, JsonValueKind.False => false, JsonValueKind.String => value.GetString(), _ => (object) value.GetDouble(),
        }, type, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Print lines carry no frame prefix, unlike messages.
    /// </summary>
    private void Print(string what) {
        switch (what) {
            case "player":
                Player p = level.Tracker.GetEntity<Player>();
                Emit(p == null ? "player none" :
                    $"player pos={F(p.Position)} speed={F(p.Speed)} dashes={p.Dashes} stamina={F(p.Stamina)} state={p.StateMachine.State} " +
                    $"ducking={p.Ducking} hurtboxHeight={F(p.hurtbox.Height)} dead={p.Dead} onGround={p.OnGround()} " +
                    $"liftSpeed={F(p.LiftSpeed)} liftBoost={F(typeof(Player).GetProperty("LiftBoost", AnyInstance).GetValue(p))} " +
                    $"followers={F(p.Leader.Followers.Select(f => f.Entity))} trail={F(p.TrailColors)} " +
                    $"dashA={F(Player.P_DashA.Color)}/{F(Player.P_DashA.Color2)} dashB={F(Player.P_DashB.Color)}/{F(Player.P_DashB.Color2)}");
                break;
            case "session":
                Session s = level.Session;
                // Collections are sorted so the line does not depend on set or dictionary order.
                Emit($"session level={s.Level} flags={F(s.Flags.Order())} levelFlags={F(s.LevelFlags.Order())} " +
                     $"counters={F(s.Counters.OrderBy(c => c.Key).Select(c => $"{c.Key}={c.Value}"))} " +
                     $"sliders={F(s.Sliders.OrderBy(c => c.Key).Select(c => $"{c.Key}={F(c.Value)}"))} coreMode={s.CoreMode} " +
                     $"deaths={s.Deaths} doNotLoad={F(s.DoNotLoad)} strawberries={F(s.Strawberries)}");
                break;
            case "input":
                Emit("input " + string.Join(" ", Input.Buttons.Select(b => $"{b.Name}={F(b.bufferCounter)}")));
                break;
            case "textures":
                Emit("textures " + string.Join(" ", GFX.Game.Asked.Order()));
                break;
            case "draw":
                Emit("draw " + string.Join(" ", Draw.Counts.OrderBy(c => c.Key).Select(c => $"{c.Key}={c.Value}")));
                break;
            case "particles":
                Emit($"particles fg={F(level.ParticlesFG.Emitted.Select(c => $"{F(c.Key)}={c.Value}"))} " +
                     $"main={F(level.Particles.Emitted.Select(c => $"{F(c.Key)}={c.Value}"))}");
                break;
            case "talkers":
                foreach (Entity e in level.Entities)
                    foreach (TalkComponent t in e.Components.OfType<TalkComponent>())
                        Emit($"talker {names.GetValueOrDefault(e.SourceId, e.GetType().Name)}#{e.SourceId.ID} enabled={t.Enabled} ui={t.UI?.Scene != null}");
                break;
            default:
                // A map id, or the class name of an entity the map does not name (one spawned in play).
                List<object> found = level.Entities.Where(e => names.TryGetValue(e.SourceId, out string n) ? n == what : e.GetType().Name == what).Cast<object>()
                    .Concat(backdrops.Where(b => b.Name == what).Select(b => b.Backdrop)).ToList();
                if (found.Count == 0) Emit($"{what} none");
                foreach (object o in found) Emit(Describe(what, o));
                break;
        }
    }

    /// <summary>An entity's (or backdrop's) place and its own fields, read by reflection.</summary>
    private static string Describe(string name, object o) {
        // Entities get a header with place and state, while backdrops show only their name.
        string head = o is Entity e ? $"{name}#{e.SourceId.ID} pos={F(e.Position)} active={e.Active} collidable={e.Collidable} visible={e.Visible} components={F(e.Components)}" : name;
        // Only fields the object's own class declares, statics included, are listed. Names
        // containing '<' are compiler-generated backing fields and are skipped.
        IEnumerable<string> fields = o.GetType().GetFields(AnyInstance | BindingFlags.Static | BindingFlags.DeclaredOnly)
            .Where(f => !f.Name.Contains('<'))
            .Select(f => $"{f.Name}={F(f.GetValue(f.IsStatic ? null : o))}");
        return head + " | " + string.Join(" ", fields);
    }

    /// <summary>
    /// Formats are fixed and culture-invariant. Floats get at most three decimals, so 1.23456 gives
    /// "1.235" and 2 gives "2". Colors are hex, with alpha added only when it is not 255.
    /// </summary>
    private static string F(object value) => value switch {
        null => "null",
        string str => str,
        float f => f.ToString("0.###", CultureInfo.InvariantCulture),
        double d => d.ToString("0.###", CultureInfo.InvariantCulture),
        Vector2 v => $"({F(v.X)},{F(v.Y)})",
        Color c => c.A == 255 ? $"#{c.R:X2}{c.G:X2}{c.B:X2}" : $"#{c.R:X2}{c.G:X2}{c.B:X2}{c.A:X2}",
        Entity or Component => value.GetType().Name,
        IEnumerable list => List(list.Cast<object>().ToList()),
        _ when value.GetType().IsPrimitive || value.GetType().IsEnum => System.Convert.ToString(value, CultureInfo.InvariantCulture),
        // A struct without a ToString of its own, or one of the mod's own nested classes (a backdrop's
        // strands and their nodes), shows its public fields.
        _ when value.GetType().IsValueType && value.GetType().GetMethod("ToString", Type.EmptyTypes).DeclaringType == typeof(ValueType)
            || value.GetType().IsNested && value.GetType().Assembly == typeof(elrevikModule).Assembly
               && value.GetType().GetMethod("ToString", Type.EmptyTypes).DeclaringType == typeof(object) =>
            "{" + string.Join(" ", value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => $"{f.Name}={F(f.GetValue(value))}")) + "}",
        _ => value.GetType().GetMethod("ToString", Type.EmptyTypes).DeclaringType == typeof(object) ? value.GetType().Name : value.ToString(),
    };

    /// <summary>
    /// Up to 12 items are listed. Thirteen or more print as a count, such as "[13 items]".
    /// </summary>
    private static string List(List<object> items) => items.Count <= 12 ? "[" + string.Join(",", items.Select(F)) + "]" : $"[{items.Count} items]";

    /// <summary>
    /// A missing property, or a non-object, yields an undefined element, so the helpers below fall
    /// back instead of throwing.
    /// </summary>
    private static JsonElement Get(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v) ? v : default;

    private static string Str(JsonElement e, string name) =>
        Get(e, name).ValueKind == JsonValueKind.String ? Get(e, name).GetString() : null;

    /// <summary>
    /// The number is truncated toward zero, so 3.9 gives 3.
    /// </summary>
    private static int Int(JsonElement e, string name, int fallback = 0) =>
        Get(e, name).ValueKind == JsonValueKind.Number ? (int) Get(e, name).GetDouble() : fallback;

    private static IEnumerable<JsonElement> Items(JsonElement e) =>
        e.ValueKind == JsonValueKind.Array ? e.EnumerateArray() : Enumerable.Empty<JsonElement>();

    private static IEnumerable<JsonProperty> Members(JsonElement e) =>
        e.ValueKind == JsonValueKind.Object ? e.EnumerateObject() : Enumerable.Empty<JsonProperty>();

    /// <summary>An entity id written "room:id".</summary>
    private static EntityID ReadID(JsonElement e) {
        // "a:5" gives room "a" and id 5.
        string[] parts = e.GetString().Split(':');
        return new EntityID(parts[0], int.Parse(parts[1]));
    }

    /// <summary>
    /// The first two array elements are read as X and Y.
    /// </summary>
    private static Vector2 ReadVector(JsonElement e) => new(e[0].GetSingle(), e[1].GetSingle());
}
