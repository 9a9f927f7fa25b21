/*
 * Places session-value triggers on the walk path and reads the session state printed at frame 60:
 * formula writes, simple rule lists, level-flag conversion, core mode and uncrouching. Trigger
 * builds a 16×32 trigger at y=80, and Session plays a map with the walking player, the print at
 * frame 60 and any extra session JSON, then returns the last session line. Expected values are
 * traced from the 2 px per frame walk and the frames spent inside each trigger.
 */
using Xunit;

namespace Elrevik.Tests;

public class SessionValuesTests {
    /// <summary>
    /// 120 px/s is 2 px per frame.
    /// </summary>
    const string Walk = "\"player\": { \"speed\": [120, 0] }";
    const string PrintAtEnd = "\"script\": [ { \"frame\": 60, \"do\": \"print\", \"what\": [\"session\", \"player\"] } ]";

    static string Trigger(string name, int id, int x, string attrs) =>
        $$"""{ "name": "ElreVik/{{name}}", "id": {{id}}, "x": {{x}}, "y": 80, "width": 16, "height": 32, "attrs": { {{attrs}} } }""";

    /// <summary>
    /// The session fragment is joined with a comma only when non-empty, so the default call adds
    /// nothing.
    /// </summary>
    static string Session(string triggers, string session = "", string player = Walk) =>
        Maps.Play(triggers: triggers, extra: $"{player}, {PrintAtEnd}{(session.Length > 0 ? ", " + session : "")}").Last("session");

    [Fact]
    public void OperationsTriggerWritesCounterSliderAndFlagFromSessionFormulas() {
        // Trigger #1 computes 2×10 + 100 (door is set) + 1000 (level flag a-01 is set) = 1120.
        string session = Session(
            Trigger("SessionValuesOperationsTrigger", 1, 40, "\"counter\": \"total\", \"expression\": \"Counter('coins') * 10 + if(Flag('door'), 100, 0) + if(LevelFlag('a-01'), 1000, 0)\"") + "," +
            Trigger("SessionValuesOperationsTrigger", 2, 60, "\"Mode\": \"Slider\", \"counter\": \"half\", \"expression\": \"Slider('s') / 2\"") + "," +
            Trigger("SessionValuesOperationsTrigger", 3, 80, "\"Mode\": \"Flag\", \"counter\": \"rich\", \"expression\": \"Counter('coins') > 1\""),
            "\"session\": { \"flags\": [\"door\"], \"levelFlags\": [\"a-01\"], \"counters\": { \"coins\": 2 }, \"sliders\": { \"s\": 3 } }");
        Assert.Contains("total=1120", session);
        // Slider 's' 3 divided by 2 gives 1.5.
        Assert.Contains("half=1.5", session);
        // Counter 'coins' 2 > 1 is true, which sets the flag 'rich' next to the existing 'door'.
        Assert.Contains("flags=[door,rich]", session);
    }

    [Fact]
    public void OperationsTriggerTimingAndFailure() {
        // Builds the attributes for a trigger that adds 1 to its own counter each time it runs.
        string inc(string name) => $"\"counter\": \"{name}\", \"expression\": \"Counter('{name}') + 1\"";
        string session = Session(
            Trigger("SessionValuesOperationsTrigger", 1, 40, inc("once")) + "," +
            Trigger("SessionValuesOperationsTrigger", 2, 60, inc("stay") + ", \"onlyOnEnter\": false") + "," +
            Trigger("SessionValuesOperationsTrigger", 3, 300, inc("ctrl") + ", \"ControllerMode\": true") + "," +
            Trigger("SessionValuesOperationsTrigger", 4, 80, inc("gone") + ", \"onlyOnEnter\": false, \"removeAfterFirstEnter\": true") + "," +
            Trigger("SessionValuesOperationsTrigger", 5, 100, "\"counter\": \"broken\", \"expression\": \"Nope(1)\"") + "," +
            Trigger("SessionValuesOperationsTrigger", 6, 100, "\"Mode\": \"Flag\", \"counter\": \"door\", \"expression\": \"1 +\""),
            "\"session\": { \"flags\": [\"door\"], \"counters\": { \"broken\": 7 } }");
        // 120 px/s crosses a 16 px trigger (plus the player's 8 px width) in 11 frames.
        Assert.Contains("once=1", session);
        // onlyOnEnter false runs every frame inside, 11 times here.
        Assert.Contains("stay=11", session);
        // ControllerMode runs every frame although the trigger at x=300 is never reached, 59 times
        // by frame 60.
        Assert.Contains("ctrl=59", session);
        // removeAfterFirstEnter ends the trigger after its first run, despite onlyOnEnter false.
        Assert.Contains("gone=1", session);
        // An unknown function writes 0, replacing the starting 7.
        Assert.Contains("broken=0", session);
        // An incomplete expression in Flag mode clears the flag 'door'.
        Assert.Contains("flags=[]", session);
    }

