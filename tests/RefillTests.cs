/*
 * Walks the player into refill entities through Maps.Play and checks printed state for dashes,
 * stamina, freezes, jump buffering, respawn and lift boosts. E builds an entity at y=92 by default
 * with an optional size fragment, and Script turns (frame, action) pairs into the script array,
 * with Print and PressJump supplying the action bodies. Several tests wrap a single Maps.Play call
 * in a local helper and vary only the attributes, so each assertion compares one attribute change
 * against one printed line.
 */
using System.Linq;
using Xunit;

namespace Elrevik.Tests;

public class RefillTests {
    /// <summary>
    /// size is spliced after the y value as raw JSON, so it must begin with a comma, e.g. ",
    /// \"width\": 8, \"height\": 80".
    /// </summary>
    static string E(string name, int id, int x, string attrs, int y = 92, string size = "") =>
        $$"""{ "name": "ElreVik/{{name}}", "id": {{id}}, "x": {{x}}, "y": {{y}}{{size}}, "attrs": { {{attrs}} } }""";

    /// <summary>
    /// Script((30, Print("player"))) gives "script": [{ "frame": 30, "do": "print", "what":
    /// ["player"] }].
    /// </summary>
    static string Script(params (int Frame, string Action)[] steps) =>
        "\"script\": [" + string.Join(",", steps.Select(s => $"{{ \"frame\": {s.Frame}, {s.Action} }}")) + "]";

    static string Print(params string[] what) => "\"do\": \"print\", \"what\": [" + string.Join(",", what.Select(w => $"\"{w}\"")) + "]";
    /// <summary>
    /// A button press step, used to fill the jump buffer just before a refill's freeze.
    /// </summary>
    const string PressJump = "\"do\": \"press\", \"button\": \"Jump\"";

    [Fact]
    public void BufferRefillGrantsDashesAndStaminaFreezesAndRespawns() {
        // At 120 px/s (2 px per frame) the player reaches refill #1 at x=60 around frame 16 and #2
        // at x=160 later; prints at frames 30 and 120.
        var lines = Maps.Play(
            E("BufferRefill", 1, 60, "\"DashRefill\": 2, \"StaminaRefill\": 30, \"RespawnTime\": 0.5, \"FreezeFrames\": 6") + "," +
            E("BufferRefill", 2, 160, "\"DashRefill\": 3, \"RespawnTime\": -1"),
            extra: "\"player\": { \"speed\": [120, 0], \"dashes\": 0, \"stamina\": 90 }, " +
                   Script((30, Print("player", "ElreVik/BufferRefill")), (120, Print("player", "ElreVik/BufferRefill"))), frames: 120);
        // Six freeze frames at 60 frames per second is 0.1 s.
        Assert.Contains("frame 16: freeze 0.1", lines);
        // Dashes go from 0 to 2 and stamina from 90 to 90+30=110.
        Assert.Contains("dashes=2 stamina=110", lines.First(l => l.StartsWith("player")));
        // The line right after the first player print is refill #1, used and not yet back, so its
        // collider is off.
        Assert.Contains("ElreVik/BufferRefill#1 pos=(60,92) active=True collidable=False", lines[lines.FindIndex(l => l.StartsWith("player")) + 1]);
        // After 0.5 s the used refill returns, which plays this sound.
        Assert.Contains(lines, l => l.EndsWith("diamond_return"));
        Assert.Contains("dashes=3", lines.Last("player"));
        Assert.Contains("ElreVik/BufferRefill#1 pos=(60,92) active=True collidable=True", lines.Last("ElreVik/BufferRefill"));
        // With RespawnTime -1, refill #2 is absent from every line after the last player print.
        Assert.DoesNotContain(lines.Skip(lines.LastIndexOf(lines.Last("player"))), l => l.StartsWith("ElreVik/BufferRefill#2"));
    }

