/*
 * A pickup that gives dashes and stamina, freezes the game briefly and, while frozen, keeps
 * buffered button presses alive. The constructor reads every option from map data and builds the
 * visuals. Added installs the shared VirtualButton hook once, and SceneEnd removes it. OnPlayer
 * consumes the pickup: it applies the refill, turns off collision, starts BufferRefillRoutine and
 * arms respawnTimer. The routine sets doextend during the freeze and clears it once the freeze
 * ends. Update then counts respawnTimer down to Respawn, unless the pickup is one-use and removes
 * itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Celeste;
using Celeste.Mod.Entities;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.elrevik.Entities;

[CustomEntity("ElreVik/BufferRefill")]
public class BufferRefill : Entity
{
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

    /// <summary>
    /// Static, so it is shared by every refill in the scene; the last routine to run decides it.
    /// </summary>
    internal static bool doextend;

    // Parameters
    private int FreezeFrames = 3; // how long the game freezes

    private bool ExtendBuffer = true;

    private int DashRefill = 0;

    private int MaxDashCollect = 0;

    private float StaminaRefill = 0;

    private float MaxStaminaCollect = -1;

    private float respawnTime;

    /// <summary>
    /// Hooked into every VirtualButton.Update, so it runs once per button per frame.
    /// </summary>
    internal static void VBUpdateHook(On.Monocle.VirtualButton.orig_Update orig, VirtualButton self)
    {
        // Adds one frame of DeltaTime back before orig runs, so the countdown orig applies nets to
        // zero. A buffered press then keeps its remaining buffer time for as long as a freeze
        // lasts or a refill's extension is active.
        if ((BufferRetainingFreezeFrames._Enabled && Engine.FreezeTimer > 0) || doextend) self.bufferCounter += Engine.DeltaTime;
        orig(self);
    }

    /// <summary>
    /// Shared with BufferRetainingFreezeFrames so the hook is installed only once, whichever entity
    /// is added first.
    /// </summary>
    internal static bool hasVBH = false;

    private string spritePath = "objects/GC_BufferRefill/";

    private string LoopFrames = "0*3,1-3,4*3,0-2,3*3,4,0-1,2*3,3-4,0,1*3,2-4";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public BufferRefill(EntityData data, Vector2 offset)
    : base(data.Position + offset)
    {
        Collider = Helpers.HitboxParser.Parse(data.String("Hitbox", "R,16,16,-8,-8"));
        Add(new PlayerCollider(OnPlayer));
        respawnTime = data.Float("RespawnTime", 2.5f);
        oneUse = respawnTime < 0; // if respawnTime is negative, this is a one-use-only bufferrefill
        spritePath = data.String("sprite", "objects/GC_BufferRefill");
        // Asset names are built as spritePath plus "outline", "idle" or "flash", so a trailing
        // slash is required.
        if (!spritePath.EndsWith("/")) spritePath += "/";
        LoopFrames = data.String("LoopFrames", "0*3,1-3,4*3,0-2,3*3,4,0-1,2*3,3-4,0,1*3,2-4");

        p_shatter = Refill.P_Shatter;
        p_regen = Refill.P_Regen;
        p_glow = Refill.P_Glow;

        Add(outline = new Image(GFX.Game[spritePath + "outline"]));
        outline.CenterOrigin();
        outline.Visible = false;
        Add(sprite = new Sprite(GFX.Game, spritePath + "idle"));
        // ReadCSVIntWithTricks expands "a-b" ranges and "a*n" repeats into the frame index list of
        // the idle loop.
        sprite.AddLoop("idle", "", 0.1f, Calc.ReadCSVIntWithTricks(LoopFrames));
        sprite.Play("idle");
        sprite.CenterOrigin();
        Add(flash = new Sprite(GFX.Game, spritePath + "flash"));
        flash.Add("flash", "", 0.05f);
        flash.OnFinish = delegate
        {
            flash.Visible = false;
        };
        flash.CenterOrigin();
        Add(wiggler = Wiggler.Create(1f, 4f, delegate (float v)
        {
            // The wiggler value v scales both sprites around 1, so v = 1 gives 1.2x.
            sprite.Scale = flash.Scale = Vector2.One * (1f + v * 0.2f);
        }));
        Add(new MirrorReflection());
        Add(bloom = new BloomPoint(0.8f, 16f));
        Add(light = new VertexLight(Color.White, 1f, 16, 48));
        Add(sine = new SineWave(0.6f, 0f));
        sine.Randomize();
        UpdateY();
        base.Depth = -100;
        DashRefill = data.Int("DashRefill", 0);
        MaxDashCollect = data.Int("MaxDashCollect", 0);
        StaminaRefill = data.Float("StaminaRefill", 0);
        MaxStaminaCollect = data.Float("MaxStaminaCollect", -1);
        FreezeFrames = data.Int("FreezeFrames", 3);
        ExtendBuffer = data.Bool("ExtendBuffer", true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Added(Scene scene)
    {
        base.Added(scene);
        level = SceneAs<Level>();
        // 默认关闭
        doextend = false;
        // Only a refill with ExtendBuffer enabled installs the hook.
        if (!hasVBH && ExtendBuffer)
        {
            On.Monocle.VirtualButton.Update += VBUpdateHook;
            hasVBH = true;
        }
    }

    public override void SceneEnd(Scene scene)
    {
        // Clearing hasVBH lets the first extending entity of the next scene install the hook
        // again.
        On.Monocle.VirtualButton.Update -= VBUpdateHook;
        hasVBH = false;
        base.SceneEnd(scene);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        // && binds before ||. A reusable refill that has been taken keeps counting down. Once
        // Collidable comes back, it falls through to the glow branch.
        if (respawnTimer > 0f || !Collidable && !oneUse)
        {
            respawnTimer -= Engine.DeltaTime;
            // With the default RespawnTime of 2.5 this fires after about 150 updates at 60 fps.
            if (respawnTimer <= 0f)
            {
                Respawn();
            }
        }
        else if (base.Scene.OnInterval(0.1f))
        {
            // Glow particles appear only while the refill is idle and collectable.
            level.ParticlesFG.Emit(p_glow, 1, Position, Vector2.One * 5f);
        }
        UpdateY();
        // At 4 per second the light fades fully in or out in about a quarter second, and the bloom
        // follows at 0.8 of it.
        light.Alpha = Calc.Approach(light.Alpha, sprite.Visible ? 1f : 0f, 4f * Engine.DeltaTime);
        bloom.Alpha = light.Alpha * 0.8f;
        if (base.Scene.OnInterval(2f) && sprite.Visible)
        {
            flash.Play("flash", restart: true);
            flash.Visible = true;
        }
        
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Respawn()
    {
        // Guarded so that a second call while already active plays no sound and emits no
        // particles.
        if (!Collidable)
        {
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
    public void UpdateY()
    {
        // Bobs the sprite, flash and bloom up to 2 pixels up and down, in step with the sine wave.
        flash.Y = sprite.Y = bloom.Y = sine.Value * 2f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render()
    {
        if (sprite.Visible)
        {
            // The outline is drawn only while the crystal is visible, not while just the respawn
            // outline shows.
            sprite.DrawOutline();
        }
        base.Render();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayer(Player player)
    {
        // The player collects when at or below MaxDashCollect dashes, when MaxStaminaCollect is
        // left at -1, or when stamina is at most MaxStaminaCollect. With the defaults 0 and -1,
        // any touch collects. With MaxStaminaCollect 50, one dash and 80 stamina, the player does
        // not collect.
        if (player.Dashes <= MaxDashCollect || !(Math.Abs(MaxStaminaCollect - -1f) > 0.1 && player.Stamina > MaxStaminaCollect))
        {
            // Max never lowers the dash count, so the default DashRefill of 0 leaves dashes
            // unchanged.
            player.Dashes = Math.Max(player.Dashes, DashRefill);
            // Stamina is capped at 110: 100 stamina plus a refill of 20 becomes 110.
            player.Stamina = MathF.Min(player.Stamina + StaminaRefill, 110f);
            Audio.Play("event:/game/general/diamond_touch", Position);
            Input.Rumble(RumbleStrength.Light, RumbleLength.Medium);
            Collidable = false;
            Add(new Coroutine(BufferRefillRoutine(player)));
            // A negative respawnTime leaves this at or below zero, so a one-use refill never
            // counts down.
            respawnTimer = respawnTime;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator BufferRefillRoutine(Player player)
    {
        if (ExtendBuffer) doextend = true;
        // FreezeFrames becomes seconds at 60 fps: 3 frames is 0.05 s.
        Celeste.Freeze((float)FreezeFrames / 60);
        yield return null;
        // The freeze is over, so the extension ends here, whatever other refills updated meanwhile.
        doextend = false;
        level.Shake(0.3f);
        sprite.Visible = flash.Visible = false;
        if (!oneUse)
        {
            outline.Visible = true;
        }
        // Moves the outline left behind into the background.
        base.Depth = 8999;
        // Waits the same freeze length again before shattering.
        yield return (float)FreezeFrames / 60;
        float direction = Calc.Angle(player.Speed);
        // Two bursts go perpendicular to the player's direction of motion, one to each side.
        level.ParticlesFG.Emit(p_shatter, 5, Position, Vector2.One * 4f, direction - (float)Math.PI / 2f);
        level.ParticlesFG.Emit(p_shatter, 5, Position, Vector2.One * 4f, direction + (float)Math.PI / 2f);
        SlashFx.Burst(Position, direction);
        if (oneUse)
        {
            RemoveSelf();
        }
        yield break;
    }    
}