    [Fact]
    public void SimpleTriggerAppliesRulesInOrderAndSkipsMalformedOnes() {
        // Rules run left to right and malformed ones are skipped: a=1 then a+=2 is 3; b-=3 from 0
        // is -3; "c = x", "2d = 1" and "e + = 1" are dropped.
        string session = Session(
            Trigger("SimpleSessionValuesTrigger", 1, 40, "\"counters\": \"a = 1, a += 2, b -= 3, c = x, 2d = 1, e + = 1\", \"sliders\": \"s *= 4, s /= 2, t = 1.5e1, u = -\", \"flags\": \"x, !door, ~z, ~door2, !!w, a b\"") + "," +
            Trigger("SimpleSessionValuesTrigger", 2, 60, "\"counters\": \"n += 1\", \"onlyOnEnter\": false"),
            "\"session\": { \"flags\": [\"door\", \"door2\"], \"sliders\": { \"s\": 1.5 } }");
        // x is set, !door clears door, ~z turns the absent z on and ~door2 turns the present door2
        // off; "!!w" and "a b" are dropped.
        Assert.Contains("flags=[x,z]", session);
        // n is incremented on each of the 11 frames inside trigger #2.
        Assert.Contains("counters=[a=3,b=-3,n=11]", session);
        // s: 1.5×4=6, then /2=3; t: 1.5e1=15; "u = -" is dropped.
        Assert.Contains("sliders=[s=3,t=15]", session);
    }

    [Fact]
    public void LevelFlagConverterCountsVisitedRooms() {
        // #1 runs on entry and finds the current room a-00 and b-00 visited, 2 of the 3 listed,
        // meeting numberOfRooms 2; #2 runs at load, turns the visited a-00 into a flag, and leaves
        // 'all' unset since c-00 is unvisited.
        string session = Session(
            Trigger("LevelFlagConverter", 1, 40, "\"levelFlags\": \"a-00, b-00, c-00\", \"resultCounter\": \"seen\", \"resultFlag\": \"two\", \"numberOfRooms\": 2, \"runOnRoomLoad\": false") + "," +
            Trigger("LevelFlagConverter", 2, 300, "\"levelFlags\": \"a-00,c-00\", \"resultFlag\": \"all\", \"convertAllToFlags\": true, \"runOncePerSession\": true"),
            "\"session\": { \"levelFlags\": [\"b-00\"] }");
        Assert.Contains("counters=[seen=2]", session);
        Assert.Contains("flags=[a-00,two]", session);
        // runOncePerSession records #2 under room a-00 in doNotLoad.
        Assert.Contains("doNotLoad=[a-00:2]", session);
    }

    [Fact]
    public void LevelFlagConverterWithNothingToReadTakesItselfOut() {
        // One list is empty and the other only a space; neither writes its counter and both
        // triggers leave the room.
        var lines = Maps.Play(triggers: Trigger("LevelFlagConverter", 1, 40, "\"levelFlags\": \"\", \"resultCounter\": \"a\"") + "," +
            Trigger("LevelFlagConverter", 2, 40, "\"levelFlags\": \" \", \"resultCounter\": \"b\", \"runOnRoomLoad\": false"),
            extra: $"{Walk}, \"script\": [ {{ \"frame\": 60, \"do\": \"print\", \"what\": [\"session\", \"ElreVik/LevelFlagConverter\"] }} ]");
        Assert.Contains("counters=[]", lines.Last("session"));
        Assert.Contains("ElreVik/LevelFlagConverter none", lines);
    }

    [Fact]
    public void EnsureCoreModeSwitchesOnlyFromTheStartingMode() {
        string trigger = Trigger("EnsureCoreMode", 1, 40, "\"StartingMode\": \"Hot\", \"ResultingMode\": \"Cold\"");
        // The session starts Hot, so the trigger switches it to Cold.
        Assert.Contains("coreMode=Cold", Session(trigger, "\"session\": { \"coreMode\": \"Hot\" }"));
        // With no core mode set, the mode stays None.
        Assert.Contains("coreMode=None", Session(trigger));
    }

    [Fact]
    public void UncrouchTriggerStandsTheDuckingPlayerUp() {
        // The player fragment is spliced after "ducking": true, so a non-empty value must begin
        // with a comma.
        string Player(string attrs, string player) => Maps.Play(triggers: Trigger("UncrouchPlayerTrigger", 1, 40, attrs),
            extra: $"\"player\": {{ \"speed\": [120, 0], \"ducking\": true {player} }}, {PrintAtEnd}").Last("player");
        // A plain trigger stands the ducking player up.
        Assert.Contains("ducking=False", Player("\"onlyOnEnter\": true", ""));
        // onlyIfDashAttacking leaves a player who is not dash attacking crouched.
        Assert.Contains("ducking=True", Player("\"onlyIfDashAttacking\": true", ""));
        // A running dash-attack timer lets the same trigger stand the player up.
        Assert.Contains("ducking=False", Player("\"onlyIfDashAttacking\": true", ", \"dashAttackTimer\": 5"));
    }
}