    [Fact]
    public void BufferRefillRefusesFullPlayersNeverLowersDashesAndUsesItsHitbox() {
        // Runs one refill against one player setup and returns the player's last printout at frame
        // 60.
        string Player(string refill, string player) => Maps.Play(E("BufferRefill", 1, 60, refill),
            extra: $"\"player\": {{ \"speed\": [120, 0], {player} }}, " + Script((60, Print("player")))).Last("player");
        // With one dash and 60 stamina the player is left unchanged by this refill.
        Assert.Contains("dashes=1 stamina=60", Player("\"DashRefill\": 2, \"StaminaRefill\": 10, \"MaxStaminaCollect\": 50", "\"dashes\": 1, \"stamina\": 60"));
        // With no dashes the same refill is taken: dashes become 2 and stamina 60+10=70.
        Assert.Contains("dashes=2 stamina=70", Player("\"DashRefill\": 2, \"StaminaRefill\": 10, \"MaxStaminaCollect\": 50", "\"dashes\": 0, \"stamina\": 60"));
        // A player already holding 3 dashes keeps 3 from a 1-dash refill.
        Assert.Contains("dashes=3", Player("\"DashRefill\": 1", "\"dashes\": 3"));
        // The rectangle hitbox shifted 60 px up is never touched, so no dash is given.
        Assert.Contains("dashes=0", Player("\"DashRefill\": 1, \"Hitbox\": \"R,4,4,0,-60\"", "\"dashes\": 0"));
        // This circle hitbox is touched and gives the dash.
        Assert.Contains("dashes=1", Player("\"DashRefill\": 1, \"Hitbox\": \"C,4,40,0\"", "\"dashes\": 0"));
    }

    [Theory]
    [InlineData(true, "Jump=0.063")]
    [InlineData(false, "Jump=0 ")]
    public void ExtendBufferKeepsAJumpPressedBeforeTheTouchThroughTheFreeze(bool extend, string buffer) {
        // The jump is pressed at frame 15, just before the touch; the 12-frame freeze then runs,
        // and the buffer is printed at frame 29.
        var lines = Maps.Play(E("BufferRefill", 1, 60, $"\"FreezeFrames\": 12, \"ExtendBuffer\": {extend.ToString().ToLower()}"),
            extra: "\"player\": { \"speed\": [120, 0] }, " + Script((15, PressJump), (29, Print("input"))));
        // The appended space lets "Jump=0 " match only a buffer of exactly 0 at the end of the
        // line, not 0.063.
        Assert.Contains(buffer, lines.Last("input") + " ");
    }

    /// <summary>
    /// A second refill, never touched, must not change the buffering of the one that is touched.
    /// </summary>
    [Fact]
    public void ExtendBufferHoldsThroughTheFreezeWhateverOtherRefillsTheRoomHolds() =>
        Assert.Contains("Jump=0.063", Maps.Play(E("BufferRefill", 1, 60, "\"FreezeFrames\": 12") + "," + E("BufferRefill", 2, 250, "", 40),
            extra: "\"player\": { \"speed\": [120, 0] }, " + Script((15, PressJump), (29, Print("input")))).Last("input"));

    [Fact]
    public void BufferRetainingFreezeFramesKeepsPressesThroughAnyFreezeWhileEnabled() {
        // Refill #3 supplies the freeze; controller #2 has no attributes, so the results follow
        // controller #1's settings.
        string Input(string attrs, string session = "") => Maps.Play(
            E("BufferRetainingFreezeFrames", 1, 0, attrs) + "," + E("BufferRetainingFreezeFrames", 2, 0, "") + "," +
            E("LiftboostRefill", 3, 60, "\"FreezeFrames\": 12"),
            extra: $"\"player\": {{ \"speed\": [120, 0] }}, {session}" + Script((15, PressJump), (29, Print("input", "ElreVik/BufferRetainingFreezeFrames")))).Last("input");
        // Enable without a flag keeps the buffer through the freeze.
        Assert.Contains("Jump=0.063", Input("\"Enable\": true"));
        Assert.Contains("Jump=0 ", Input("\"Enable\": false"));
        // Once a Flag is given, it decides and Enable does not: an unset flag drops the buffer
        // even with Enable true.
        Assert.Contains("Jump=0 ", Input("\"Enable\": true, \"Flag\": \"keep\""));
        // A set flag keeps the buffer even with Enable false.
        Assert.Contains("Jump=0.063", Input("\"Enable\": false, \"Flag\": \"keep\"", "\"session\": { \"flags\": [\"keep\"] }, "));
    }

