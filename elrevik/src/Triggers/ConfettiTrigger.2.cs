using System;
using System.Collections.Generic;
using System.Globalization;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste;

namespace Celeste.Mod.elrevik.Triggers;

[CustomEntity("ElreVik/ConfettiTrigger")]
public class ConfettiTrigger : Trigger
{
    /// <summary>
    /// Settings copied into each renderer at spawn time, so later changes do not affect bursts
    /// already spawned.
    /// </summary>
    public struct confettiOptions
    {
        public Color[] colors;

        // options for particle duration and speed
        public int count;
        public Vector2 durationRange;
        public Vector2 speedRange;
        public Vector2 scaleRange;

        // Which confetti particle texture to use
        public string particlePath;

        // physics: launch angle spread, gravity, drag, max fall speed, wobble
        public float spread;        // how wide particles fan out on launch (radians, centered upward)
        /// <summary>
        /// Speed.Y approaches fallSpeed at this rate per second.
        /// </summary>
        public float gravity;     // downward acceleration
        /// <summary>
        /// Speed.X approaches zero at this rate per second.
        /// </summary>
        public float horizontalDrag;
        /// <summary>
        /// This is the target downward speed; a value above the current speed accelerates the
        /// particle and a value below it slows it.
        /// </summary>
        public float fallSpeed;   // maximum fall speed
        /// <summary>
        /// This is the wobble frequency in radians per second of particle age.
        /// </summary>
        public float wobbleSpeed;     // wobble frequency
        public float wobbleAmount;    // wobble amplitude
        /// <summary>
        /// This is the sideways sway distance that a falling particle reaches, growing at 16 units
        /// per second.
        /// </summary>
        public float fallOffset;

        // randomize origin within a small region
        public float startOffsetX;
        /// <summary>
        /// Spawn points fall uniformly within plus or minus these offsets around the origin.
        /// </summary>
        public float startOffsetY;

        // fade behavior
        public float fadeStart;       // percent lifetime before fading starts (0..1)

        // optional drop shadow to mimic the original confetti look
        public bool shadow;
        /// <summary>
        /// The shadow is multiplied by the particle alpha, so it fades with the particle.
        /// </summary>
        public float shadowAlpha;

        // Depth
        public int depth;
    }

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
        : base(data, offset)
    {
        this.id = id;
        playSound = data.Bool("playSound", defaultValue: true);
        // Node 0 is the fixed burst origin, so the trigger must have at least one node.
        pos = data.Nodes[0] + offset;
        permanent = data.Bool("permanent", defaultValue: false);
        cooldownTimer = data.Float("RepeatOnCycle", 0f);
        atPlayer = data.Bool("atPlayer", defaultValue: false);
        // A RepeatOnCycle of zero or less makes the trigger fire once and then remove itself.
        onlyOnce = cooldownTimer <= 0f;
        cooldown = 0f;

        // Options

        options = new confettiOptions
        {
            // Colors
            colors = ParseColors(data.String("colors", "fe2074,205efe,cefe20")),

            // Amounts
            count = data.Int("count", defaultValue: 30),
            durationRange = ParseRange(data.String("durationRange", "2..4"), 2f, 4f),
            speedRange = ParseRange(data.String("speedRange", "140..220"), 140f, 220f),
            scaleRange = ParseRange(data.String("scaleRange", "1..1"), 1f, 1f),

            // Graphics
            particlePath = data.String("particlePath", "particles/confetti"),

            // Physics
            spread = data.Float("spread", 0.5f),
            gravity = data.Float("gravity", 500f),
            horizontalDrag = data.Float("horizontalDrag", 80f),
            fallSpeed = data.Float("fallSpeed", 20f),
            wobbleSpeed = data.Float("wobbleSpeed", 4f),
            wobbleAmount = data.Float("wobbleAmount", 1f),
            fallOffset = data.Float("fallOffset", 5f), // Zigzag pattern while falling

            // Start offsets
            startOffsetX = data.Float("startOffsetX", 3f),
            startOffsetY = data.Float("startOffsetY", 3f),

            // Fade
            fadeStart = data.Float("fadeStart", 0.9f),

            // Shadow
            shadow = data.Bool("shadow", false),
            shadowAlpha = data.Float("shadowAlpha", 0.5f),

            // Depth
            depth = data.Int("depth", -10010)
        };
    }

