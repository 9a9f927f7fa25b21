/*
 * Spawns a burst of confetti when the player enters the trigger and can repeat it on a timer while
 * the player stays inside. The constructor reads every map option once into a confettiOptions
 * struct, parsing range strings and colour lists with fallbacks. Each burst adds a new
 * CustomConfettiRenderer entity that gets its own copy of that struct, moves its particles in
 * Update, draws them in Render and removes itself once all of them have run their duration. With
 * no repeat period the trigger removes itself after the first burst, and permanent also adds its
 * ID to the session's DoNotLoad set so it is not loaded again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Celeste;
using Celeste.Mod.Entities;
using Monocle;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Celeste.Mod.elrevik.Triggers;

[CustomEntity("ElreVik/ConfettiTrigger")]
public class ConfettiTrigger : Trigger {
    public Vector2 pos;

    public bool onlyOnce;

    public bool permanent;

    private bool playSound;

    private EntityID id;

    private float cooldownTimer;

    private float cooldown;
    private bool atPlayer;
    private confettiOptions options;

    public ConfettiTrigger(EntityData data, Vector2 offset, EntityID id)
        : base(data, offset) {
        this.id = id;
        playSound = data.Bool("playSound", true);
        // The trigger needs at least one node, because Nodes[0] is read unconditionally. That
        // first node, shifted by the room offset, is the burst position unless atPlayer is set.
        pos = data.Nodes[0] + offset;
        permanent = data.Bool("permanent");
        // cooldownTimer holds the repeat period in seconds. A value of zero or less means no
        // repeat, which is why onlyOnce is derived from it on the next line.
        cooldownTimer = data.Float("RepeatOnCycle");
        onlyOnce = cooldownTimer <= 0f;
        atPlayer = data.Bool("atPlayer");
        // cooldown is the running countdown to the next repeat. OnEnter resets it and OnStay
        // decrements it.
        cooldown = 0f;
        // The defaults passed here match the fallbacks used in ParseRange and ParseColors, so a
        // missing field and an unreadable one give the same result.
        options = new confettiOptions {
            colors = ParseColors(data.String("colors", "fe2074,205efe,cefe20")),
            count = data.Int("count", 30),
            durationRange = ParseRange(data.String("durationRange", "2..4"), 2f, 4f),
            speedRange = ParseRange(data.String("speedRange", "140..220"), 140f, 220f),
            scaleRange = ParseRange(data.String("scaleRange", "1..1"), 1f, 1f),
            particlePath = data.String("particlePath", "particles/confetti"),
            spread = data.Float("spread", 0.5f),
            gravity = data.Float("gravity", 500f),
            horizontalDrag = data.Float("horizontalDrag", 80f),
            fallSpeed = data.Float("fallSpeed", 20f),
            wobbleSpeed = data.Float("wobbleSpeed", 4f),
            wobbleAmount = data.Float("wobbleAmount", 1f),
            fallOffset = data.Float("fallOffset", 5f),
            startOffsetX = data.Float("startOffsetX", 3f),
            startOffsetY = data.Float("startOffsetY", 3f),
            fadeStart = data.Float("fadeStart", 0.9f),
            shadow = data.Bool("shadow"),
            shadowAlpha = data.Float("shadowAlpha", 0.5f),
            depth = data.Int("depth", -10010)
        };
    }

    /// <summary>
    /// Reads "min..max" into a Vector2 with X as the minimum and Y as the maximum. A blank string,
    /// a string that does not split into exactly two parts, or a number that fails to parse all
    /// return the supplied defaults. Reversed bounds are swapped, so "4..2" gives (2, 4).
    /// </summary>
    private static Vector2 ParseRange(string value, float defaultMin, float defaultMax) {
        if (string.IsNullOrWhiteSpace(value)) {
            return new Vector2(defaultMin, defaultMax);
        }
        // Splitting on ".." still accepts a negative bound such as "-1..2". A string like
        // "1..2..3" yields three parts and falls back to the defaults.
        string[] parts = value.Split(new[] { ".." }, StringSplitOptions.None);
        if (parts.Length != 2) {
            return new Vector2(defaultMin, defaultMax);
        }
        // Parsing with the invariant culture means "2.5..4" always reads a decimal point, whatever
        // the game's locale is.
        if (!float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var min)
            || !float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var max)) {
            return new Vector2(defaultMin, defaultMax);
        }
        if (min > max) {
            (min, max) = (max, min);
        }
        return new Vector2(min, max);
    }

    /// <summary>
    /// Splits on commas, semicolons and spaces and drops one leading '#' from each entry. Each
    /// entry goes through Calc.HexToColor, and any entry whose conversion throws is skipped, so
    /// "#ff0000; zz, 00ff00" keeps whichever entries convert.
    /// </summary>
    private static Color[] ParseColors(string value) {
        List<Color> result = new();
        string[] parts = value.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string part in parts) {
            string clean = part.Trim();
            if (clean.StartsWith("#")) {
                clean = clean.Substring(1);
            }
            try {
                result.Add(Calc.HexToColor(clean));
            } catch {
            }
        }
        // If no colour survives, the same three-colour palette as the constructor default is used,
        // so the renderer never gets an empty array from this method.
        if (result.Count == 0) {
            result.Add(Calc.HexToColor("fe2074"));
            result.Add(Calc.HexToColor("205efe"));
            result.Add(Calc.HexToColor("cefe20"));
        }
        return result.ToArray();
    }


    /// <summary>
    /// The first burst fires immediately. The countdown then starts at the full period, so with
    /// RepeatOnCycle = 0.5 the next burst comes from OnStay about 0.5 s later.
    /// </summary>
    public override void OnEnter(Player player) {
        base.OnEnter(player);
        SpawnConfetti(player);
        if (cooldownTimer > 0f) {
            cooldown = cooldownTimer;
        }
        if (onlyOnce) {
            RemoveSelf();
        }
        // Adding the ID to DoNotLoad before removal keeps the trigger from being loaded again for
        // the rest of the session, not only for the current visit to the room.
        if (permanent) {
            SceneAs<Level>().Session.DoNotLoad.Add(id);
            RemoveSelf();
        }
    }

    public override void OnStay(Player player) {
        base.OnStay(player);
        // Each frame inside the trigger subtracts the frame time. When the countdown reaches zero,
        // a burst fires and the countdown resets to the full period, not to the period plus the
        // overshoot.
        if (!onlyOnce && cooldownTimer > 0f) {
            cooldown -= Engine.DeltaTime;
            if (cooldown <= 0f) {
                SpawnConfetti(player);
                cooldown = cooldownTimer;
            }
        }
    }

    /// <summary>
    /// The burst position is chosen again on every call, so with atPlayer set each repeat follows
    /// the player's current centre. confettiOptions is a struct, so each renderer receives a copy
    /// of the settings, although its colors array is the same array object.
    /// </summary>
    private void SpawnConfetti(Player player) {
        Vector2 spawnPos = pos;
        if (atPlayer) spawnPos = player.Center;
        if (playSound) {
            Audio.Play("event:/game/07_summit/checkpoint_confetti", spawnPos);
        }
        Scene.Add(new CustomConfettiRenderer(spawnPos, options));
    }

    /// <summary>
    /// These are the per-trigger particle settings. Each Vector2 range stores its minimum in X and
    /// its maximum in Y. Speeds and rates are in units per second.
    /// </summary>
    public struct confettiOptions {
        public Color[] colors;

        public int count;

        public Vector2 durationRange;

        public Vector2 speedRange;

        public Vector2 scaleRange;

        public string particlePath;

        /// <summary>
        /// spread is in radians on each side of straight up.
        /// </summary>
        public float spread;

        public float gravity;

        public float horizontalDrag;

        public float fallSpeed;

        public float wobbleSpeed;

        public float wobbleAmount;

        public float fallOffset;

        public float startOffsetX;

        public float startOffsetY;

        /// <summary>
        /// fadeStart is the fraction of a particle's lifetime at which its alpha starts dropping
        /// linearly to zero.
        /// </summary>
        public float fadeStart;

        public bool shadow;

        public float shadowAlpha;

        public int depth;
    }

    public class CustomConfettiRenderer : Entity
    {
        public struct Particle
        {
            public Vector2 Position;

            public Color Color;

            public Vector2 Speed;

            /// <summary>
            /// Timer starts at a random value and drives the wobble phase. Percent is the fraction
            /// of Duration used so far. Approach is the current length of the falling offset.
            /// </summary>
            public float Timer;

            public float Percent;

            public float Duration;

            public float Alpha;

            public float Approach;

            public float Scale;
        }

        private readonly confettiOptions options;

        public Particle[] particles;

        public CustomConfettiRenderer(Vector2 position, confettiOptions options)
            : base(position) {
            this.options = options;
            Depth = options.depth;
            // A negative count becomes zero. A renderer with no particles finds nothing unfaded
            // and removes itself on its first Update.
            int count = Math.Max(0, options.count);
            particles = new Particle[count];
            for (int i = 0; i < particles.Length; i++) {
                Particle p = default;
                // Each particle starts up to startOffsetX/startOffsetY away from the spawn point
                // on each axis.
                p.Position = Position + new Vector2(Calc.Range(Calc.Random, -options.startOffsetX, options.startOffsetX), Calc.Range(Calc.Random, -options.startOffsetY, options.startOffsetY));
                if (options.colors != null && options.colors.Length != 0) {
                    p.Color = Calc.Choose(Calc.Random, options.colors);
                } else {
                    p.Color = Color.White;
                }
                // The random starting Timer in [0, 1) puts the particles' wobble out of phase with
                // each other.
                p.Timer = Calc.NextFloat(Calc.Random);
                p.Duration = Calc.Range(Calc.Random, options.durationRange.X, options.durationRange.Y);
                p.Scale = Calc.Range(Calc.Random, options.scaleRange.X, options.scaleRange.Y);
                p.Alpha = 1f;
                p.Percent = 0f;
                p.Approach = 0f;
                // -π/2 points straight up because screen Y grows downward. With spread 0.5 the
                // launch angle falls between about -2.07 and -1.07 radians, a fan of roughly 29°
                // on each side of vertical.
                float angle = Calc.Range(Calc.Random, -options.spread, options.spread) - (float) Math.PI / 2f;
                float speed = Calc.Range(Calc.Random, options.speedRange.X, options.speedRange.Y);
                p.Speed = Calc.AngleToVector(angle, speed);
                particles[i] = p;
            }
        }

        public override void Update() {
            base.Update();
            // The renderer leaves the scene once every particle has run its duration and faded out.
            bool faded = true;
            for (int i = 0; i < particles.Length; i++) {
                // Particle is a struct, so the copy is changed here and written back at the end of
                // the loop. Without that write-back, no change would persist.
                Particle p = particles[i];
                p.Position += p.Speed * Engine.DeltaTime;
                p.Speed.X = Calc.Approach(p.Speed.X, 0f, options.horizontalDrag * Engine.DeltaTime);
                // Vertical speed moves toward fallSpeed at gravity units per second². With the
                // defaults, a particle launched at -180 reaches the cap of 20 after 200 / 500 =
                // 0.4 s and never falls faster.
                p.Speed.Y = Calc.Approach(p.Speed.Y, options.fallSpeed, options.gravity * Engine.DeltaTime);
                p.Timer += Engine.DeltaTime;
                // A zero or negative duration never advances Percent. Such a particle never fades,
                // so the renderer is never removed.
                if (p.Duration > 0f) {
                    p.Percent += Engine.DeltaTime / p.Duration;
                }
                // With fadeStart 0.9 and a 3 s duration, alpha stays at 1 for 2.7 s and then falls
                // to 0 over the last 0.3 s.
                p.Alpha = Calc.ClampedMap(p.Percent, options.fadeStart, 1f, 1f, 0f);
                // The falling offset grows only once the particle moves downward, at 16 units per
                // second toward fallOffset. With the default of 5, it reaches full length in about
                // 0.31 s.
                if (p.Speed.Y > 0f) {
                    p.Approach = Calc.Approach(p.Approach, options.fallOffset, Engine.DeltaTime * 16f);
                }
                particles[i] = p;
                if (p.Percent < 1f) faded = false;
            }
            if (faded) RemoveSelf();
        }

        /// <summary>
        /// Rising particles are rotated along their velocity. Falling ones swing by sin(Timer ×
        /// wobbleSpeed) × wobbleAmount radians and are shifted by Approach along that swung
        /// downward direction.
        /// </summary>
        public override void Render() {
            for (int i = 0; i < particles.Length; i++) {
                Particle p = particles[i];
                Vector2 renderPos = p.Position;
                float angle;
                if (p.Speed.Y < 0f) {
                    angle = Calc.Angle(p.Speed);
                } else {
                    angle = (float) Math.Sin(p.Timer * options.wobbleSpeed) * options.wobbleAmount;
                    renderPos += Calc.AngleToVector((float) Math.PI / 2f + angle, p.Approach);
                }
                // The shadow is drawn first, one pixel lower, in black scaled by shadowAlpha, so
                // the coloured sprite always sits on top of it.
                if (options.shadow) {
                    GFX.Game[options.particlePath].DrawCentered(renderPos + Vector2.UnitY, Color.Black * (p.Alpha * options.shadowAlpha), p.Scale, angle);
                }
                GFX.Game[options.particlePath].DrawCentered(renderPos, p.Color * p.Alpha, p.Scale, angle);
            }
        }
    }
}
