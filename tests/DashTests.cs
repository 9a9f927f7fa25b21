/*
 * Plays one-room maps with scripted dashes, setting changes and save states to check the
 * dash-trail, dash-uncrouch and relative-rebound controllers and the override dash block. E builds
 * entity JSON at y 60. Script joins steps built by Dash, Print and Set into the script array, each
 * step naming its frame. Rebound runs one shared bounce scene and joins every printed line into a
 * single string, so its callers can match text from any print or audio line.
 */
using System.Linq;
using Xunit;

namespace Elrevik.Tests;

public class DashTests {
    /// <summary>
    /// `size` is spliced right after y and must begin with a comma.
    /// </summary>
    static string E(string name, int id, string attrs, int x = 0, string size = "") =>
        $$"""{ "name": "{{name}}", "id": {{id}}, "x": {{x}}, "y": 60{{size}}, "attrs": { {{attrs}} } }""";

    /// <summary>
    /// Wraps each step's members in braces and comma-joins them; no steps give an empty array.
    /// </summary>
    static string Script(params string[] steps) => "\"script\": [" + string.Join(",", steps.Select(s => "{ " + s + " }")) + "]";
    static string Dash(int frame, string dir) => $"\"frame\": {frame}, \"do\": \"dash\", \"dir\": [{dir}]";
    static string Print(int frame, string what = "player") => $"\"frame\": {frame}, \"do\": \"print\", \"what\": [\"{what}\"]";
    /// <summary>
    /// bool.ToString gives 'True' or 'False', which is lowered into a JSON literal.
    /// </summary>
    static string Set(int frame, string name, bool value) => $"\"frame\": {frame}, \"do\": \"setting\", \"name\": \"{name}\", \"value\": {value.ToString().ToLower()}";

    const string Trail = "ElreVik/DashTrailController";
    /// <summary>
    /// The first particle colour has no '#', and the prints show it is still accepted.
    /// </summary>
    const string Colors = "\"ParticleColors\": \"ff0000,#00ff00\", \"TrailColors\": \"111111,222222,333333\"";

    [Fact]
    public void DashTrailControllerRecoloursDashParticlesAndCyclesTheTrail() {
        var lines = Maps.Play(E(Trail, 1, Colors) + "," + E(Trail, 2, "\"ParticleColors\": \"0000ff,0000ff\""),
            extra: "\"player\": { \"dashes\": 5 }, " + Script(Dash(2, "0, -1"), Dash(20, "0, -1"), Print(40)));
        // The second controller removed itself; the first one's colours stand.
        Assert.Contains("dashA=#FF0000/#00FF00 dashB=#FF0000/#00FF00", lines.Last("player"));
        // Four trail images in a row of the cycle; the shared index may start anywhere in it.
        string trail = lines.Last("player").Split("trail=[")[1].Split(']')[0];
        // Assert.Contains takes the expected substring first, so the printed trail must be a
        // substring of the cycle. Seven entries cover four consecutive colours from any start.
        Assert.Equal(4, trail.Split(',').Length);
        Assert.Contains(trail, "#111111,#222222,#333333,#111111,#222222,#333333,#111111");
    }

    /// <summary>
    /// Each of the two dashes restarts at the first colour and contributes two images.
    /// </summary>
    [Fact]
    public void ResetOnEachDashStartsEveryDashAtTheFirstColour() =>
        Assert.Contains("trail=[#111111,#222222,#111111,#222222]", Maps.Play(E(Trail, 1, Colors + ", \"ResetOnEachDash\": true"),
            extra: "\"player\": { \"dashes\": 5 }, " + Script(Dash(2, "0, -1"), Dash(20, "0, -1"), Print(40))).Last("player"));