    // Parses "min..max" like "2..4"
    private static Vector2 ParseRange(string value, float defaultMin, float defaultMax)
    {
        // Bad input of any kind falls back to the given defaults rather than throwing. For
        // example, "abc" gives (defaultMin, defaultMax).
        if (string.IsNullOrWhiteSpace(value))
            return new Vector2(defaultMin, defaultMax);
        string[] parts = value.Split(new string[] { ".." }, StringSplitOptions.None);
        if (parts.Length != 2)
            return new Vector2(defaultMin, defaultMax);
        if (!float.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float min))
            return new Vector2(defaultMin, defaultMax);
        if (!float.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float max))
            return new Vector2(defaultMin, defaultMax);
        // Reversed bounds are swapped, so "4..2" gives (2, 4).
        if (min > max)
        {
            float t = max;
            max = min;
            min = t;
        }
        return new Vector2(min, max);
    }

    // Parses comma/semicolon/space-separated hex colors
    private static Color[] ParseColors(string value)
    {
        List<Color> list = new List<Color>();
        // Separators can be mixed, and repeated separators produce no empty entries.
        string[] parts = value.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string p in parts)
        {
            string hex = p.Trim();
            // A leading "#" is optional.
            if (hex.StartsWith("#")) hex = hex.Substring(1);
            try
            {
                list.Add(Calc.HexToColor(hex));
            }
            catch { /* ignore invalid hex entries */ }
        }
        // If nothing parsed, the default palette is used so the array is never empty.
        if (list.Count == 0)
        {
            // fallback to previous Confetti1 colors
            list.Add(Calc.HexToColor("fe2074"));
            list.Add(Calc.HexToColor("205efe"));
            list.Add(Calc.HexToColor("cefe20"));
        }
        return list.ToArray();
    }

    public override void OnEnter(Player player)
    {
        base.OnEnter(player);
        SpawnConfetti(player);

        // This starts the repeat countdown on entry, so the next burst comes one full cycle later.
        if (cooldownTimer > 0) cooldown = cooldownTimer;
        if (onlyOnce) RemoveSelf();
        if (permanent)
        {
            // A permanent trigger is recorded in DoNotLoad so it stays gone in this session even
            // after a room reload.
            SceneAs<Level>().Session.DoNotLoad.Add(id);
            RemoveSelf();
        }
    }

    public override void OnStay(Player player)
    {
        base.OnStay(player);

        // The countdown only runs while the player stays inside; leaving pauses it, and
        // re-entering resets it.
        if (!onlyOnce && cooldownTimer > 0)
        {
            cooldown -= Engine.DeltaTime;
            if (cooldown <= 0)
            {
                SpawnConfetti(player);
                cooldown = cooldownTimer;
            }
        }
    }

    private void SpawnConfetti(Player player)
    {
        // Get the position of the confetti
        Vector2 position = pos;
        // With atPlayer set, the node position is ignored.
        if (atPlayer) position = player.Center;

        // Sound & Graphics
        if (playSound)
        {
            // Confetti1 uses checkpoint confetti SFX
            Audio.Play("event:/game/07_summit/checkpoint_confetti", position);
        }

        // Load the custom confetti renderer
        Scene.Add(new CustomConfettiRenderer(position, options));
    }

    /// <summary>
    /// Custom confetti renderer that launches a burst of particles with configurable physics, while preserving the original confetti look.
    /// </summary>
    public class CustomConfettiRenderer : Entity
    {
        // Particle struct specifically for saving colors
        public struct Particle
        {
            public Vector2 Position;

            public Color Color;

            public Vector2 Speed;

            public float Timer;

            public float Percent;

            public float Duration;

            public float Alpha;

            public float Approach;

            // Current rendered scale for this particle (computed from scaleRange)
            public float Scale;
        }

        private readonly confettiOptions options;

        public Particle[] particles;

        /// <summary>
        /// Each trigger firing creates a new renderer entity, which removes itself once all its
        /// particles have faded out.
        /// </summary>
        public CustomConfettiRenderer(Vector2 position, confettiOptions options)
            : base(position)
        {
            this.options = options;
            Depth = options.depth;

            // A negative count is treated as zero.
            int count = Math.Max(0, options.count);
            particles = new Particle[count];

            for (int i = 0; i < particles.Length; i++)
            {
                Particle p = default(Particle);

                // Spawn particle
                p.Position = Position + new Vector2(Calc.Range(Calc.Random, -options.startOffsetX, options.startOffsetX), Calc.Range(Calc.Random, -options.startOffsetY, options.startOffsetY));

                // Random particle color pool
                if (options.colors != null && options.colors.Length > 0)
                {
                    p.Color = Calc.Choose<Color>(Calc.Random, options.colors);
                }
                else
                {
                    p.Color = Color.White;
                }

                // Timing
                p.Timer = Calc.NextFloat(Calc.Random);
                p.Duration = Calc.Range(Calc.Random, options.durationRange.X, options.durationRange.Y);

                // Scale
                p.Scale = Calc.Range(Calc.Random, options.scaleRange.X, options.scaleRange.Y);

                // Main options
                p.Alpha = 1f;
                p.Percent = 0f;
                p.Approach = 0f;

                // Launch upwards within the spread cone; gravity pulls the particles down afterwards
                // An angle of -PI/2 is UP. Adding the spread makes it launch in a cone shape
                float angle = Calc.Range(Calc.Random, -options.spread, options.spread) - (float)Math.PI / 2f;
                float speed = Calc.Range(Calc.Random, options.speedRange.X, options.speedRange.Y);
                p.Speed = Calc.AngleToVector(angle, speed);

                particles[i] = p;
            }
        }

        /// <summary>
        /// Particles are structs, so each one is copied, updated and written back.
        /// </summary>
        public override void Update()
        {
            base.Update();
            bool faded = true;

            for (int i = 0; i < particles.Length; i++)
            {
                Particle particle = particles[i];

                // Apply confetti physics
                particle.Position += particle.Speed * Engine.DeltaTime;
                particle.Speed.X = Calc.Approach(particle.Speed.X, 0f, options.horizontalDrag * Engine.DeltaTime);
                particle.Speed.Y = Calc.Approach(particle.Speed.Y, options.fallSpeed, options.gravity * Engine.DeltaTime);
                particle.Timer += Engine.DeltaTime;
                // A zero duration leaves Percent at 0, so the particle never fades.
                if (particle.Duration > 0f)
                {
                    particle.Percent += Engine.DeltaTime / particle.Duration;
                }
                // Alpha stays at 1 until Percent reaches fadeStart, then falls to 0 at 1. For
                // example, with fadeStart 0.9 and duration 3, fading covers the last 0.3 seconds.
                particle.Alpha = Calc.ClampedMap(particle.Percent, options.fadeStart, 1f, 1f, 0f);
                // The sway offset only builds while the particle falls.
                if (particle.Speed.Y > 0f)
                {
                    particle.Approach = Calc.Approach(particle.Approach, options.fallOffset, Engine.DeltaTime * 16f);
                }

                particles[i] = particle;
                if (particle.Percent < 1f) faded = false;
            }
            if (faded) RemoveSelf();
        }

        public override void Render()
        {
            for (int i = 0; i < particles.Length; i++)
            {
                Particle particle = particles[i];
                Vector2 drawPos = particle.Position;
                float rotation;

                // Rising particles point along their motion; falling ones wobble instead.
                if (particle.Speed.Y < 0f)
                {
                    // Rotate towards last direction
                    rotation = Calc.Angle(particle.Speed);
                }
                else
                {
                    // Wobble, offsets and pivots the drawing position
                    rotation = (float)Math.Sin(particle.Timer * options.wobbleSpeed) * options.wobbleAmount;
                    // The offset points downward and swings with the wobble angle, which pivots
                    // the draw point.
                    drawPos += Calc.AngleToVector(((float)Math.PI / 2f) + rotation, particle.Approach);
                }

                // Old confetti shadow
                if (options.shadow)
                {
                    // The shadow is drawn one pixel lower and first, so it sits beneath the
                    // particle.
                    GFX.Game[options.particlePath].DrawCentered(drawPos + Vector2.UnitY, Color.Black * (particle.Alpha * options.shadowAlpha), particle.Scale, rotation);
                }

                // Draw
                GFX.Game[options.particlePath].DrawCentered(drawPos, particle.Color * particle.Alpha, particle.Scale, rotation);
            }
        }
    }
}
