/*
 * Checks flag-driven zippers and speed-vault hearts by scripting dashes and player edits through
 * Maps.Play and reading positions, velocities, flags, sounds and textures from the printed lines.
 * Zip builds a 16 px zipper whose node lies 80 px to its right, so the fraction of the path
 * covered is (x-40)/80; Heart, Print, Dash and Set build entities and script steps, and Play joins
 * the steps into the script array. Nth selects the k-th printout for one entity and X parses its x
 * coordinate, and the zipper tests compare those values across frames.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Elrevik.Tests;

public class ZipperAndHeartTests {
    /// <summary>
    /// Zips and Hearts are quoted for direct use in a print list; Fast gives linear easing at twice
    /// the speed both ways.
    /// </summary>
    const string Zips = "\"ElreVik/FlagZipper\"", Hearts = "\"BelvaVo/SpeedVaultHeart\"", Fast = "\"easing\": \"Linear\", \"speedMultiplier\": 2, \"returnSpeedMultiplier\": 2, ";

    /// <summary>A 16 px zipper at (x, y) whose node is 80 px to its right.</summary>
    static string Zip(int id, int y, string attrs, int x = 40, int width = 16) =>
        $$"""{ "name": "ElreVik/FlagZipper", "id": {{id}}, "x": {{x}}, "y": {{y}}, "width": {{width}}, "height": 16, "nodes": [[{{x + 80}}, {{y}}]], "attrs": { {{attrs}} } }""";

    /// <summary>
    /// Hearts take no size, only position and attrs.
    /// </summary>
    static string Heart(int id, int x, int y, string attrs = "") =>
        $$"""{ "name": "BelvaVo/SpeedVaultHeart", "id": {{id}}, "x": {{x}}, "y": {{y}}, "attrs": { {{attrs}} } }""";

    /// <summary>
    /// what is a raw JSON list body, such as Zips + ", \"session\"".
    /// </summary>
    static string Print(int frame, string what) => $$"""{ "frame": {{frame}}, "do": "print", "what": [{{what}}] }""";
    /// <summary>
    /// dir is a direction such as [1, -1]; the dash speed itself comes from the simulator.
    /// </summary>
    static string Dash(int frame, int x, int y) => $$"""{ "frame": {{frame}}, "do": "dash", "dir": [{{x}}, {{y}}] }""";
    static string Set(int frame, string members) => $$"""{ "frame": {{frame}}, "do": "player", "set": { {{members}} } }""";

    /// <summary>
    /// more is extra JSON appended after the script with a comma, e.g. a session or player block;
    /// an empty string adds nothing.
    /// </summary>
    static List<string> Play(string entities, int frames, string more, params string[] script) =>
        Maps.Play(entities, extra: $"\"script\": [ {string.Join(",", script)} ]{(more.Length > 0 ? ", " + more : "")}", frames: frames);

    /// <summary>The k-th line printed for an entity, e.g. "ElreVik/FlagZipper#1".</summary>
    static string Nth(List<string> lines, string who, int k = 0) => lines.Where(l => l.StartsWith(who + " ")).ElementAt(k);

    /// <summary>
    /// Reads the x of the first "pos=(x," in the line, parsed with the invariant culture.
    /// </summary>
    static float X(string line) => float.Parse(Regex.Match(line, @"pos=\(([-\d.]+),").Groups[1].Value, CultureInfo.InvariantCulture);

    [Fact]
    public void FlagZipperRunsToItsNodeAndBackSettingFlagsOnTheWay() {
        // ReloadWithFlags "go, !door" sets go and clears door at load, which then starts the
        // zipper on its flag 'go'.
        var lines = Play(Zip(1, 20, Fast + "\"flag\": \"go\", \"ReloadWithFlags\": \"go, !door\", \"setStartFlags\": \"moving\", \"setTargetFlags\": \"arrived\", \"setReturnFlags\": \"!moving, home\""),
            125, "\"session\": { \"flags\": [\"door\"] }", Print(1, "\"session\""), Print(30, Zips + ", \"session\""), Print(125, Zips + ", \"session\""));
        // 2 per second out and 1 per second back (0.5 x 2): out in 0.25 s, home 1.5 s later.
        Assert.Contains("flags=[go]", lines.First(l => l.StartsWith("session")));
        // By frame 30 the zipper rests at its node, 80 px right.
        Assert.Contains("pos=(120,20)", Nth(lines, "ElreVik/FlagZipper#1", 0));
        // The start and target flags have been added by the time it arrives.
        Assert.Contains("flags=[arrived,go,moving]", lines.Where(l => l.StartsWith("session")).ElementAt(1));
        // Back at its start by frame 125.
        Assert.Contains("pos=(40,20)", Nth(lines, "ElreVik/FlagZipper#1", 1));
        // The return flags clear 'moving' and set 'home'.
        Assert.Contains("flags=[arrived,go,home]", lines.Last("session"));
        // One trip plays one zip sound.
        Assert.Single(lines, l => l.EndsWith("audio event:/game/01_forsaken_city/zip_mover"));
    }

    [Fact]
    public void ZipperEasesAtItsSpeedAndComesBackAtAQuarterOfIt() {
        // #1 is the linear reference; #2 has a -0.5 multiplier, #3 QuadIn easing and #4 an unknown
        // easing name.
        var lines = Play(Zip(1, 0, "\"easing\": \"Linear\"") + "," + Zip(2, 20, "\"easing\": \"Linear\", \"speedMultiplier\": -0.5") + "," +
            Zip(3, 40, "\"easing\": \"QuadIn\"") + "," + Zip(4, 60, "\"easing\": \"Nope\""),
            90, "\"session\": { \"flags\": [\"GC_zip\"] }", Print(20, Zips), Print(80, Zips), Print(90, Zips));
        // p is the fraction of the 80 px path #1 has covered by frame 20.
        float p = (X(Nth(lines, "ElreVik/FlagZipper#1")) - 40f) / 80f;
        Assert.InRange(p, 0.1f, 0.9f);
        // A multiplier of -0.5 moves at half of #1's pace.
        Assert.Equal(p / 2f, (X(Nth(lines, "ElreVik/FlagZipper#2")) - 40f) / 80f, 0.001f);
        // QuadIn covers p² where linear covers p.
        Assert.Equal(p * p, (X(Nth(lines, "ElreVik/FlagZipper#3")) - 40f) / 80f, 0.001f);
        // An unknown easing name behaves as Linear.
        Assert.Equal(p, (X(Nth(lines, "ElreVik/FlagZipper#4")) - 40f) / 80f, 0.001f);
        // Out at 2 per second, back at 0.5 per second: 10 frames of the way home cover 80 * 0.5 / 6 px.
        Assert.Equal(80f * 0.5f / 6f, X(Nth(lines, "ElreVik/FlagZipper#1", 1)) - X(Nth(lines, "ElreVik/FlagZipper#1", 2)), 0.01f);
    }

    [Fact]
    public void ZipperStartsOnItsFlagItsInvertedFlagOrARider() {
        var lines = Play(Zip(1, 0, "\"easing\": \"Linear\", \"flag\": \"!open\"") + "," + Zip(2, 20, "\"flag\": \"!door\"") + "," +
            Zip(3, 40, "\"flag\": \"door\"") + "," + Zip(4, 100, "\"easing\": \"Linear\", \"flag\": \"never\", \"onlyOnFlag\": false", x: 10, width: 24),
            60, "\"session\": { \"flags\": [\"door\"] }", Print(60, Zips + ", \"player\""));
        // "!open" with 'open' unset starts the zipper, so it is at its node.
        Assert.Contains("pos=(120,0)", Nth(lines, "ElreVik/FlagZipper#1"));
        // "!door" with 'door' set keeps it home.
        Assert.Contains("pos=(40,20)", Nth(lines, "ElreVik/FlagZipper#2"));
        // 'door' set starts this one.
        Assert.Contains("pos=(120,40)", Nth(lines, "ElreVik/FlagZipper#3"));
        // The player standing on it (spawn 20, 100) starts it and rides along.
        Assert.Contains("pos=(90,100)", Nth(lines, "ElreVik/FlagZipper#4"));
        // The player rides 80 px from x=20 to x=100.
        Assert.Contains("player pos=(100,100)", lines.Last("player"));
    }

    [Fact]
    public void ZipperRequireResetNeverReactivateAndTwoStepMode() {
        var lines = Play(Zip(1, 0, Fast + "\"flag\": \"go\", \"requireReset\": true") + "," + Zip(2, 20, Fast + "\"flag\": \"go\", \"neverReactivate\": true") + "," +
            Zip(3, 40, "\"easing\": \"Linear\", \"speedMultiplier\": 2, \"returnSpeedMultiplier\": 0.1, \"flag\": \"go\", \"twoStepMode\": true"),
            215, "\"session\": { \"flags\": [\"go\"] }", Print(40, Zips), Print(85, Zips), Print(215, Zips));
        // All three reach the node, at (120, 0), (120, 20) and (120, 40), by frame 40.
        for (int id = 1; id <= 3; id++) Assert.Contains($"pos=(120,{id * 20 - 20})", Nth(lines, "ElreVik/FlagZipper#" + id, 0));
        // Two-step mode comes back as its next leg, at its outbound speed, and stops at the start.
        Assert.Contains("pos=(40,40)", Nth(lines, "ElreVik/FlagZipper#3", 1));
        // Home after one trip and still there, though the flag never cleared.
        Assert.Contains("pos=(40,0)", Nth(lines, "ElreVik/FlagZipper#1", 2));
        // neverReactivate keeps #2 home by frame 215 although 'go' stays set.
        Assert.Contains("pos=(40,20)", Nth(lines, "ElreVik/FlagZipper#2", 2));
    }

    [Fact]
    public void ZipperThemeIsMoonNormalOrATextureFolder() {
        var lines = Play(Zip(1, 0, "\"theme\": \"mymod/zip\"") + "," + Zip(2, 20, "\"theme\": \"Moon\""),
            2, "\"session\": { \"flags\": [\"GC_zip\"] }", Print(2, "\"textures\""));
        // The textures printout names each texture path in use, one after a space.
        string textures = lines.Last("textures");
        foreach (string art in new[] { "block", "cog", "innercog", "light" }) {
            // A custom theme loads its art from the named folder.
            Assert.Contains(" mymod/zip/" + art, textures);
            // "Moon" loads the moon zipper art.
            Assert.Contains(" objects/zipmover/moon/" + art, textures);
        }
        // Two different zip sounds play at frame 1, one for the custom-themed zipper and one for
        // the Moon zipper.
        Assert.Contains("frame 1: audio event:/game/01_forsaken_city/zip_mover", lines);
        Assert.Contains("frame 1: audio event:/new_content/game/10_farewell/zip_mover", lines);
    }

    [Fact]
    public void SpeedVaultHeartStoresADashInTheNearestHeartAndGivesItBack() {
        // Hearts at (60,70), (150,100) and (300,20); the up-right dash at frame 2 hits heart 1,
        // then the player is moved next to heart 2 and dashes left.
        var lines = Play(Heart(1, 60, 70) + "," + Heart(2, 150, 100) + "," + Heart(3, 300, 20),
            50, "", Dash(2, 1, -1), Print(20, Hearts + ", \"player\""),
            Set(25, "\"x\": 200, \"y\": 105, \"speed\": [0, 0]"), Dash(26, -1, 0), Print(50, Hearts + ", \"player\""));
        // The dash (240 * (0.707, -0.707)) goes to heart 2, the nearer; the player keeps 160 / 120 of it.
        Assert.Contains("vaultedSpeed=(169.706,-169.706)", Nth(lines, "BelvaVo/SpeedVaultHeart#2"));
        // Heart 3 stores nothing.
        Assert.Contains("vaultedSpeed=null", Nth(lines, "BelvaVo/SpeedVaultHeart#3"));
        // Heart 1, the one dashed into, appears in neither printout.
        Assert.DoesNotContain(lines, l => l.StartsWith("BelvaVo/SpeedVaultHeart#1 "));
        // 240×0.707 ≈ 169.7 stored, while the player keeps (160,-120).
        Assert.Contains("speed=(160,-120)", Nth(lines, "player"));
        // Dashing left into heart 2: its X sign follows the dash, its Y keeps its own, plus the dash itself.
        Assert.Contains("speed=(-409.706,-169.706)", lines.Last("player"));
        // Both heart hits play the collect sound.
        Assert.Equal(2, lines.Count(l => l.EndsWith("audio event:/game/general/crystalheart_get")));
    }

    [Fact]
    public void HeartBouncesAPlayerWhoIsNotDashing() {
        // y=105.5 puts the walking player at the heart's height with no dash.
        var lines = Play(Heart(1, 60, 100), 20, "\"player\": { \"y\": 105.5, \"speed\": [120, 0] }", Print(20, Hearts + ", \"player\""));
        // The rightward 120 px/s becomes -220 px/s.
        Assert.Contains("speed=(-220,0)", lines.Last("player"));
        // A bounce does not use the heart up.
        Assert.Contains("collidable=True", Nth(lines, "BelvaVo/SpeedVaultHeart#1"));
        Assert.Contains(lines, l => l.EndsWith("audio event:/game/general/crystalheart_bounce"));
    }

    [Theory]
    [InlineData("All", "(240,0)", "(240,0)", "(160,0)")]
    [InlineData("Self", "(240,0)", "null", "(160,0)")]
    [InlineData("None", "null", "null", "(240,0)")]
    public void HeartModeChoosesWhichHeartsStoreTheDash(string mode, string first, string second, string speed) {
        // The rightward dash at frame 2 hits heart 1; heart 2 at (200,20) is never touched.
        var lines = Play(Heart(1, 60, 100, $"\"Mode\": \"{mode}\", \"respawnTime\": 0.5") + "," + Heart(2, 200, 20), 20, "", Dash(2, 1, 0), Print(20, Hearts + ", \"player\""));
        Assert.Contains("vaultedSpeed=" + first, Nth(lines, "BelvaVo/SpeedVaultHeart#1"));
        Assert.Contains("vaultedSpeed=" + second, Nth(lines, "BelvaVo/SpeedVaultHeart#2"));
        // The player keeps (160,0) when a heart stores the dash, and the full (240,0) with Mode
        // None.
        Assert.Contains("speed=" + speed, lines.Last("player"));
    }

    [Theory]
    [InlineData("\"RedirectMode\": false", "(0,0)")]
    [InlineData("\"RedirectMode\": false, \"additionMode\": false", "(240,0)")]
    [InlineData("\"additionMode\": false", "(-240,0)")]
    public void ChargedHeartGivesBackItsSpeedRedirectedOrAdded(string attrs, string speed) {
        // Heart 1 stores (240, 0) in heart 2, which the player then hits dashing left at (-240, 0).
        var lines = Play(Heart(1, 60, 100) + "," + Heart(2, 150, 100, attrs), 45, "", Dash(2, 1, 0),
            Set(20, "\"x\": 200, \"speed\": [0, 0]"), Dash(21, -1, 0), Print(45, "\"player\""));
        // Without redirect the stored 240 is added to the dash: -240+240=0; without redirect or
        // addition the stored (240,0) replaces it; redirect alone gives (-240,0).
        Assert.Contains("speed=" + speed, lines.Last("player"));
    }

    [Fact]
    public void HeartRefillsDashesAndForceDashCountLowersThem() {
        // The player starts with 3 dashes and hits heart 1 first; at frame 20 dashes are set to 5
        // before the second dash into heart 2.
        var lines = Play(Heart(1, 60, 100, "\"Mode\": \"None\"") + "," + Heart(2, 150, 100, "\"Mode\": \"None\", \"DashRefill\": 2, \"ForceDashCount\": true"),
            45, "\"player\": { \"dashes\": 3 }", Dash(2, 1, 0), Print(20, "\"player\""), Set(20, "\"dashes\": 5"), Dash(22, 1, 0), Print(45, "\"player\""));
        // After the first heart the player holds 2 dashes.
        Assert.Contains("dashes=2", Nth(lines, "player"));
        // ForceDashCount sets the count to DashRefill 2, lowering it from the 4 left after the
        // second dash.
        Assert.Contains("dashes=2", lines.Last("player"));
    }

    [Fact]
    public void HeartRespawnsOrIsGoneAndSetsItsFlagsAndFreeze() {
        var lines = Play(Heart(1, 60, 100, "\"Mode\": \"None\", \"respawnTime\": 0.5, \"setCollectFlags\": \"got, !door\", \"FreezeFrames\": 6") + "," +
            Heart(2, 120, 100, "\"Mode\": \"None\", \"respawnTime\": 0.5, \"oneUse\": true"),
            70, "\"session\": { \"flags\": [\"door\"] }", Dash(2, 1, 0), Dash(20, 1, 0), Print(25, Hearts + ", \"session\""), Print(70, Hearts));
        // Heart 1 is hidden and not collidable right after collection.
        Assert.Contains("collidable=False visible=False", Nth(lines, "BelvaVo/SpeedVaultHeart#1"));
        // The collect flags add 'got' and clear 'door'.
        Assert.Contains("flags=[got]", lines.Last("session"));
        // FreezeFrames 6 is a 0.1 s freeze.
        Assert.Contains(lines, l => l.EndsWith("freeze 0.1"));
        // After respawnTime 0.5 s heart 1 is visible and collidable again.
        Assert.Contains("collidable=True visible=True", Nth(lines, "BelvaVo/SpeedVaultHeart#1", 1));
        // oneUse heart 2 shows up in only one printout.
        Assert.Single(lines, l => l.StartsWith("BelvaVo/SpeedVaultHeart#2 "));
        // The respawn plays the return sound.
        Assert.Contains(lines, l => l.EndsWith("audio event:/game/general/diamond_return"));
    }
}
