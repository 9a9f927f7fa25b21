/*
 * Drives the map simulator through Maps.Play with JSON entity strings built by small helpers, then
 * checks the text lines it prints for NPC talking and room reloads, talker radius modifiers,
 * component removal and confetti triggers. E builds one entity object, Play wraps a player walking
 * right plus a script whose first step zeroes the player's speed at frame `stop`, and Print and
 * Talk build further script steps. Each test picks its results out of the printed lines by prefix,
 * so every assertion depends on the exact line formats the simulator prints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Elrevik.Tests;

public class NpcAndTriggerTests {
    /// <summary>
    /// Prefixes the name with "ElreVik/" and gives every entity an 8×32 box; attrs and nodes are
    /// spliced in as raw JSON, so nodes "[100, 100]" becomes "nodes": [[100, 100]] and several
    /// nodes are passed as "[a, b], [c, d]".
    /// </summary>
    static string E(string name, int id, int x, int y, string attrs = "", string nodes = "") =>
        $$"""{ "name": "ElreVik/{{name}}", "id": {{id}}, "x": {{x}}, "y": {{y}}, "width": 8, "height": 32, "nodes": [{{nodes}}], "attrs": { {{attrs}} } }""";

    /// <summary>The player walks right at `speed` px/s from (20,100) and stops at `stop`; `script` adds actions.</summary>
    static List<string> Play(string entities, string triggers, string script, int frames, int speed = 60, int stop = 999, string session = "") =>
        Maps.Play(entities, triggers, $$"""
            "player": { "speed": [{{speed}}, 0], "dashes": 0 }, {{session}}
            "script": [ { "frame": {{stop}}, "do": "player", "set": { "speed": [0, 0] } }, {{script}} ]
            """, frames);

    /// <summary>
    /// Builds a print step; Print(150, "player", "session") yields { "frame": 150, "do": "print",
    /// "what": ["player","session"] }.
    /// </summary>
    static string Print(int frame, params string[] what) =>
        $$"""{ "frame": {{frame}}, "do": "print", "what": [{{string.Join(",", what.Select(w => $"\"{w}\""))}}] }""";

    /// <summary>
    /// A talk step carries only its frame; whether it reaches anyone is shown by the printed
    /// result, for example "frame 2: nobody to talk to".
    /// </summary>
    static string Talk(int frame) => $$"""{ "frame": {{frame}}, "do": "talk" }""";

    /// <summary>
    /// The trailing space after the id keeps talker #1 from also matching #12 or #10.
    /// </summary>
    static List<string> Talkers(List<string> lines, int id) => lines.Where(l => l.StartsWith($"talker ElreVik/RoomReloadNPC#{id} ")).ToList();

    /// <summary>
    /// The default y of 100 puts the NPC at the same height as the player's spawn.
    /// </summary>
    static string Npc(int id, int x, int y = 100) => E("RoomReloadNPC", id, x, y);

    [Fact]
    public void RoomReloadNpcRebuildsTheRoomAroundThePlayerAndItsFollowers() {
        // At 60 px/s the player moves 1 px per frame, passing the refill at x=60 and the berry at
        // x=90 before stopping at frame 150 near the NPC at x=200; the talk at frame 151 reloads
        // the room.
        List<string> lines = Play(
            E("BufferRefill", 3, 60, 96, "\"DashRefill\": 1, \"RespawnTime\": -1") + "," + E("DeathlessBerry", 4, 90, 96, "\"alwaysSpawn\": true") + "," + Npc(1, 200),
            "", $"{Talk(2)}, {Print(150, "player", "ElreVik/BufferRefill")}, {Talk(151)}, {Print(152, "ElreVik/BufferRefill")}, " +
                $"{Print(160, "player", "session", "ElreVik/BufferRefill", "ElreVik/DeathlessBerry")}", 160, stop: 150);
        // Out of the 96×32 talk box at first; the one-use refill is gone before the talk and a frame after it.
        Assert.Contains("frame 2: nobody to talk to", lines);
        // The two "none" lines come from the prints at frames 150 and 152; the print at frame 160
        // shows the refill back at its map position.
        Assert.Equal(2, lines.Count(l => l == "ElreVik/BufferRefill none"));
        string before = lines.First(l => l.StartsWith("player")), after = lines.Last(l => l.StartsWith("player"));
        // Only the pos= token is compared, because other fields of the player line can change
        // across the reload.
        Assert.Equal(Regex.Match(before, @"pos=\S+").Value, Regex.Match(after, @"pos=\S+").Value);
        Assert.Contains("followers=[DeathlessBerry]", after);
        Assert.Contains("ElreVik/BufferRefill#3 pos=(60,96)", lines.Last("ElreVik/BufferRefill"));
        // Exactly one berry line shows that the follower was carried over and not spawned a second
        // time.
        Assert.Single(lines, l => l.StartsWith("ElreVik/DeathlessBerry#4"));
        // The one-use refill was not recorded in doNotLoad, which lets it come back in the rebuilt
        // room.
        Assert.Contains("doNotLoad=[]", lines.Last("session"));
    }

    [Fact]
    public void TalkerRadiusModifierEnablesTheNearestTalkerWithinItsRadiusAndCountsTalks() {
        // At 120 px/s the player moves 2 px per frame; it stops at frame 110, so it has walked 109
        // frames, giving x=20+218=238 for the print at frame 111.
        List<string> lines = Play(
            Npc(1, 120) + "," + Npc(2, 260) + "," + E("TalkerRadiusModifier", 5, 240, 100, "\"radius\": 30, \"hidePopup\": true, \"CountInteractions\": \"talks\""),
            "", $"{Print(3, "talkers")}, {Print(111, "talkers")}, {Talk(112)}, {Talk(130)}, {Print(140, "session")}", 140, speed: 120, stop: 110);
        // At x=20 talker #2 is 240 px away; at x=238 it is 22 px away. #1, the farther one, is untouched.
        Assert.Equal(["talker ElreVik/RoomReloadNPC#1 enabled=True ui=True"], Talkers(lines, 1).Distinct());
        // hidePopup keeps ui=False even once the modifier enables talker #2.
        Assert.Equal(["talker ElreVik/RoomReloadNPC#2 enabled=False ui=False", "talker ElreVik/RoomReloadNPC#2 enabled=True ui=False"], Talkers(lines, 2));
        string session = lines.Last("session");
        // Two talk steps, at frames 112 and 130, leave the counter at one.
        Assert.Contains("counters=[talks=1]", session);
        // The flag name is built from the room name and the talker's id.
        Assert.Contains("flags=[ElreVik_TalkerUsed_a-00:2]", session);
    }

    [Fact]
    public void TalkerRadiusModifierNodeOwnPositionNegativeRadiusAndExpressions() {
        // Player x is 20 at frame 3 and 102 at frame 42 (2 px per frame), all at y=100. #11
        // targets talker #1 through its node (100,100), #12 uses its own x=40 with radius 30, #13
        // has radius -1, #14 gates on distance beyond 200 and the flag, and #15 has an unknown
        // function.
        List<string> lines = Play(
            string.Join(",", Npc(1, 100), Npc(2, 160), Npc(3, 220), Npc(4, 280), Npc(6, 280, 20),
                E("TalkerRadiusModifier", 11, 0, 0, "\"radius\": 30", "[100, 100]"),
                E("TalkerRadiusModifier", 12, 40, 100, "\"radius\": 30, \"UseOwnPosition\": true", "[160, 100]"),
                E("TalkerRadiusModifier", 13, 220, 100, "\"radius\": -1"),
                E("TalkerRadiusModifier", 14, 280, 100, "\"radius\": 30, \"overrideExpression\": \"d == distance && d > 200 && Flag('open')\""),
                E("TalkerRadiusModifier", 15, 280, 20, "\"overrideExpression\": \"Nope(1)\"")),
            "", $"{Print(3, "talkers")}, {Print(42, "talkers")}", 42, speed: 120, session: "\"session\": { \"flags\": [\"open\"] },");
        // Player at x=20, then x=102.
        string State(int id) => string.Join(",", Talkers(lines, id).Select(l => l.Contains("enabled=True") ? "on" : "off"));
        // #1 is 80 px from the node at frame 3 (off) and 2 px from it at frame 42 (on).
        Assert.Equal("off,on", State(1));
        // From its own x=40, #12 is 20 px from the player at first (on) and 62 px later (off).
        Assert.Equal("on,off", State(2));
        // A radius of -1 leaves talker #3 enabled at both frames.
        Assert.Equal("on,on", State(3));
        // The expression replaces the radius test: 260 px > 200 with the flag set is on; 178 px at
        // frame 42 is off.
        Assert.Equal("on,off", State(4));
        // An expression that fails to evaluate leaves the talker off at both frames.
        Assert.Equal("off,off", State(6));
    }

    [Fact]
    public void RemoveComponentStripsTheNamedComponentsAtLoadOrOnEntry() {
        // #10 has no RemoveOnRoomLoad, so it strips #3's PlayerCollider only when the player
        // enters; #11 removes at load a Sprite within 8 px of (200,40), which is #4's.
        List<string> lines = Play(
            E("BufferRefill", 3, 100, 96, "\"DashRefill\": 1") + "," + E("BufferRefill", 4, 200, 40),
            E("RemoveComponent", 10, 40, 80, "\"Type\": \"PlayerCollider\"", "[100, 96]") + "," +
            E("RemoveComponent", 11, 0, 0, "\"Type\": \"Sprite\", \"InRadius\": 8, \"RemoveOnRoomLoad\": true", "[200, 40]"),
            $"{Print(3, "ElreVik/BufferRefill")}, {Print(120, "player", "ElreVik/BufferRefill", "ElreVik/RemoveComponent")}", 120);
        // Before entry #3 still has its collider; walking through it afterwards gives no dash.
        Assert.Contains("components=[PlayerCollider,Image,Sprite,Sprite,", lines.First(l => l.StartsWith("ElreVik/BufferRefill#3")));
        // With the collider gone, walking through the refill plays no touch sound.
        Assert.DoesNotContain(lines, l => l.Contains("diamond_touch"));
        Assert.Contains("dashes=0", lines.Last("player"));
        Assert.Contains("components=[Image,Sprite,Sprite,", lines.Last("ElreVik/BufferRefill#3"));
        // #4's list lacks the Image,Sprite,Sprite run that #3 shows, matching the Sprite taken out
        // at load.
        Assert.Contains("components=[PlayerCollider,Image,Wiggler,", lines.Last("ElreVik/BufferRefill#4"));
        // The removers leave the room once they have acted.
        Assert.Contains("ElreVik/RemoveComponent none", lines);
    }

    [Fact]
    public void RemoveComponentNearestRadiusClassNameAndRescan() {
        // Takes the bracketed components list from the last printout of refill #id.
        string Components(List<string> lines, int id) => Regex.Match(lines.Last($"ElreVik/BufferRefill#{id}"), @"components=(\S+)").Groups[1].Value;
        List<string> lines = Play(
            E("BufferRefill", 1, 100, 40) + "," + E("BufferRefill", 2, 110, 40) + "," + E("BufferRefill", 3, 200, 40),
            // Nearest only: both nodes are nearest to #1's first sprite; the second node takes nothing else.
            E("RemoveComponent", 10, 0, 0, "\"Type\": \"sprite\", \"RemoveOnRoomLoad\": true", "[100, 40], [104, 40]") + "," +
            // Every match within 12 px: #1 and #2, not #3. An unknown name matches the exact class: Image, not Sprite.
            E("RemoveComponent", 11, 0, 0, "\"Type\": \"image\", \"InRadius\": 12, \"RemoveOnRoomLoad\": true", "[102, 40]"),
            Print(5, "ElreVik/BufferRefill"), 5);
        // #1 lost one Sprite to #10 and its Image to #11.
        Assert.Equal("[PlayerCollider,Sprite,Wiggler,MirrorReflection,BloomPoint,VertexLight,SineWave]", Components(lines, 1));
        // #2 is 8 px from (102,40), inside the 12 px radius, so it loses its Image but keeps both
        // Sprites.
        Assert.Equal("[PlayerCollider,Sprite,Sprite,Wiggler,MirrorReflection,BloomPoint,VertexLight,SineWave]", Components(lines, 2));
        // #3 is 98 px from (102,40), outside the 12 px radius, so its list keeps its Image and
        // both Sprites.
        Assert.StartsWith("[PlayerCollider,Image,Sprite,Sprite,", Components(lines, 3));

        // Built at load, the list holds #5's light; a rescan on entry finds the berry that followed the player.
        lines = Play(
            E("BufferRefill", 5, 300, 0) + "," + E("DeathlessBerry", 6, 60, 96, "\"alwaysSpawn\": true"),
            E("RemoveComponent", 12, 240, 80, "\"Type\": \"BloomPoint\"", "[300, 100]") + "," +
            E("RemoveComponent", 13, 240, 80, "\"Type\": \"VertexLight\", \"RescanOnEnter\": true", "[300, 100]"),
            Print(250, "ElreVik/BufferRefill", "ElreVik/DeathlessBerry", "ElreVik/RemoveComponent"), 250);
        // #12 built its list at load, so the BloomPoint taken is #5's.
        Assert.DoesNotContain("BloomPoint", Components(lines, 5));
        // #13 rescans when the player enters, so the light it removes is the berry's and #5 keeps
        // its VertexLight.
        Assert.Contains("VertexLight", Components(lines, 5));
        // The berry had 13 components, two of them lights (its own and its base class's): the first goes.
        string berry = Regex.Match(lines.Last("ElreVik/DeathlessBerry"), @"components=\[((\w+,){11}\w+)\]").Groups[1].Value;
        // The regex requires exactly 12 names, one fewer than the berry's 13, and exactly one
        // VertexLight must be left.
        Assert.Single(berry.Split(','), c => c == "VertexLight");
        // By frame 250 only #13 is still printed among the removers.
        Assert.Single(lines, l => l.StartsWith("ElreVik/RemoveComponent#13"));
    }

    /// <summary>
    /// Each match reads one particle group as X, Y, vertical speed, alpha and colour string; the
    /// horizontal speed is skipped.
    /// </summary>
    static IEnumerable<(float X, float Y, float SpeedY, float Alpha, string Color)> Particles(string line) =>
        Regex.Matches(line, @"\{Position=\(([-\d.]+),([-\d.]+)\) Color=(\S+) Speed=\([-\d.]+,([-\d.]+)\).*? Alpha=([-\d.]+)").Select(m =>
            (P(m.Groups[1].Value), P(m.Groups[2].Value), P(m.Groups[4].Value), P(m.Groups[5].Value), m.Groups[3].Value));

    /// <summary>
    /// Parsing with the invariant culture makes "." the decimal separator whatever the machine's
    /// locale.
    /// </summary>
    static float P(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    [Fact]
    public void ConfettiTriggerSpawnsRisingFallingFadingConfettiAtItsNode() {
        // The trigger at x=100 is reached at about frame 41 (2 px per frame); "nope" is not a
        // colour, so only two colours remain, and prints at 45, 85 and 110 catch the particles
        // rising, falling and gone.
        List<string> lines = Play("", E("ConfettiTrigger", 6, 100, 80, "\"count\": 3, \"colors\": \"ff0000, nope, #00ff00\", \"durationRange\": \"1..1\", \"fadeStart\": 0.5, \"permanent\": true", "[100, 40]"),
            $"{Print(45, "CustomConfettiRenderer")}, {Print(85, "CustomConfettiRenderer", "session", "ElreVik/ConfettiTrigger")}, {Print(110, "CustomConfettiRenderer")}", 110, speed: 120);
        // The confetti sound plays once for the single firing.
        Assert.Single(lines, l => l.EndsWith("audio event:/game/07_summit/checkpoint_confetti"));
        var rising = Particles(lines.First(l => l.StartsWith("CustomConfettiRenderer"))).ToList();
        var falling = Particles(lines.Last("CustomConfettiRenderer")).ToList();
        Assert.Equal(3, rising.Count);
        // Freshly spawned particles sit above the node's y=40, within 20 px of x=100, move upward
        // and are fully opaque in one of the two valid colours.
        Assert.All(rising, p => Assert.True(p.Y < 40 && Math.Abs(p.X - 100) < 20 && p.SpeedY < 0 && p.Alpha == 1 && p.Color is "#FF0000" or "#00FF00"));
        // Later particles fall at 20 px/s and have started fading, since fadeStart 0.5 of a 1 s
        // life has passed.
        Assert.All(falling, p => Assert.True(p.SpeedY == 20 && p.Alpha is > 0 and < 1));
        // permanent records the trigger in doNotLoad under its room and id, so a reload does not
        // bring it back.
        Assert.Contains("doNotLoad=[a-00:6]", lines.Last("session"));
        Assert.Contains("ElreVik/ConfettiTrigger none", lines);
        // Once all its particles have faded, the renderer is gone.
        Assert.Equal("CustomConfettiRenderer none", lines.Last("CustomConfettiRenderer"));
    }

    [Fact]
    public void ConfettiTriggerRepeatsAtThePlayerAndComesBackUnlessPermanent() {
        // At the default 60 px/s the player moves 1 px per frame and stops at frame 145 at x=164;
        // the talk at frame 190 reloads the room.
        List<string> lines = Play(Npc(1, 200),
            E("ConfettiTrigger", 6, 162, 80, "\"count\": 1", "[0, 0]") + "," +
            E("ConfettiTrigger", 7, 162, 80, "\"count\": 1, \"permanent\": true", "[0, 0]") + "," +
            E("ConfettiTrigger", 8, 156, 80, "\"count\": 1, \"atPlayer\": true, \"RepeatOnCycle\": 0.5, \"playSound\": false", "[0, 0]"),
            $"{Print(189, "CustomConfettiRenderer")}, {Talk(190)}, {Print(200, "session")}", 200, stop: 145);
        // #8 fires on entry (x=153) and 0.5 s later, where the player stopped; its renderers start at the player's centre.
        Assert.Equal(["(153,94.5)", "(164,94.5)"], lines.Where(l => l.StartsWith("CustomConfettiRenderer") && !l.Contains("pos=(0,0)"))
            .Select(l => Regex.Match(l, @"pos=(\S+)").Groups[1].Value));
        // #6 and #7 fire once on entry; after the reload #6 is back and fires again, #7 is not.
        int[] sounds = lines.Where(l => l.EndsWith("audio event:/game/07_summit/checkpoint_confetti")).Select(l => int.Parse(l.Split(' ', ':')[1])).ToArray();
        // Splitting "frame N: audio ..." on spaces and colons puts N at index 1; #8 has playSound
        // false, so the two early sounds are #6 and #7 and the single later one is #6 after the
        // reload.
        Assert.Equal([2, 1], new[] { sounds.Count(f => f < 190), sounds.Count(f => f > 190) });
        // Only the permanent trigger #7 is kept out of the reloaded room.
        Assert.Contains("doNotLoad=[a-00:7]", lines.Last("session"));
    }

    [Fact]
    public void ConfettiTriggerParsesColoursAndRanges() {
        // Every value here is unparsable or reversed: two bad colours, a range written high to
        // low, and a speed range with a non-number.
        string co = Play("", E("ConfettiTrigger", 6, 300, 0, "\"colors\": \"zz; 12345\", \"durationRange\": \"5..2\", \"speedRange\": \"1..x\"", "[0, 0]"),
            Print(2, "ElreVik/ConfettiTrigger"), 2).Last("ElreVik/ConfettiTrigger");
        // With no valid colour left, the trigger falls back to a list of three colours.
        Assert.Contains("colors=[#FE2074,#205EFE,#CEFE20]", co);
        // The reversed "5..2" is stored as (2,5), and the unreadable speed range falls back to
        // (140,220).
        Assert.Contains("durationRange=(2,5) speedRange=(140,220)", co);
    }
}
