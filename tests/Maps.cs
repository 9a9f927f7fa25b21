using System.Collections.Generic;
using System.Linq;
using Elrevik.Game;
using Xunit;

// The game's state is static (one engine, one scene), so maps are played one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elrevik.Tests;

/// <summary>Plays small maps through the game host's own loader.</summary>
static class Maps {
    /// <summary>A one-room map (a-00 at 0,0, spawn 20,100) with the given entities and triggers, played for
    /// `frames` frames; `extra` adds top-level members (session, player, script...).</summary>
    public static List<string> Play(string entities = "", string triggers = "", string extra = "", int frames = 60) =>
        MapRunner.Run($$"""
        { {{extra}}{{(extra.Length > 0 ? "," : "")}}
          "rooms": [ { "name": "a-00", "x": 0, "y": 0, "width": 320, "height": 184, "spawn": [20, 100],
                       "entities": [ {{entities}} ], "triggers": [ {{triggers}} ] } ],
          "frames": {{frames}} }
        """);

    /// <summary>The last line printed that starts with `prefix`.</summary>
    public static string Last(this List<string> lines, string prefix) => lines.Last(l => l.StartsWith(prefix));
}