    [Fact]
    public void RemoveForcedDashTrailRestoresTheOriginalsAndOffReappliesTheController() {
        // Turning the setting on before the dash gives the default trail and dash colours at frame
        // 20. Turning it off at frame 21 brings the controller's colours back by frame 22.
        var lines = Maps.Play(E(Trail, 1, Colors), extra: "\"player\": { \"dashes\": 5 }, " +
            Script(Set(2, "RemoveForcedDashTrail", true), Dash(3, "0, -1"), Print(20), Set(21, "RemoveForcedDashTrail", false), Print(22)));
        Assert.Contains("trail=[#AC3232,#AC3232] dashA=#44B7FF/#75CEFF dashB=#AC3232/#E05959", lines.First(l => l.StartsWith("player")));
        Assert.Contains("dashA=#FF0000/#00FF00 dashB=#FF0000/#00FF00", lines.Last("player"));
    }

    [Fact]
    public void LoadingASaveStateReappliesTheControllerColours() {
        // All four steps share frame 1, and the test relies on them running in list order. The
        // first print still shows the default colours; after the save and load the controller
        // colours show.
        var lines = Maps.Play(E(Trail, 1, Colors) + "," + E(Trail, 2, ""),
            extra: Script(Print(1), "\"frame\": 1, \"do\": \"savestate\"", "\"frame\": 1, \"do\": \"loadstate\"", Print(1)));
        Assert.Contains("dashA=#44B7FF/#75CEFF", lines.First(l => l.StartsWith("player")));
        Assert.Contains("dashA=#FF0000/#00FF00", lines.Last("player"));
    }

    /// <summary>
    /// Each row gives controller attrs, extra player fields, the dash direction, whether to duck at
    /// frame 3, and the expected ducking state at frame 5. A positive jumpGraceTimer keeps the duck
    /// unless OnlyIfMidAir is false.
    /// </summary>
    [Theory]
    [InlineData("", "", "1, 0", "", false)]
    [InlineData("", ", \"jumpGraceTimer\": 1", "1, 0", "", true)]
    [InlineData("\"OnlyIfMidAir\": false", ", \"jumpGraceTimer\": 1", "1, 0", "", false)]
    [InlineData("\"AllowUpDashes\": true", "", "0, -1", "", true)]
    [InlineData("\"EvenNotDemo\": true", ", \"ducking\": false", "1, 0", "ducking", false)]
    [InlineData("\"EvenNotDemo\": false", ", \"ducking\": false", "1, 0", "ducking", true)]
    public void DashUncrouchControllerEndsADuckingDashMidAir(string attrs, string player, string dir, string duckLater, bool ducking) {
        // The optional step ducks a player who started the dash standing.
        string later = duckLater.Length > 0 ? ", { \"frame\": 3, \"do\": \"player\", \"set\": { \"ducking\": true } }" : "";
        var lines = Maps.Play(E("ElreVik/DashUncrouchController", 1, attrs),
            extra: $"\"player\": {{ \"ducking\": true {player} }}, \"script\": [ {{ {Dash(2, dir)} }}{later}, {{ {Print(5)} }} ]", frames: 5);
        Assert.Contains($"ducking={ducking}", lines.Last("player"));
    }

    /// <summary>
    /// X is the negated pre-bounce x speed times slider m, which Rebound sets to 2. Y is -300 while
    /// flag hi is set, as it is in Rebound. DashRefill 2 refills the dashes to at least 2.
    /// </summary>
    const string Controller = "\"XSpeedNCalcExpression\": \"-x * Slider('m')\", \"YSpeedNCalcExpression\": \"if(Flag('hi'), -300, -100)\", \"DashRefill\": 2";
    const string Block = ", \"width\": 16, \"height\": 60";

    /// <summary>
    /// The second controller's x of 0 would zero the bounce if it applied; the expected -480 shows
    /// it does not. The rightward dash from x 50 at frame 2 hits the 16x60 block at x 80.
    /// </summary>
    static string Rebound(string controllerAttrs, string blockName = "dashBlock", string blockAttrs = "", string player = "\"dashes\": 1") =>
        Maps.Play(E("ElreVik/RelativeReboundController", 1, controllerAttrs) + "," + E("ElreVik/RelativeReboundController", 2, "\"XSpeedNCalcExpression\": \"0\"") + "," +
                  E(blockName, 3, blockAttrs, 80, Block),
            extra: $"\"session\": {{ \"sliders\": {{ \"m\": 2 }}, \"flags\": [\"hi\"] }}, \"player\": {{ \"x\": 50, {player} }}, " + Script(Dash(2, "1, 0"), Print(12), Print(12, "session")), frames: 12)
            .Aggregate((a, b) => a + "\n" + b);

