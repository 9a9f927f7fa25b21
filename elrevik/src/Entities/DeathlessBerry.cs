/*
 * A golden strawberry that only appears in the furthest room reached this session. Unless
 * alwaysSpawn or cheat mode is on, it also needs the current area mode to be completed. In Added
 * it removes the base berry's sprites and rebuilds the sprite, wigglers, bloom and light around a
 * configurable sprite sheet. Update swaps the static gold and ghost glow particle types for its
 * own coloured copies only during base.Update, then restores them.
 */
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;
using System;

namespace Celeste.Mod.elrevik.Entities;

[CustomEntity(["ElreVik/DeathlessBerry"]), RegisterStrawberry(tracked: false, blocksCollection: true)]
public class DeathlessBerry : Strawberry
{
    public string _tag;
    private ParticleType P_SilverGlow;

    private ParticleType P_SilverGhostGlow;

    /// <summary>
    /// Static, so each new berry overwrites it with whatever Strawberry holds when that berry is
    /// built.
    /// </summary>
    private static ParticleType P_OrigGoldGlow;

    private static ParticleType P_OrigGhostGlow;

    private Sprite deathlessSprite;

    private string BerryPath = "collectables/GH_silverBerry/";

    private string GhostBerryPath = "collectables/GH_ghostDeathlessBerry/";

    private readonly bool alwaysSpawn;

    private string[] loops;

    private string[] ghostLoops;

    public DeathlessBerry(EntityData data, Vector2 offset, EntityID gid) : base(data, offset, gid)
    {
        Golden = true;
        Collider = Helpers.HitboxParser.Parse(data.String("Hitbox", "R,14,14,-7,-7"));
        // Entries are split on ';'. Entry 0 holds the idle loop frames and entry 1 the collect
        // frames.
        loops = data.String("LoopFramesList", "0-5,0-5,0-5,0-5,0-7;7-11").Split(';');
        ghostLoops = data.String("GhostLoopFramesList", "0-6,0-6,0-6,0-6,0-7;7-11").Split(';');
        alwaysSpawn = data.Bool("alwaysSpawn", false);
        _tag = data.String("tag", "GH_deathlessberry1");
        BerryPath = data.String("sprite", "collectables/GH_silverBerry/");
        GhostBerryPath = data.String("ghostSprite", "collectables/GH_ghostDeathlessBerry/");
        if (!BerryPath.EndsWith("/")) BerryPath += "/";
        if (!GhostBerryPath.EndsWith("/")) GhostBerryPath += "/";
        string[] glowColors = data.String("GlowColors", "BABBC0,#6A8497").Split(',');
        // Copies the vanilla glow particle and overrides only its two colours.
        P_SilverGlow = new ParticleType(Strawberry.P_Glow)
        {
            Color = Calc.HexToColor(glowColors[0]),
            Color2 = Calc.HexToColor(glowColors[1])
        };
        glowColors = data.String("GhostGlowColors", "818E9E,#36585B").Split(',');
        P_SilverGhostGlow = new ParticleType(Strawberry.P_Glow)
        {
            Color = Calc.HexToColor(glowColors[0]),
            Color2 = Calc.HexToColor(glowColors[1])
        };
        P_OrigGoldGlow = Strawberry.P_GoldGlow;
        P_OrigGhostGlow = Strawberry.P_GhostGlow;
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);
        Session session = (scene as Level)?.Session;
        // The berry is removed when the current room is not the furthest seen one, or when the
        // mode is not completed and neither override applies. If the scene has no Level session,
        // it stays.
        if (session != null && (session.FurthestSeenLevel != session.Level || (!alwaysSpawn && !SaveData.Instance.CheatMode && !SaveData.Instance.Areas_Safe[session.Area.ID].Modes[(int)session.Area.Mode].Completed)))
        {
            RemoveSelf();
            return;
        }
        // ToArray takes a copy because removing components while iterating the live list is not
        // allowed.
        foreach (Component item in base.Components.ToArray())
        {
            if (item is Sprite)
                item.RemoveSelf();
        }
        if (isGhostBerry) 
        {
            deathlessSprite = CreateGhostSprite();
            deathlessSprite.Color = Color.White * 0.8f;
        }
        else
        {
            deathlessSprite = CreateGoldSprite();
        }
        // The base class's sprite field is pointed at the new sprite so the base animation and
        // collect logic drive it.
        sprite = deathlessSprite;
        sprite.OnFrameChange = OnAnimate;
        wiggler = Wiggler.Create(0.4f, 4f, delegate (float v)
        {
            sprite.Scale = Vector2.One * (1f + v * 0.35f);
        });
        Add(wiggler);
        rotateWiggler = Wiggler.Create(0.5f, 4f, delegate (float v)
        {
            sprite.Rotation = MathHelper.ToRadians(v * 30f);
        });
        Add(rotateWiggler);
        // Golden is set in the constructor, so this bloom uses 0.5.
        Add(bloom = new BloomPoint(Golden || Moon || isGhostBerry ? 0.5f : 1f, 12f));
        Add(light = new VertexLight(Color.White, 1f, 16, 24));
        Add(lightTween = light.CreatePulseTween());
        Add(deathlessSprite);
    }

    private Sprite CreateGoldSprite()
    {
        Sprite spr = new Sprite(GFX.Game, BerryPath);
        spr.AddLoop("idle", "idle", 0.08f, Calc.ReadCSVIntWithTricks(loops[0]));
        spr.Add("collect", "idle", 0.07f, Calc.ReadCSVIntWithTricks(loops[1]));
        spr.Play("idle");
        spr.CenterOrigin();
        return spr;
    }

    private Sprite CreateGhostSprite()
    {
        Sprite spr = new Sprite(GFX.Game, GhostBerryPath);
        spr.AddLoop("idle", "idle", 0.08f, Calc.ReadCSVIntWithTricks(ghostLoops[0]));
        spr.Add("collect", "idle", 0.07f, Calc.ReadCSVIntWithTricks(ghostLoops[1]));
        spr.Play("idle");
        spr.CenterOrigin();
        return spr;
    }

    public override void Update()
    {
        // The swap covers only base.Update, so glow particles emitted there use the silver
        // colours, while other berries keep the vanilla types.
        Strawberry.P_GoldGlow = P_SilverGlow;
        Strawberry.P_GhostGlow = P_SilverGhostGlow;
        base.Update();
        Strawberry.P_GoldGlow = P_OrigGoldGlow;
        Strawberry.P_GhostGlow = P_OrigGhostGlow;
    }
}
