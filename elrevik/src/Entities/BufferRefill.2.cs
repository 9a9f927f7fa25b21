/*
 * A pickup that the player collects by touch. On touch it tops up dashes and stamina, briefly
 * freezes the game, and sets a static flag. While that flag is set, a hook on VirtualButton.Update
 * adds each frame's DeltaTime back to every button's buffer counter. After collection the pickup
 * shows its outline and respawns when the timer runs out, or removes itself when RespawnTime is
 * negative. The hook is installed by the first instance that wants it and removed when the scene
 * ends.
 */
using Celeste.Mod.Entities;
using System;
using System.Collections;
using System.Runtime.CompilerServices;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Celeste;
using Celeste.Mod;

using Monocle;

namespace Celeste.Mod.elrevik.Entities {
    [CustomEntity("ElreVik/BufferRefill")]
    public class BufferRefill : Entity {
        private Sprite sprite;
        private Sprite flash;
        private Image outline;
        private Wiggler wiggler;
        private BloomPoint bloom;
        private VertexLight light;
        private Level level;
        private SineWave sine;
        private bool oneUse;
        private ParticleType p_shatter;
        private ParticleType p_regen;
        private ParticleType p_glow;
        private float respawnTimer;
        private float respawnTime;
        private int FreezeFrames = 3;
        private bool ExtendBuffer=true;
        private int DashRefill=0;
        private int MaxDashCollect=0;
        private float StaminaRefill=0;
        private float MaxStaminaCollect=-1;

        internal static bool hasVBH;

        /// <summary>
        /// Adds DeltaTime to the button's bufferCounter before the original update runs, for every
        /// VirtualButton, but only while doextend is set.
        /// </summary>
        internal static void VBUpdateHook(On.Monocle.VirtualButton.orig_Update orig, VirtualButton self) {
            if (doextend) self.bufferCounter += Engine.DeltaTime;
            orig.Invoke(self);
        }

        /// <summary>
        /// Shared by all instances. BufferRefillRoutine sets it, and the start of any
        /// BufferRefill.Update clears it. It therefore stays on from the collecting frame until the
        /// next pickup update after the freeze.
        /// </summary>
        private static bool doextend;

