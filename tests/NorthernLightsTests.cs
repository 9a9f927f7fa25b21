using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Elrevik.Tests;

public class NorthernLightsTests {
    const string Id = "ElreVik/CustomNorthernLights";

    /// <summary>Plays a map with the backdrop (given attributes) for `frames` frames, printing the draw
    /// counts and the backdrop at each of `printAt`.</summary>
    static List<string> Play(string attrs, int frames = 2, params int[] printAt) {
        string prints = string.Join(",", (printAt.Length > 0 ? printAt : new[] { frames })
            .Select(f => $$"""{ "frame": {{f}}, "do": "print", "what": ["draw", "{{Id}}"] }"""));
        return Maps.Play(frames: frames, extra:
            $$"""
            "backdrops": [ { "name": "{{Id}}", "attrs": { {{attrs}} } } ], "script": [ {{prints}} ]
            """);
    }

    static string Backdrop(string attrs) => Play(attrs).Last(Id);

    /// <summary>The per-strand settings entries, in order.</summary>
    static string[] Settings(string line) =>
        Regex.Matches(line, @"\{XMin=[^{}]*?Colors=(null|\[[^\]]*\])\}").Select(m => m.Value).ToArray();

    const string AllNull = "{XMin=null XMax=null YMin=null YMax=null HeightMin=null HeightMax=null DurationMin=null DurationMax=null " +
        "ThinnessMin=null ThinnessMax=null XSpreadMin=null XSpreadMax=null YSpreadMin=null YSpreadMax=null MaxYMovement=null " +
        "NodeCountMin=null NodeCountMax=null Colors=null}";

    [Fact]
    public void MapDrawsTwoStrandsGradientAndParticlesEachFrame() {
        const string attrs = "\"strands\": \"default;default\", \"nodeCountRange\": \"10..10\", \"particleCount\": 7";
        int strandVertices = 2 * (10 - 1) * 6;
        List<string> lines = Play(attrs, 60, 2, 3);
        List<string> draws = lines.Where(l => l.StartsWith("draw")).ToList();
        Assert.Equal($"draw batches=1 blurs=1 clears=1 rects=7 renderTargetsCreated=1 targetDraws=1 vertices={strandVertices}", draws[0]);
        Assert.Equal($"draw batches=1 blurs=1 clears=1 rects=7 targetDraws=1 vertices={strandVertices}", draws[1]);
        // The level's end frees the buffer.
        Assert.Equal("frame 61: render target northern-lights disposed", lines.Last());

        // A gradient replaces the clear and adds its two triangles.
        Assert.Equal($"draw batches=1 blurs=1 rects=7 renderTargetsCreated=1 targetDraws=1 vertices={strandVertices + 6}",
            Play(attrs + ", \"displayBackground\": true").Last("draw"));
        // A strand whose node count range allows no node draws nothing.
        Assert.EndsWith($"vertices={(10 - 1) * 6}", Play("\"strands\": \"default; nodeCount=0..0\", \"nodeCountRange\": \"10..10\"").Last("draw"));
    }

    [Fact]
    public void StrandSettingsOverrideGlobalsAndSkipWhatDoesNotParse() {
        List<string> lines = Play("\"nodeCountRange\": \"10..10\", \"strands\": \"" +
            "Y=100..110 | heightRange=20..20 | colors=#ff0000, 00ff00x | NodeCount=12..12 | ymovement=7 | thinness=10..20 | duration=5..1; " +
            "x=oops | y=1..2..3 | colors=zz,12345,zzzzzz | nodecount=a..b | bogus | =5 | height; default\"");
        string line = lines.Last(Id);
        string[] settings = Settings(line);
        Assert.Equal(3, settings.Length);
        Assert.Equal("{XMin=null XMax=null YMin=100 YMax=110 HeightMin=20 HeightMax=20 DurationMin=1 DurationMax=5 ThinnessMin=0.1 " +
            "ThinnessMax=0.2 XSpreadMin=null XSpreadMax=null YSpreadMin=null YSpreadMax=null MaxYMovement=7 NodeCountMin=12 " +
            "NodeCountMax=12 Colors=[#FF0000]}", settings[0]);
        Assert.Equal(AllNull, settings[1]);
        Assert.Equal(AllNull, settings[2]);

        // The longest strand sizes the vertex buffer; each strand draws only its own node pairs.
        Assert.Contains($"verts=[{3 * 11 * 6} items]", line);
        Assert.Contains($"vertices={(11 + 9 + 9) * 6}", lines.Last("draw"));

        // The first strand is built from its own settings: red nodes of height 20 starting at y 100..110.
        string strand = Regex.Match(line, @"strands=\[\{Nodes=\[(.*?)\] Duration=(\S+) Percent=\S+ Alpha=\S+ MaxYMovement=[^}]+\}").Value;
        MatchCollection nodes = Regex.Matches(strand, @"\{Position=\(([-\d.]+),([-\d.]+)\) TextureOffset=\S+ Height=(\S+) .*? Color=(#\w+)\}");
        Assert.Equal(12, nodes.Count);
        Assert.All(nodes, n => Assert.Equal(("20", "#FF0000"), (n.Groups[3].Value, n.Groups[4].Value)));
        Assert.InRange(float.Parse(nodes[0].Groups[2].Value, CultureInfo.InvariantCulture), 100f, 110f);
        Assert.EndsWith("MaxYMovement=7}", strand);
        float duration = float.Parse(Regex.Match(strand, @"Duration=(\S+)").Groups[1].Value, CultureInfo.InvariantCulture);
        Assert.InRange(duration, 1f, 5f);
    }

