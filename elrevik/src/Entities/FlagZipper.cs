/*
 * Runs a zip mover block whose trips are started by a session flag, or also by a riding player
 * when onlyOnFlag is off. The map-data constructor reads the settings and hands position, size,
 * node and theme to the second constructor. That constructor loads the sprites and swaps the base
 * coroutine for FlagSequence. Awake turns the comma-separated flag lists into dictionaries, and
 * FlagSequence writes them to the session at a trip's start, on arrival and after the return leg.
 * Added replaces the base path renderer with a nested subclass that draws an extra rope in
 * configurable colors over the base drawing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;
using Monocle;
using MonoMod.RuntimeDetour;
using System.Runtime.CompilerServices;

namespace Celeste.Mod.elrevik.Entities;

[CustomEntity("ElreVik/FlagZipper")]
[TrackedAs(typeof(ZipMover))]
public class FlagZipper : ZipMover {
    /// <summary>
    /// Trigger flag name, stored without any leading '!' from the map value.
    /// </summary>
    private string Zflag = "GC_zip";
    /// <summary>
    /// True when the map flag began with '!', so the block is triggered while the flag is off
    /// instead of on.
    /// </summary>
    private bool Inverted = false;
    /// <summary>
    /// Absolute values from map data. The outbound leg takes 0.5 s divided by speedMultiplier, and
    /// the return leg takes 2 s divided by returnSpeedMultiplier.
    /// </summary>
    private float speedMultiplier = 1.0f, returnSpeedMultiplier = 1.0f;
    /// <summary>
    /// With onlyOnFlag off, a riding player also starts the block. twoStepMode stops at each end
    /// until the next activation. requireReset makes each cycle wait until the trigger is cleared.
    /// </summary>
    private bool onlyOnFlag = true, twoStepMode = false, requireReset = false;
    private string easing = "SineIn";
    /// <summary>
    /// Filled in Awake from setStartFlags, and each key is set to its value when a trip begins. The
    /// target and return dictionaries below work the same way, on arrival and after the return leg.
    /// </summary>
    private Dictionary<string, bool> listStartFlags = new();
    private Dictionary<string, bool> listTargetFlags = new();
    private Dictionary<string, bool> listReturnFlags = new();
    private bool neverReactivate = false;
    /// <summary>
    /// Set after a cycle when neverReactivate is on, which holds FlagSequence in its first wait
    /// loop. Awake clears it again.
    /// </summary>
    private bool stopReactivation = false;
    /// <summary>
    /// Scales the 0.1 s wind-up before moving and the 0.5 s pauses at each end.
    /// </summary>
    private float waitTimeMultiplier = 1.0f;
    /// <summary>
    /// Lowercased theme string, which the path renderer uses to pick the cog texture.
    /// </summary>
    private string themeKey = "normal";
    private Color _ropeColor = Calc.HexToColor("663931");
    private Color _ropeLightColor = Calc.HexToColor("9b6157");

    /// <summary>
    /// A leading '!' on the flag is stripped and recorded in Inverted, so "!door" starts the block
    /// while flag door is off. The three trip flag lists and ReloadWithFlags are only stored here
    /// and are handled in Awake.
    /// </summary>
    public FlagZipper(EntityData data, Vector2 offset) : this(data.Position + offset, data.Width, data.Height, data.Nodes[0] + offset, data.String("theme", "Normal")) {
        string flagName = data.String("flag", "GC_zip");
        Inverted = flagName.StartsWith("!");
        if (Inverted) flagName = flagName.Substring(1);
        Zflag = flagName;
        speedMultiplier = Math.Abs(data.Float("speedMultiplier", 1.0f));
        returnSpeedMultiplier = Math.Abs(data.Float("returnSpeedMultiplier", 1.0f));
        onlyOnFlag = data.Bool("onlyOnFlag", true);
        twoStepMode = data.Bool("twoStepMode", false);
        requireReset = data.Bool("requireReset", false);
        easing = data.String("easing", "SineIn");
        setStartFlags = data.String("setStartFlags", null);
        setTargetFlags = data.String("setTargetFlags", null);
        setReturnFlags = data.String("setReturnFlags", null);
        ReloadWithFlags = data.String("ReloadWithFlags", null);
        neverReactivate = data.Bool("neverReactivate", false);
        stopReactivation = false;
        waitTimeMultiplier = Math.Abs(data.Float("waitTimeMultiplier", 1.0f));
        _ropeColor = Calc.HexToColor(data.Attr("ropeColor", "663931"));
        _ropeLightColor = Calc.HexToColor(data.Attr("ropeLightColor", "9b6157"));
    }

    private string setStartFlags, setTargetFlags, setReturnFlags, ReloadWithFlags;
    /// <summary>
    /// True while the next leg runs from start to target. FlagSequence flips it after each leg, so
    /// both legs share one lerp expression.
    /// </summary>
    private bool firstDirection = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public FlagZipper(Vector2 position, int width, int height, Vector2 target, string themeRaw) : base(position, width, height, target, Themes.Normal) {
        // A blank or null theme becomes "Normal", so themeRaw is never null below.
        if (string.IsNullOrWhiteSpace(themeRaw)) themeRaw = "Normal";
        themeKey = (themeRaw ?? "normal").ToLower();

        // Pick enum theme only
        theme = themeKey switch {
            "moon" => Themes.Moon,
            _ => Themes.Normal
        };

        Depth = -9999;
        start = Position;
        this.target = target;

        // Remove base coroutine if present
        foreach (var c in Components.ToArray()) {
            // The loop iterates a ToArray copy, so components can be removed inside it. This way
            // the base movement coroutine doesn't run alongside FlagSequence.
            if (c is Coroutine) c.RemoveSelf();
        }
        Add(new Coroutine(FlagSequence()));

        Add(new LightOcclude(1f));

        // Visuals
        string lightPath, blockPath, innerCogPath;
        // Theme names are compared case-insensitively. Any other value is a folder path, so
        // "mymod/zip" loads "mymod/zip/light", "mymod/zip/block" and "mymod/zip/innercog".
        if (themeRaw.ToLower() == "moon") {
            lightPath = "objects/zipmover/moon/light";
            blockPath = "objects/zipmover/moon/block";
            innerCogPath = "objects/zipmover/moon/innercog";
            drawBlackBorder = false;
        } else if (themeRaw.ToLower() == "normal") {
            lightPath = "objects/zipmover/light";
            blockPath = "objects/zipmover/block";
            innerCogPath = "objects/zipmover/innercog";
            drawBlackBorder = true;
        } else {
            if (!themeRaw.EndsWith("/")) themeRaw += "/";
            lightPath = themeRaw + "light";
            blockPath = themeRaw + "block";
            innerCogPath = themeRaw + "innercog";
            drawBlackBorder = false;
        }

        innerCogs = GFX.Game.GetAtlasSubtextures(innerCogPath);
        // The base streetlight is replaced by a sprite from the chosen path. Its single animation
        // is paused, so FlagSequence sets frames by hand: 1 idle, 3 moving, 2 arrived.
        Remove(streetlight);
        streetlight = new Sprite(GFX.Game, lightPath);
        Add(streetlight);
        streetlight.Add("frames", "", 1f);
        streetlight.Play("frames");
        streetlight.Active = false;
        streetlight.SetAnimationFrame(1);
        streetlight.Position = new Vector2(Width / 2f - streetlight.Width / 2f, 0f);

        // bloom point for light
        Add(bloom = new BloomPoint(1f, 6f));
        bloom.Position = new Vector2(Width / 2f, 4f);

        // edge slices
        for (int x = 0; x < 3; x++) {
            for (int y = 0; y < 3; y++) {
                // Cuts the block texture into a 3×3 grid of 8-pixel tiles. For example, edges[2,0]
                // is the top-right piece, taken at (16,0).
                edges[x, y] = GFX.Game[blockPath].GetSubtexture(x * 8, y * 8, 8, 8);
            }
        }
        SurfaceSoundIndex = 7;

        sfx.Position = new Vector2(Width, Height) / 2f;
        Add(sfx);
    }

    /// <summary>
    /// Endless cycle that waits for the trigger, sets the start flags, winds up and moves to the
    /// far end, then sets the target flags. After that it either stops there (twoStepMode) or
    /// returns and sets the return flags, and it may then wait for the trigger to clear.
    /// </summary>
    private IEnumerator FlagSequence() {
        while (true) {
            Session session = ((Level)Scene).Session;

            // Wait loop
            while (stopReactivation && neverReactivate) {
                yield return null;
            }
            // Waits while the flag is not in its active state and no rider may start the block.
            // Without Inverted, it starts when the flag is on; with Inverted, it starts when the
            // flag is off.
            while ((!session.GetFlag(Zflag) ^ Inverted) && (onlyOnFlag || !HasPlayerRider())) {
                yield return null;
            }

            foreach (var kv in listStartFlags)
                session.SetFlag(kv.Key, kv.Value);
            // Any theme other than Normal, which here can only be Moon, plays the farewell sound.
            sfx.Play((theme == Themes.Normal) ? "event:/game/01_forsaken_city/zip_mover" : "event:/new_content/game/10_farewell/zip_mover");
            Input.Rumble(RumbleStrength.Medium, RumbleLength.Short);
            StartShaking(0.1f);
            // For example, waitTimeMultiplier 2 gives a 0.2 s wind-up.
            yield return 0.1f * waitTimeMultiplier;
            streetlight.SetAnimationFrame(3);
            StopPlayerRunIntoAnimation = false;

            // Travel toward target along ease
            float t2 = 0f;
            while (t2 < 1f) {
                yield return null;
                // t2 rises by 2·speedMultiplier per second, so multiplier 1 takes 0.5 s and
                // multiplier 2 takes 0.25 s. percent holds the eased value, which the renderer
                // reads to scroll the rope ties.
                t2 = Calc.Approach(t2, 1f, 2f * Engine.DeltaTime * speedMultiplier);
                percent = ApplyEase(easing, t2);
                // In twoStepMode the flipped firstDirection makes the next activation use this
                // same loop from target back to start.
                Vector2 pos = firstDirection ? Vector2.Lerp(start, target, percent) : Vector2.Lerp(target, start, percent);
                ScrapeParticlesCheck(pos);
                if (Scene.OnInterval(0.1f)) pathRenderer.CreateSparks();
                MoveTo(pos);
            }

            foreach (var kv in listTargetFlags)
                session.SetFlag(kv.Key, kv.Value);

            // Arrival effects and settle
            StartShaking(0.2f);
            Input.Rumble(RumbleStrength.Strong, RumbleLength.Medium);
            SceneAs<Level>().Shake();
            StopPlayerRunIntoAnimation = true;
            streetlight.SetAnimationFrame(2);
            // Two-step mode replaces frame 2 at once with the idle frame 1, since the next
            // activation starts a new trip.
            if (twoStepMode) streetlight.SetAnimationFrame(1);
            yield return 0.5f * waitTimeMultiplier;

            if (twoStepMode) {
                // Only the direction flips, so the block stays at this end and the next trigger
                // sends it back.
                firstDirection = !firstDirection;
            } else {
                // Flipped so the return lerp runs from target to start.
                firstDirection = !firstDirection;

                t2 = 0f;
                StopPlayerRunIntoAnimation = false;
                while (t2 < 1f) {
                    yield return null;
                    // The return leg advances at 0.5·returnSpeedMultiplier per second, taking 2 s
                    // at multiplier 1 and 1 s at 2. It uses the same easing as the outbound leg.
                    t2 = Calc.Approach(t2, 1f, 0.5f * Engine.DeltaTime * returnSpeedMultiplier);
                    percent = ApplyEase(easing, t2);
                    Vector2 pos = firstDirection ? Vector2.Lerp(start, target, percent) : Vector2.Lerp(target, start, percent);
                    MoveTo(pos);
                }

                foreach (var kv in listReturnFlags)
                    session.SetFlag(kv.Key, kv.Value);

                StopPlayerRunIntoAnimation = true;
                StartShaking(0.2f);
                streetlight.SetAnimationFrame(1);
                yield return 0.5f * waitTimeMultiplier;

                // Flipped back so the next cycle starts from start again.
                firstDirection = !firstDirection;
            }

            if (neverReactivate) stopReactivation = true;

            // Require flag reset before loop continues
            while (requireReset && (!(onlyOnFlag || !HasPlayerRider()) || ((Level)Scene).Session.GetFlag(Zflag) ^ Inverted)) {
                yield return null;
            }
        }
    }

    /// <summary>
    /// Maps the map's easing name to Monocle's Ease function. Names are case-sensitive, and an
    /// unknown name falls back to linear.
    /// </summary>
    private float ApplyEase(string mode, float t) {
        switch (mode) {
            case "Linear": return t;
            case "SineIn": return Ease.SineIn(t);
            case "SineOut": return Ease.SineOut(t);
            case "SineInOut": return Ease.SineInOut(t);
            case "QuadIn": return Ease.QuadIn(t);
            case "QuadOut": return Ease.QuadOut(t);
            case "QuadInOut": return Ease.QuadInOut(t);
            case "CubeIn": return Ease.CubeIn(t);
            case "CubeOut": return Ease.CubeOut(t);
            case "CubeInOut": return Ease.CubeInOut(t);
            case "QuintIn": return Ease.QuintIn(t);
            case "QuintOut": return Ease.QuintOut(t);
            case "QuintInOut": return Ease.QuintInOut(t);
            case "ExpoIn": return Ease.ExpoIn(t);
            case "ExpoOut": return Ease.ExpoOut(t);
            case "ExpoInOut": return Ease.ExpoInOut(t);
            case "BackIn": return Ease.BackIn(t);
            case "BackOut": return Ease.BackOut(t);
            case "BackInOut": return Ease.BackInOut(t);
            case "BigBackIn": return Ease.BigBackIn(t);
            case "BigBackOut": return Ease.BigBackOut(t);
            case "BigBackInOut": return Ease.BigBackInOut(t);
            case "ElasticIn": return Ease.ElasticIn(t);
            case "ElasticOut": return Ease.ElasticOut(t);
            case "ElasticInOut": return Ease.ElasticInOut(t);
            case "BounceIn": return Ease.BounceIn(t);
            case "BounceOut": return Ease.BounceOut(t);
            case "BounceInOut": return Ease.BounceInOut(t);
            default: return t;
        }
    }

    public override void Awake(Scene scene) {
        base.Awake(scene);
        // Cleared each time the entity wakes, so neverReactivate blocks only the cycles after
        // that.
        stopReactivation = false;
        if (!string.IsNullOrWhiteSpace(setStartFlags)) {
            // Each entry is trimmed and blank entries are skipped. A leading '!' stores false and
            // anything else stores true, and a repeated name keeps its last value, so "a, !a"
            // gives a=false.
            foreach (var flagRaw in setStartFlags.Split(',', StringSplitOptions.RemoveEmptyEntries)) {
                var flag = flagRaw.Trim();
                if (string.IsNullOrWhiteSpace(flag)) { continue; }
                bool value = true;
                if (flag.StartsWith("!")) { value = false; flag = flag[1..]; }
                if (!string.IsNullOrWhiteSpace(flag)) { listStartFlags[flag] = value; }
            }
        }
        if (!string.IsNullOrWhiteSpace(setTargetFlags)) {
            foreach (var flagRaw in setTargetFlags.Split(',', StringSplitOptions.RemoveEmptyEntries)) {
                var flag = flagRaw.Trim();
                if (string.IsNullOrWhiteSpace(flag)) { continue; }
                bool value = true;
                if (flag.StartsWith("!")) { value = false; flag = flag[1..]; }
                if (!string.IsNullOrWhiteSpace(flag)) { listTargetFlags[flag] = value; }
            }
        }
        if (!string.IsNullOrWhiteSpace(setReturnFlags)) {
            foreach (var flagRaw in setReturnFlags.Split(',', StringSplitOptions.RemoveEmptyEntries)) {
                var flag = flagRaw.Trim();
                if (string.IsNullOrWhiteSpace(flag)) { continue; }
                bool value = true;
                if (flag.StartsWith("!")) { value = false; flag = flag[1..]; }
                if (!string.IsNullOrWhiteSpace(flag)) { listReturnFlags[flag] = value; }
            }
        }
        if (!string.IsNullOrWhiteSpace(ReloadWithFlags)) {
            foreach (var flagRaw in ReloadWithFlags.Split(',', StringSplitOptions.RemoveEmptyEntries)) {
                var flag = flagRaw.Trim();
                if (string.IsNullOrWhiteSpace(flag)) { continue; }
                bool value = true;
                if (flag.StartsWith("!")) { value = false; flag = flag[1..]; }
                // Unlike the trip lists, these flags are written straight to the session each time
                // the entity wakes.
                if (!string.IsNullOrWhiteSpace(flag)) { ((Level)Scene).Session.SetFlag(flag, value); }
            }
        }
    }

    public override void Added(Scene scene) {
        base.Added(scene);
        // Remove base renderer, add custom path renderer below
        scene.Remove(pathRenderer);
        // The replacement is stored back in pathRenderer, which FlagSequence uses to create
        // sparks.
        pathRenderer = new FlagZipMoverPathRenderer(this);
        scene.Add(pathRenderer);
    }

    // -------- Custom ZipMoverPathRenderer subclass for Rope --------
    private class FlagZipMoverPathRenderer : ZipMover.ZipMoverPathRenderer {
        /// <summary>
        /// Rope colors copied from the owning block when the renderer is built.
        /// </summary>
        private Color trueLineColor, trueLightLineColor;
        private FlagZipper zip;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FlagZipMoverPathRenderer(FlagZipper zipMover) : base(zipMover) {
            trueLineColor = zipMover._ropeColor;
            trueLightLineColor = zipMover._ropeLightColor;
            zip = zipMover;
            // The cog texture follows themeKey, the lowercased theme string, so a custom folder
            // path is looked up in lowercase.
            if (zipMover.themeKey == "moon") {
                cog = GFX.Game["objects/zipmover/moon/cog"];
            } else if (zipMover.themeKey == "normal") {
                cog = GFX.Game["objects/zipmover/cog"];
            } else {
                string p = zipMover.themeKey;
                if (!p.EndsWith("/")) p += "/";
                cog = GFX.Game[p + "cog"];
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Render() {
            base.Render();
            // Base drawing runs first and the rope is drawn over it, between the block's centers
            // at start and target.
            Vector2 start = zip.start + new Vector2(zip.Width / 2f, zip.Height / 2f);
            Vector2 end = zip.target + new Vector2(zip.Width / 2f, zip.Height / 2f);
            Vector2 direction = Calc.SafeNormalize(end - start);
            Vector2 perpendicular = Calc.Perpendicular(direction);
            float length = (end - start).Length();
            // Two rails, one 3 px on one side of the center line and one 4 px on the other.
            Vector2 sideA = perpendicular * 3f;
            Vector2 sideB = -perpendicular * 4f;
            Draw.Line(start + sideA, end + sideA, trueLineColor);
            Draw.Line(start + sideB, end + sideB, trueLineColor);
            // Ties scroll with the eased progress. At percent 0.5, scroll is 4π ≈ 12.57 and 12.57
            // % 4 ≈ 0.57, so the first tie is at 3.43 and the rest follow every 4 px.
            float scroll = zip.percent * (float)Math.PI * 8f;
            for (float along = 4f - scroll % 4f; along < length; along += 4f) {
                Vector2 tieA = start + sideA + direction * along;
                // Side-B ties are measured back from the end, so they scroll opposite to side A.
                Vector2 tieB = end + sideB - direction * along;
                // The direction turned a quarter turn gives a one-pixel sideways nudge for side-A
                // ties.
                Vector2 tieOffset = Calc.SafeNormalize(Calc.Rotate(direction, (float)Math.PI / 2f));
                Draw.Line(tieA + tieOffset, tieA + direction * 2f + tieOffset, trueLightLineColor);
                Draw.Line(tieB, tieB - direction * 2f, trueLightLineColor);
            }
        }
    }
}
