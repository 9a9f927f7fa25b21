/*
 * Plays one-room maps through Maps.Play and checks the printed lines for deathless berries, their
 * collect and detach triggers, the kill-player trigger and invisible spikes. Entity, Berry and
 * Trigger build the JSON for one entity or trigger. Walk moves the player rightwards and prints
 * chosen objects at its last frame, and Pos reads a position back out of a printed line. Kill sets
 * up a run where the player picks up berries and then dies, which two tests check with different
 * trigger attributes. Most assertions read the last matching printed line through Last.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Elrevik.Tests;

public class BerryTests {
    /// <summary>
    /// The $$ raw string keeps single braces literal and interpolates only {{...}}. `more` is
    /// spliced straight after y, so it must start with a comma, as Trigger's size does. `attrs`
    /// goes inside the attrs object as bare comma-separated members.
    /// </summary>
    static string Entity(string name, int id, int x, int y = 100, string attrs = "", string more = "") =>
        $$"""{ "name": "{{name}}", "id": {{id}}, "x": {{x}}, "y": {{y}}{{more}}, "attrs": { {{attrs}} } }""";

    /// <summary>
    /// Sets alwaysSpawn on every berry; the theory below shows a berry without it is removed unless
    /// the save data allows it. The extra attributes get a leading comma only when given, so an
    /// empty string still yields valid JSON.
    /// </summary>
    static string Berry(int id, int x, string attrs = "") =>
        Entity("ElreVik/DeathlessBerry", id, x, 100, "\"alwaysSpawn\": true" + (attrs.Length > 0 ? ", " + attrs : ""));

    /// <summary>
    /// Triggers sit at y 80 and are 16x32, spanning y 80..112, so they cover a player standing at y
    /// 100. `more` adds further members after the size, such as nodes.
    /// </summary>
    static string Trigger(string name, int id, int x, string attrs, string more = "") =>
        Entity("ElreVik/" + name, id, x, 80, attrs, ", \"width\": 16, \"height\": 32" + more);

    /// <summary>Plays the room with the player walking right at 60 px/s and prints `what` at the last frame.</summary>
    static List<string> Walk(string entities, string triggers, int frames, string what, string extra = "", int startX = 20) =>
        Maps.Play(entities, triggers, $"\"player\": {{ \"x\": {startX}, \"speed\": [60, 0] }}, " +
            $"\"script\": [ {{ \"frame\": {frames}, \"do\": \"print\", \"what\": [{what}] }} ]" + (extra.Length > 0 ? ", " + extra : ""), frames);

    /// <summary>
    /// Parses with the invariant culture, so '.' is the decimal point whatever the machine's
    /// locale. A line without a pos=(x,y) pair leaves the groups empty, and float.Parse then
    /// throws, failing the test.
    /// </summary>
    static Vector Pos(string line) {
        Match m = Regex.Match(line, @"pos=\(([-\d.]+),([-\d.]+)\)");
        return new(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
    }

    record Vector(float X, float Y);

    [Fact]
    public void DeathlessBerryFollowsThePlayerAndGlowsInItsOwnColours() {
        // The hitbox sits 44 px left of the berry, over the standing player; the golden berry stays away.
        List<string> lines = Maps.Play(
            Entity("ElreVik/DeathlessBerry", 1, 60, 95, "\"alwaysSpawn\": true, \"Hitbox\": \"R,8,8,-44,0\", \"GlowColors\": \"FF0000,#880000\", \"sprite\": \"my/silver\"") + "," +
            Entity("goldenBerry", 2, 200),
            extra: "\"script\": [ { \"frame\": 30, \"do\": \"print\", \"what\": [\"player\", \"particles\", \"ElreVik/DeathlessBerry\"] } ]", frames: 30);
        // The golden berry, 140 px away at x 200, must not join the player's followers.
        Assert.Contains("followers=[DeathlessBerry]", lines.Last("player"));
        Assert.Contains("BerryPath=my/silver/", lines.Last("ElreVik/DeathlessBerry"));
        // The first configured glow colour must appear in the particle counts, along with #FFFD65,
        // while #BABBC0 must not appear at all.
        string particles = lines.Last("particles");
        Assert.Contains("#FF0000=", particles);
        Assert.Contains("#FFFD65=", particles);
        Assert.DoesNotContain("#BABBC0", particles);
    }

    /// <summary>
    /// Each row gives berry attrs, extra top-level members and whether the berry is still printed
    /// at frame 2. Without alwaysSpawn it stays only with cheat mode or a completed save. With
    /// alwaysSpawn it is still removed when the furthest seen level is b-00 rather than this room.
    /// </summary>
    [Theory]
    [InlineData("", "", false)]
    [InlineData("\"alwaysSpawn\": true", "", true)]
    [InlineData("", "\"saveData\": { \"cheatMode\": true }", true)]
    [InlineData("", "\"saveData\": { \"completed\": true }", true)]
    [InlineData("\"alwaysSpawn\": true", "\"session\": { \"furthestSeenLevel\": \"b-00\" }", false)]
    public void DeathlessBerryStaysOnlyInTheFurthestRoomWhenAllowed(string attrs, string extra, bool stays) {
        string line = Maps.Play(Entity("ElreVik/DeathlessBerry", 1, 200, 100, attrs),
            extra: "\"script\": [ { \"frame\": 2, \"do\": \"print\", \"what\": [\"ElreVik/DeathlessBerry\"] } ]" + (extra.Length > 0 ? ", " + extra : ""), frames: 2)
            .Last("ElreVik/DeathlessBerry");
        // A missing entity prints as 'ElreVik/DeathlessBerry none', so any other line means the
        // berry stayed.
        Assert.Equal(stays, line != "ElreVik/DeathlessBerry none");
    }

    [Fact]
    public void GhostDeathlessBerryGlowsInGhostColoursAndOtherGhostsKeepTheirs() {
        // Both ids are already in the save's strawberries, so both berries load as ghosts. The
        // deathless one must glow in its GhostGlowColors, while the plain strawberry keeps
        // #816EF9.
        string particles = Maps.Play(Berry(1, 200, "\"GhostGlowColors\": \"00FF00,#008800\"") + "," + Entity("strawberry", 2, 250),
            extra: "\"saveData\": { \"strawberries\": [\"a-00:1\", \"a-00:2\"] }, " +
                   "\"script\": [ { \"frame\": 30, \"do\": \"print\", \"what\": [\"particles\"] } ]", frames: 30).Last("particles");
        Assert.Contains("#00FF00=", particles);
        Assert.Contains("#816EF9=", particles);
    }

    [Theory]
    [InlineData("A", "strawberries=[a-00:1]", "followers=[DeathlessBerry,Strawberry]")]
    [InlineData(" ", "strawberries=[a-00:1,a-00:2]", "followers=[Strawberry]")]
    public void CollectTriggerCollectsFollowingDeathlessBerriesWithItsTag(string tag, string collected, string following) {
        // The player picks up both tagged berries and the strawberry by x 60, then walks through
        // the collect trigger at x 100. Tag 'A' collects only berry 1, while a blank tag collects
        // both deathless berries. The plain strawberry is never collected in either case.
        List<string> lines = Walk(Berry(1, 40, "\"tag\": \"A\"") + "," + Berry(2, 50, "\"tag\": \"B\"") + "," + Entity("strawberry", 3, 60),
            Trigger("CustomDeathlessBerryCollectTrigger", 9, 100, $"\"tag\": \"{tag}\""), 90, "\"player\", \"session\"");
        Assert.Contains(collected, lines.Last("session"));
        Assert.Contains(following, lines.Last("player"));
    }

    [Fact]
    public void DetachTriggerFliesMatchingBerryAlongAnArcToItsNode() {
        // Each print shows the player and every deathless berry; Play is run with frames 95 and
        // 140.
        string print(int frame) => $"{{ \"frame\": {frame}, \"do\": \"print\", \"what\": [\"player\", \"ElreVik/DeathlessBerry\"] }}";
        List<string> lines = Maps.Play(Berry(1, 40, "\"tag\": \"B\"") + "," + Berry(2, 50, "\"tag\": \"K\""),
            Trigger("CustomDeathlessBerryDetachTrigger", 9, 100, "\"tag\": \"B\"", ", \"nodes\": [[200, 40]]"),
            $"\"player\": {{ \"speed\": [60, 0] }}, \"script\": [ {print(95)}, {print(140)} ]", 140);
        // Printed entities carry a #id suffix. The first berry 1 line comes from the frame-95
        // print, while the berry is still flying.
        string mid = lines.First(l => l.StartsWith("ElreVik/DeathlessBerry#1"));
        // In flight the berry is inactive and intangible. Per the check below, it must also be
        // more than 20 px above the straight line, whose y at x is 100 - (x - 102) * 60 / 98.
        Assert.Contains("active=False collidable=False", mid);
        // The berry leaves from (102, 100), 12 px ahead of the player; halfway the arc runs some 30 px
        // above the straight line to (200, 40).
        Assert.True(Pos(mid).Y < 100 - (Pos(mid).X - 102) * 60 / 98 - 20, mid);
        // After landing it sits on the node within 0.1 px and is active again. Only the tag-K
        // berry still follows the player.
        string end = lines.Last("ElreVik/DeathlessBerry#1");
        Assert.Contains("active=True collidable=True", end);
        Assert.InRange(Pos(end).X, 199.9f, 200.1f);
        Assert.InRange(Pos(end).Y, 39.9f, 40.1f);
        Assert.Contains("followers=[DeathlessBerry]", lines.Last("player"));
        // Only the matching berry detaches, so the detach sound is logged exactly once.
        Assert.Single(lines, l => l.EndsWith("audio event:/new_content/game/10_farewell/strawberry_gold_detach"));
    }

    [Theory]
    [InlineData("true", 2)]
    [InlineData("false", 1)]
    public void DetachedBerryTaggedGlobalSurvivesTheReloadAndPersistentDoesNot(string global, int copies) {
        // Berry 1 is detached towards (200, 40), then the kill trigger at x 140 reloads the room.
        // With global true the detached berry survives next to the freshly placed copy at
        // (40,100), giving two berry 1 lines. Otherwise only the placed copy is printed.
        List<string> lines = Walk(Berry(1, 40),
            Trigger("CustomDeathlessBerryDetachTrigger", 9, 100, $"\"global\": {global}", ", \"nodes\": [[200, 40]]") + "," +
            Trigger("KillPlayerTrigger", 10, 140, ""), 190, "\"ElreVik/DeathlessBerry\"");
        Assert.Equal(copies, lines.Count(l => l.StartsWith("ElreVik/DeathlessBerry#1")));
        Assert.Contains(lines, l => l.StartsWith("ElreVik/DeathlessBerry#1 pos=(40,100)"));
    }

    /// <summary>Berries at 210 (strawberry), 220 (golden) and 230 (deathless) are picked up on the way to a
    /// kill trigger at 260; the player respawns at x 20, so a kept berry ends up near it.</summary>
    static (List<string> Lines, bool[] Near) Kill(string attrs) {
        // Print prefixes, in the same order as the Near flags returned.
        string[] berries = { "strawberry", "goldenBerry", "ElreVik/DeathlessBerry" };
        // Starting at x 200 lets the player reach the berries at 210..230 and the trigger at 260.
        // The session starts at 2 deaths, so a counted death shows as deaths=3.
        List<string> lines = Walk(Entity("strawberry", 1, 210) + "," + Entity("goldenBerry", 2, 220) + "," + Berry(3, 230),
            Trigger("KillPlayerTrigger", 9, 260, attrs), 150,
            "\"player\", \"session\", \"ElreVik/KillPlayerTrigger\", " + string.Join(", ", berries.Select(b => $"\"{b}\"")),
            "\"session\": { \"deaths\": 2 }", startX: 200);
        // The appended '#' matches only lines for a present entity, skipping a 'name none' line. A
        // berry is near when its x is below 100: it followed the player back to the respawn at x
        // 20 instead of reappearing past x 200.
        return (lines, berries.Select(b => Pos(lines.Last(b + "#")).X < 100).ToArray());
    }

    [Fact]
    public void KillPlayerTriggerKillsOnceUncountedAndKeepsGoldenBerries() {
        // Golden keeps the golden and deathless berries but not the plain one.
        // registerDeathInStats false leaves deaths at 2. onlyOnce puts trigger a-00:9 into
        // doNotLoad, so the reloaded room has no trigger.
        var (lines, near) = Kill("\"keepStrawberries\": \"Golden\", \"onlyOnce\": true, \"registerDeathInStats\": false");
        Assert.Single(lines, l => l.EndsWith(": death"));
        Assert.Contains("deaths=2 doNotLoad=[a-00:9]", lines.Last("session"));
        Assert.Equal("ElreVik/KillPlayerTrigger none", lines.Last("ElreVik/KillPlayerTrigger"));
        Assert.Equal(new[] { false, true, true }, near);
        Assert.Contains("followers=[DeathlessBerry,Strawberry]", lines.Last("player"));
    }

    [Theory]
    [InlineData("None", false, false, false)]
    [InlineData("NotGolden", true, false, false)]
    [InlineData("All", true, true, true)]
    public void KillPlayerTriggerKeepsTheChosenBerriesAndComesBack(string keep, bool strawberry, bool golden, bool deathless) {
        // Without onlyOnce the trigger comes back with the room, and the death is counted (2 to
        // 3). None keeps nothing, NotGolden keeps only the plain strawberry, and All keeps all
        // three.
        var (lines, near) = Kill($"\"keepStrawberries\": \"{keep}\"");
        Assert.Single(lines, l => l.EndsWith(": death"));
        Assert.Contains("deaths=3 doNotLoad=[]", lines.Last("session"));
        // Single also requires that exactly one trigger line is printed, and that it is the live
        // trigger #9.
        Assert.StartsWith("ElreVik/KillPlayerTrigger#9", lines.Single(l => l.StartsWith("ElreVik/KillPlayerTrigger")));
        Assert.Equal(new[] { strawberry, golden, deathless }, near);
    }

    /// <summary>
    /// Each row gives a size and position that place the spikes over the player at the spawn (20,
    /// 100), plus two speeds. 'against' moves into the spikes and must kill exactly once; 'along'
    /// moves away and must not. For Up, against is [0, 60]: y grows downwards.
    /// </summary>
    [Theory]
    [InlineData("Up", 16, 95, "\"width\": 16", "[0, 60]", "[0, -60]")]
    [InlineData("Down", 16, 95, "\"width\": 16", "[0, -60]", "[0, 60]")]
    [InlineData("Left", 20, 88, "\"height\": 16", "[60, 0]", "[-60, 0]")]
    [InlineData("Right", 20, 88, "\"height\": 16", "[-60, 0]", "[60, 0]")]
    public void InvisibleSpikesKillAPlayerMovingAgainstThemAndDrawNothing(string way, int x, int y, string size, string against, string along) {
        // The spikes overlap the player at its spawn; only the way it moves decides.
        List<string> Play(string speed) => Maps.Play(Entity("ElreVik/InvisibleSpikes" + way, 1, x, y, "\"type\": \"default\"", ", " + size),
            extra: $"\"player\": {{ \"speed\": {speed} }}, \"script\": [ {{ \"frame\": 30, \"do\": \"print\", \"what\": [\"draw\"] }} ]", frames: 30);
        Assert.Single(Play(against), l => l.EndsWith(": death"));
        List<string> alive = Play(along);
        Assert.DoesNotContain(alive, l => l.EndsWith(": death"));
        // The frame-30 draw print must have no textures entry.
        Assert.DoesNotContain("textures", alive.Last("draw"));
    }
}