        private string spritePath = "objects/GC_BufferRefill/";
        private string LoopFrames = "0*3,1-3,4*3,0-2,3*3,4,0-1,2*3,3-4,0,1*3,2-4";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public BufferRefill(EntityData data, Vector2 offset)
            : base(data.Position + offset) {
            Collider = HitboxParser.Parse(data.String("Hitbox", "R,16,16,-8,-8"));
            
            Add(new PlayerCollider(OnPlayer));
            respawnTime = data.Float("RespawnTime", 2.5f);
            // A negative RespawnTime marks the pickup single-use. respawnTimer then starts
            // negative, so Update never counts it down, and the routine removes the entity
            // instead.
            oneUse = (respawnTime < 0);

            spritePath = data.String("sprite", "objects/GC_BufferRefill");
            // Asset names are appended directly to this path, so a missing trailing slash would
            // produce names like "objects/xoutline".
            if (!spritePath.EndsWith("/")) spritePath += "/";
            LoopFrames = data.String("LoopFrames", "0*3,1-3,4*3,0-2,3*3,4,0-1,2*3,3-4,0,1*3,2-4");

            p_shatter = Refill.P_Shatter;
            p_regen = Refill.P_Regen;
            p_glow = Refill.P_Glow;

            Add(outline = new Image(GFX.Game[spritePath + "outline"]));
            outline.CenterOrigin();
            outline.Visible = false;
            
            Add(sprite = new Sprite(GFX.Game, spritePath + "idle"));
            // The frame string expands into a list of frame indices, where "0*3" repeats a frame
            // and "1-3" is a range. For example, "0*3,1-3" becomes 0,0,0,1,2,3.
            sprite.AddLoop("idle", "", 0.1f, Calc.ReadCSVIntWithTricks(LoopFrames));
            sprite.Play("idle");
            sprite.CenterOrigin();

            Add(flash = new Sprite(GFX.Game, spritePath + "flash"));
            flash.Add("flash", "", 0.05f);
            flash.OnFinish = delegate {
                flash.Visible = false;
            };
            flash.CenterOrigin();

            Add(wiggler = Wiggler.Create(1f, 4f, delegate (float v) {
                // The wiggle value swings around zero and scales both sprites by up to 20%, so v =
                // 0.5 gives a scale of 1.1.
                sprite.Scale = flash.Scale = Vector2.One * (1f + v * 0.2f);
            }));
            
            Add(new MirrorReflection());
            Add(bloom = new BloomPoint(0.8f, 16f));
            Add(light = new VertexLight(Color.White, 1f, 16, 48));
            Add(sine = new SineWave(0.6f, 0f));
            sine.Randomize();
            UpdateY();
            
            Depth = -100;

            DashRefill = data.Int("DashRefill", 0);
            MaxDashCollect = data.Int("MaxDashCollect", 0);
            StaminaRefill = data.Float("StaminaRefill", 0);
            MaxStaminaCollect = data.Float("MaxStaminaCollect", -1);
            FreezeFrames=data.Int("FreezeFrames", 3);
            ExtendBuffer=data.Bool("ExtendBuffer", true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Added(Scene scene) {
            base.Added(scene);
            level = SceneAs<Level>();
            // The static hasVBH flag keeps the hook from being attached twice when several pickups
            // are in the level. Pickups with ExtendBuffer off never attach it.
            if (!hasVBH && ExtendBuffer) { On.Monocle.VirtualButton.Update += VBUpdateHook; hasVBH=true; }
        }

        public override void SceneEnd(Scene scene)
        {
            // The hook is detached and the flag cleared at every scene end, so the next level
            // reinstalls it from scratch.
            On.Monocle.VirtualButton.Update -= VBUpdateHook;
            hasVBH = false;
            base.SceneEnd(scene);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Update() {
            // This runs before base.Update, so a routine that starts this frame sets the flag
            // again after the clear.
            if (doextend) doextend=false;
            base.Update();
            if (respawnTimer > 0) {
                respawnTimer -= Engine.DeltaTime;
                if (respawnTimer <= 0)
                    Respawn();
            }
            else if (Scene.OnInterval(0.1f))
                level.ParticlesFG.Emit(p_glow, 1, Position, Vector2.One * 5f);

            UpdateY();
            // The light fades by 4 per second toward on or off, so a full fade takes 0.25 s. The
            // bloom follows at 80% of the light's strength.
            light.Alpha = Calc.Approach(light.Alpha, sprite.Visible ? 1f : 0f, 4f * Engine.DeltaTime);
            bloom.Alpha = light.Alpha * 0.8f;

            if (Scene.OnInterval(2f) && sprite.Visible) {
                flash.Play("flash", true);
                flash.Visible = true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Respawn() {
            // Only a collected, non-collidable pickup is restored. Calling this on a live pickup
            // does nothing.
            if (!Collidable) {
                Collidable = true;
                sprite.Visible = true;
                outline.Visible = false;
                Depth = -100;
                wiggler.Start();
                Audio.Play("event:/game/general/diamond_return", Position);
                level.ParticlesFG.Emit(p_regen, 16, Position, Vector2.One * 2f);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateY() {
            // The sine value is multiplied by 2, so the sprite, flash and bloom bob together by up
            // to about 2 pixels.
            flash.Y = (sprite.Y = bloom.Y = sine.Value * 2f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Render() {
            if (sprite.Visible)
                sprite.DrawOutline();

            base.Render();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlayer(Player player) {
            // Touch is ignored only if the player has more dashes than MaxDashCollect and more
            // stamina than MaxStaminaCollect; the -1 sentinel turns the stamina check, and so the
            // refusal, off.
            if (player.Dashes > MaxDashCollect && Math.Abs(MaxStaminaCollect - -1f) > 0.1 && player.Stamina > MaxStaminaCollect) return;
            // The player keeps their current dashes if they already have more than DashRefill.
            // With the default of 0, dashes stay unchanged.
            player.Dashes = Math.Max(player.Dashes, DashRefill);
            // Stamina is capped at 110. For example, 100 plus a refill of 20 gives 110, not 120.
            player.Stamina = Math.Min(player.Stamina+StaminaRefill, 110f);
            Audio.Play("event:/game/general/diamond_touch", Position);
            Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
            Collidable = false;
            // The pickup becomes non-collidable first, so a second touch cannot fire during the
            // routine.
            Add(new Coroutine(BufferRefillRoutine(player),true));
            respawnTimer = respawnTime;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator BufferRefillRoutine(Player player) {
            if (ExtendBuffer) doextend=true;
            // FreezeFrames is counted at 60 per second, so the default of 3 freezes for 0.05 s.
            Celeste.Freeze(FreezeFrames/60f);
            yield return null;
            level.Shake();
            sprite.Visible = (flash.Visible = false);
            if (!oneUse)
                outline.Visible = true;
            // The pickup is pushed behind most things while collected. Respawn restores depth
            // -100.
            Depth = 8999;
            // The routine waits the same freeze length again before the shatter effects, which are
            // aimed along the player's current speed.
            yield return (float)FreezeFrames/60f;
            float direction = Calc.Angle(player.Speed);
            // Two bursts go out at plus and minus 90 degrees from the player's motion direction.
            level.ParticlesFG.Emit(p_shatter, 5, Position, Vector2.One * 4f, direction - (float)Math.PI / 2f);
            level.ParticlesFG.Emit(p_shatter, 5, Position, Vector2.One * 4f, direction + (float)Math.PI / 2f);
            SlashFx.Burst(Position, direction);

            if (oneUse)
                RemoveSelf();
        }

    }
}