    [Fact]
    public void RelativeReboundControllerComputesTheBounceFromTheSpeedBeforeIt() {
        string result = Rebound(Controller + ", \"RemoveDashCooldown\": true");
        // A 240 px/s dash gives -240 * 2 = -480. One dash spent and then a refill to 2 gives
        // dashes=2.
        Assert.Contains("speed=(-480,-300) dashes=2", result);
        Assert.Contains("audio event:/game/general/wall_break_stone", result);
    }

    [Fact]
    public void ReboundRulesForceDashCountAndFallBackOnBrokenFormulas() {
        // From 4 dashes the dash leaves 3, above the refill, so 3 stays. ForceDashCount sets
        // exactly 1. Both broken formulas end in (-120, -120).
        Assert.Contains("dashes=3", Rebound(Controller, player: "\"dashes\": 4"));
        Assert.Contains("dashes=1", Rebound("\"DashRefill\": 1, \"ForceDashCount\": true", player: "\"dashes\": 4"));
        Assert.Contains("speed=(-120,-120)", Rebound("\"XSpeedNCalcExpression\": \"x +\", \"YSpeedNCalcExpression\": \"Nope()\""));
    }

    [Fact]
    public void OverrideDashBlockAppliesItsOwnReboundOnceAndSetsBreakFlagsAndCounters() {
        string result = Rebound(Controller, "ElreVik/RROverrideDashBlock",
            "\"XSpeedNCalcExpression\": \"x\", \"DashRefill\": 0, \"setBreakFlags\": \"broke, !hi, ~t\", \"BreakCounterOperations\": \"breaks += 2\"");
        // The block's x formula keeps 240, and DashRefill 0 leaves the spent dash at 0. Flags gain
        // broke and t and lose hi; the counter goes from 0 to 2.
        Assert.Contains("speed=(240,-120) dashes=0", result);
        Assert.Contains("flags=[broke,t] levelFlags=[a-00] counters=[breaks=2]", result);
    }

    [Fact]
    public void DestroyAttachedTakesTheSpikesOnTheBrokenBlockWithIt() {
        string Pair(int id, int x, bool destroy) => E("ElreVik/RROverrideDashBlock", id, $"\"DestroyAttached\": {destroy.ToString().ToLower()}", x, Block) + "," +
            E("ElreVik/InvisibleSpikesUp", id + 1, "", x, ", \"width\": 16");
        // The player breaks the first block with a dash at frame 2, is moved to (180, 100) with a
        // dash at frame 14, and breaks the second at frame 17. Only spikes #4, on the block with
        // DestroyAttached false, must remain.
        var lines = Maps.Play(Pair(1, 80, true) + "," + Pair(3, 200, false), extra: "\"player\": { \"x\": 50, \"dashes\": 1 }, " +
            Script(Dash(2, "1, 0"), "\"frame\": 14, \"do\": \"player\", \"set\": { \"x\": 180, \"y\": 100, \"dashes\": 1 }", Dash(17, "1, 0"),
                "\"frame\": 30, \"do\": \"print\", \"what\": [\"ElreVik/RROverrideDashBlock\", \"ElreVik/InvisibleSpikesUp\"]"), frames: 30);
        Assert.Contains("ElreVik/RROverrideDashBlock none", lines);
        Assert.Equal(["ElreVik/InvisibleSpikesUp#4"], lines.Where(l => l.StartsWith("ElreVik/InvisibleSpikesUp")).Select(l => l.Split(' ')[0]));
    }

    /// <summary>
    /// The empty x formula uses the controller's -240 * 2 = -480, while the block's own y of -200
    /// still applies.
    /// </summary>
    [Fact]
    public void ABlankOverrideFormulaFallsBackToTheControllers() =>
        Assert.Contains("speed=(-480,-200)", Rebound(Controller, "ElreVik/RROverrideDashBlock", "\"XSpeedNCalcExpression\": \"\", \"YSpeedNCalcExpression\": \"-200\""));
}