    [Fact]
    public void ARespawnTimeOfZeroBringsEachRefillBackAtOnce() {
        // At 300 px/s (5 px per frame) the player crosses all three refills well before frame 90.
        var lines = Maps.Play(E("LiftboostRefill", 1, 60, "\"RespawnTime\": 0") + "," + E("BufferRefill", 2, 120, "\"RespawnTime\": 0") + "," +
            E("LiftboostRefillWall", 3, 180, "\"RespawnTime\": 0", 60, ", \"width\": 8, \"height\": 80"),
            extra: "\"player\": { \"speed\": [300, 0] }, " + Script((90, Print("ElreVik/LiftboostRefill", "ElreVik/BufferRefill", "ElreVik/LiftboostRefillWall"))), frames: 90);
        // With RespawnTime 0, each of the three is collidable again by the frame-90 print.
        Assert.All(new[] { "ElreVik/LiftboostRefill#1", "ElreVik/BufferRefill#2", "ElreVik/LiftboostRefillWall#3" },
            id => Assert.Contains("collidable=True", lines.Last(id)));
    }

    [Fact]
    public void LiftboostRefillSetsTheLiftSpeedRedirectedAgainstTheMotion() {
        // The player starts at x=60 on the refill and is printed at frame 8, after the touch.
        string Player(string refill, string player) => Maps.Play(E("LiftboostRefill", 1, 60, refill + "\"LiftboostTimer\": 0.5, \"DashRefill\": 1"),
            extra: $"\"player\": {{ \"x\": 60, {player} }}, " + Script((8, Print("player")))).Last("player");
        Assert.Contains("dashes=1", Player("", "\"dashes\": 0"));
        // A leftward speed flips the X part against the motion: (200,-50) becomes (-200,-50).
        Assert.Contains("liftSpeed=(-200,-50) liftBoost=(-200,-50)", Player("\"XSpeed\": 200, \"YSpeed\": -50,", "\"speed\": [-1, 0]"));
        // RedirectX false keeps the X part as given.
        Assert.Contains("liftSpeed=(200,-50)", Player("\"XSpeed\": 200, \"YSpeed\": -50, \"RedirectX\": false,", "\"speed\": [-1, 0]"));
        // Left input alone also flips it.
        Assert.Contains("liftSpeed=(-200,-50)", Player("\"XSpeed\": 200, \"YSpeed\": -50,", "\"moveX\": -1"));
        // Facing left also flips it.
        Assert.Contains("liftSpeed=(-200,-50)", Player("\"XSpeed\": 200, \"YSpeed\": -50,", "\"facing\": \"Left\""));
    }

    [Theory]
    [InlineData("\"FieldMode\": true", "collidable=True")]
    [InlineData("\"FieldMode\": false", "collidable=False")]
    public void LiftboostRefillWallBoostsOverItsAreaAndFieldModeKeepsItActive(string mode, string state) {
        // The 16×80 wall at x=50, y=40 spans the player's path, so the boost applies while
        // crossing it.
        var lines = Maps.Play(E("LiftboostRefillWall", 1, 50, "\"XSpeed\": 150, \"YSpeed\": -20, \"LiftboostTimer\": 0.5, " + mode, 40, ", \"width\": 16, \"height\": 80"),
            extra: "\"player\": { \"speed\": [120, 0] }, " + Script((20, Print("player", "ElreVik/LiftboostRefillWall"))));
        Assert.Contains("liftSpeed=(150,-20)", lines.Last("player"));
        // FieldMode keeps the wall collidable after use; without it the wall is used up.
        Assert.Contains(state, lines.Last("ElreVik/LiftboostRefillWall"));
    }

