/*
 * A golden-flagged strawberry that spawns only in the furthest room seen in the session. Unless
 * alwaysSpawn or cheat mode is on, it also needs the current area mode to be completed. In Added
 * it replaces the base class's sprites with its own idle sprite or, if already collected, a faded
 * ghost sprite. Its glow colours come from map data and are applied by temporarily swapping the
 * shared static glow particle types around each base update.
 */
using Celeste.Mod.Entities;
using System;
using Microsoft.Xna.Framework;
using Monocle;
namespace Celeste.Mod.elrevik.Entities {
    [CustomEntity("ElreVik/DeathlessBerry")]
    [RegisterStrawberry(false, true)]
    public class DeathlessBerry : Strawberry {
        private string BerryPath = "collectables/GH_silverBerry/";
        private string GhostBerryPath = "collectables/GH_ghostDeathlessBerry/";
        public string _tag;
        private ParticleType P_SilverGlow;
        private ParticleType P_SilverGhostGlow;
        private static ParticleType P_OrigGoldGlow;
        private static ParticleType P_OrigGhostGlow;
        private Sprite deathlessSprite;
        private readonly bool alwaysSpawn;
        
        public DeathlessBerry(EntityData data, Vector2 offset, EntityID gid)
            : base(data, offset, gid) {
            // Golden makes the base strawberry behave as a golden berry.
            Golden = true;
            alwaysSpawn = data.Bool("alwaysSpawn", false);
            _tag = data.String("tag", "GH_deathlessberry1");
            BerryPath = data.String("sprite", "collectables/GH_silverBerry/");
            GhostBerryPath = data.String("ghostSprite", "collectables/GH_ghostDeathlessBerry/");
            if (!BerryPath.EndsWith("/")) BerryPath += "/";
            if (!GhostBerryPath.EndsWith("/")) GhostBerryPath += "/";

            string colors = data.String("GlowColors", "BABBC0,#6A8497");
            string[] col_split = colors.Split(',');
            Color color1 = Calc.HexToColor(col_split[0]);
            // GlowColors needs at least two comma-separated entries, and the same holds for
            // GhostGlowColors.
            Color color2 = Calc.HexToColor(col_split[1]);
            P_SilverGlow = new ParticleType(P_Glow) {
                Color = color1,
                Color2 = color2
            };

            colors = data.String("GhostGlowColors", "818E9E,#36585B");
            col_split = colors.Split(',');
            color1 = Calc.HexToColor(col_split[0]);
            color2 = Calc.HexToColor(col_split[1]);
            P_SilverGhostGlow = new ParticleType(P_Glow) {
                Color = color1,
                Color2 = color2
            };

            // The vanilla glow types are captured here so that Update can put them back after each
            // swap.
            P_OrigGoldGlow = P_GoldGlow;
            P_OrigGhostGlow = P_GhostGlow;

        }

        public override void Added(Scene scene) {
            base.Added(scene);
            Session session = (scene as Level)?.Session;
            // The berry is removed when the current room isn't the furthest seen one. It is also
            // removed when alwaysSpawn and cheat mode are both off and this area mode isn't
            // completed.
            if (session != null && (session.FurthestSeenLevel != session.Level || (!alwaysSpawn &&
                !SaveData.Instance.CheatMode && !SaveData.Instance.Areas_Safe[session.Area.ID].Modes[(int)session.Area.Mode].Completed))) {
                RemoveSelf();
            }
            else {
                // Iterating over a copy lets sprites be removed from Components during the loop.
                foreach (Component item in base.Components.ToArray()) {
                    Sprite sprite = item as Sprite;
                    if (sprite != null) sprite.RemoveSelf();
                }

                if (SaveData.Instance.CheckStrawberry(ID)) {
                    deathlessSprite = CreateGhostSprite();
                    deathlessSprite.Color = Color.White * 0.8f;
                }
                else {
                    deathlessSprite = CreateGoldSprite();
                }
                
                // Assigning the base sprite field makes the inherited strawberry logic animate
                // this sprite.
                this.sprite = deathlessSprite;
                Add(deathlessSprite);
            }
        }

        private Sprite CreateGoldSprite() {
            Sprite sprite = new Sprite(GFX.Game, BerryPath);
            // The idle loop plays frames 0–5 four times, then 0–7. The "collect" animation uses
            // frames 7–11.
            sprite.AddLoop("idle", "idle", 0.08f, Calc.ReadCSVIntWithTricks("0-5,0-5,0-5,0-5,0-7"));
            sprite.Add("collect", "idle", 0.07f, Calc.ReadCSVIntWithTricks("7-11"));
            sprite.Play("idle");
            sprite.CenterOrigin();
            return sprite;
        }

        private Sprite CreateGhostSprite() {
            Sprite sprite = new Sprite(GFX.Game, GhostBerryPath);
            sprite.AddLoop("idle", "idle", 0.08f, Calc.ReadCSVIntWithTricks("0-6,0-6,0-6,0-6,0-7"));
            sprite.Add("collect", "idle", 0.07f, Calc.ReadCSVIntWithTricks("7-11"));
            sprite.Play("idle");
            sprite.CenterOrigin();
            return sprite;
        }

        public override void Update() {
            // The glow types are static and shared by every berry. The custom types are swapped in
            // only for the duration of base.Update, then restored, so other strawberries keep the
            // vanilla colours.
            P_GoldGlow = P_SilverGlow;
            P_GhostGlow = P_SilverGhostGlow;
            base.Update();
            P_GoldGlow = P_OrigGoldGlow;
            P_GhostGlow = P_OrigGhostGlow;
        }
    }
}