    [Fact]
    public void BlankStrandTextGivesDefaultStrands() {
        // Empty text takes the three-strand default; definitions that are all blank give three all-global strands.
        string[] fromEmpty = Settings(Backdrop("\"strands\": \"\""));
        Assert.Equal(3, fromEmpty.Length);
        Assert.Contains("YMin=150 YMax=180 HeightMin=30 HeightMax=55", fromEmpty[2]);
        Assert.Equal(new[] { AllNull, AllNull, AllNull }, Settings(Backdrop("\"strands\": \" ; ;\"")));
    }

    [Fact]
    public void MalformedTextFallsBackToEachParsersOwnDefaults() {
        List<string> lines = Play("\"yRange\": \"oops\", \"xStartRange\": \"5\", \"heightRange\": \"1..2..3\", \"strandDuration\": \"a..b\", " +
            "\"nodeCountRange\": \"2.5..4\", \"nodeThinnessRange\": \"\", \"nodeXSpread\": \"x..1\", \"nodeYSpread\": \"1..y\", " +
            "\"colors\": \"nothex, #12345, zzzzzz\", \"gradientColors\": \"ff0000\", \"particleCount\": -5");
        string line = lines.Last(Id);
        // yRange falls back to 40..180, not to the attribute default 40..90.
        Assert.Contains("globalXMin=-40 globalXMax=60 globalYMin=40 globalYMax=180 globalHeightMin=10 globalHeightMax=80 " +
            "minDuration=12 maxDuration=32 gradientTop=#020825 gradientBottom=#170C2F displayBackground=False " +
            "nodeThinnessMin=0.02 nodeThinnessMax=0.2 nodeXSpreadMin=4 nodeXSpreadMax=20 nodeYSpreadMin=-15 nodeYSpreadMax=15 " +
            "maxYMovement=3 nodeCountMin=40 nodeCountMax=40 colors=[#2DE079,#62F4F6,#45BC2E,#3856F0]", line);
        // A negative particle count draws none.
        Assert.Contains("particles=[]", line);
        Assert.DoesNotContain("rects=", lines.Last("draw"));
        // A gradient pair with a colour of the wrong length keeps both defaults.
        Assert.Contains("gradientTop=#020825 gradientBottom=#170C2F", Backdrop("\"gradientColors\": \"#ff0000, 00ff0\""));
    }

    [Fact]
    public void WellFormedTextIsReadSwappedAndScaled() {
        string line = Backdrop("\"xStartRange\": \"90..-10\", \"nodeCountRange\": \" 3 .. 1 \", \"nodeThinnessRange\": \"4..40\", " +
            "\"strandDuration\": \"1.5e1..2\", \"maxYMovement\": 0.5, \"colors\": \"#ABCDEF, 123456\", " +
            "\"gradientColors\": \"#ff0000, 00ff00\", \"spritePath\": \"aurora\", \"particleCount\": 3");
        Assert.Contains("spritePath=aurora globalXMin=-10 globalXMax=90", line);
        Assert.Contains("minDuration=2 maxDuration=15 gradientTop=#FF0000 gradientBottom=#00FF00", line);
        Assert.Contains("nodeThinnessMin=0.04 nodeThinnessMax=0.4", line);
        Assert.Contains("maxYMovement=0.5 nodeCountMin=1 nodeCountMax=3 colors=[#ABCDEF,#123456]", line);
        Assert.Contains($"verts=[{3 * 2 * 6} items]", line);
        // Particles take their colours from the parsed list.
        Assert.All(Regex.Matches(line, @"Speed=\d+ Color=(#\w+)"), m => Assert.Contains(m.Groups[1].Value, new[] { "#ABCDEF", "#123456" }));
    }

    [Fact]
    public void StrandsFadeInLiveTheirDurationFadeOutAndRestart() {
        const int frames = 200;
        List<(float Percent, float Alpha)> states = Play("\"strands\": \"duration=1..1\", \"nodeCountRange\": \"2..2\", \"particleCount\": 0",
                frames, Enumerable.Range(1, frames).ToArray())
            .Where(l => l.StartsWith(Id))
            .Select(l => Regex.Match(l, @"Duration=1 Percent=(\S+) Alpha=(\S+) "))
            .Select(m => (float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)))
            .ToList();
        Assert.Equal(frames, states.Count);
        // Print k shows the state after k - 1 frames: a new strand fades in at one unit per second.
        Assert.Equal(0f, states[0].Alpha);
        Assert.Equal(0.017f, states[1].Alpha);
        int restart = states.FindIndex(1, s => s == (0f, 0f));
        Assert.InRange(restart, 2, frames - 31);
        // Past its duration it faded out, and only then restarted.
        Assert.True(states[restart - 1].Percent >= 1f);
        Assert.InRange(states[restart - 1].Alpha, 0f, 0.017f);
        Assert.True(states[restart - 10].Alpha > states[restart - 1].Alpha);
        // The restarted strand fades in again: half a second later it is half through and half shown.
        Assert.Equal((0.5f, 0.5f), states[restart + 30]);
    }
}