    [Fact]
    public void AOneUseWallThatIsGoneLeavesTheRedirectToTheOtherWalls() {
        // By frame 69 the player is at x=156, past both walls; it then stops and holds left, with
        // the print at frame 71.
        var lines = Maps.Play(E("LiftboostRefillWall", 1, 50, "\"RespawnTime\": -1, \"LiftboostTimer\": 0.1", 80, ", \"width\": 8, \"height\": 40") + "," +
            E("LiftboostRefillWall", 2, 150, "\"XSpeed\": 130, \"YSpeed\": -60, \"LiftboostTimer\": 0.5", 80, ", \"width\": 8, \"height\": 40"),
            extra: "\"player\": { \"speed\": [120, 0] }, " + Script((69, "\"do\": \"player\", \"set\": { \"speed\": [0, 0], \"moveX\": -1 }"), (71, Print("player"))), frames: 71);
        // The redirect against the left input comes from wall #2's speeds, since one-use wall #1
        // is already gone.
        Assert.Contains("liftSpeed=(130,-60) liftBoost=(-130,-60)", lines.Last("player"));
    }

    [Fact]
    public void ADeathInsideTheRedirectWindowDoesNotLeaveItOpen() {
        // Refill #1 at x=60 opens a redirect window, then the kill trigger at x=70 ends the
        // player; at frame 100 the player is placed above refill #2 and moving left.
        var lines = Maps.Play(E("LiftboostRefill", 1, 60, "\"LiftboostTimer\": 0.5") + "," +
            E("LiftboostRefill", 2, 150, "\"RedirectX\": false, \"XSpeed\": 90, \"YSpeed\": -30, \"LiftboostTimer\": 0.5", 40),
            "{ \"name\": \"ElreVik/KillPlayerTrigger\", \"id\": 3, \"x\": 70, \"y\": 80, \"width\": 16, \"height\": 40 }",
            "\"player\": { \"speed\": [120, 0] }, " + Script((100, "\"do\": \"player\", \"set\": { \"x\": 170, \"y\": 48, \"speed\": [-60, 0] }"), (112, Print("player"))), 112);
        // The leftward motion does not flip #2's boost, because #2 has RedirectX false and #1's
        // window closed with the death.
        Assert.Contains("liftSpeed=(90,-30) liftBoost=(90,-30)", lines.Last("player"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("LiftboostController")]
    [InlineData("LiftboostRefill")]
    [InlineData("LiftboostRefillWall")]
    public void LiftboostControllerFormulasReplaceTheBoostAndTheFirstControllerStays(string lastLevel) {
        // The level before held only this entity, so its end alone released the lift boost hook.
        if (lastLevel != "") Maps.Play(E(lastLevel, 9, 200, ""), frames: 1);
        // Two controllers are placed; only the first's formulas should apply.
        var lines = Maps.Play(
            E("LiftboostController", 1, 0, "\"LiftboostXNCalcExpression\": \"x * Slider('k')\", \"LiftboostYNCalcExpression\": \"if(Flag('f'), 1, y - 1)\"") + "," +
            E("LiftboostController", 2, 0, "\"LiftboostXNCalcExpression\": \"0\", \"LiftboostYNCalcExpression\": \"0\"") + "," +
            E("LiftboostRefill", 3, 60, "\"XSpeed\": 200, \"YSpeed\": -50, \"LiftboostTimer\": 0.5"),
            extra: "\"session\": { \"sliders\": { \"k\": 3 } }, \"player\": { \"x\": 60, \"speed\": [1, 0] }, " +
                   Script((8, Print("player", "ElreVik/LiftboostController"))));
        // X: 200×Slider('k')=200×3=600; Y: flag 'f' is unset, so y-1 = -50-1 = -51; liftSpeed
        // keeps the raw (200,-50).
        Assert.Contains("liftSpeed=(200,-50) liftBoost=(600,-51)", lines.Last("player"));
        // The second controller leaves the room, so a single controller line is printed.
        Assert.Single(lines, l => l.StartsWith("ElreVik/LiftboostController"));
    }
}
