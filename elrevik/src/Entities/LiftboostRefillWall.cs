#define ARROWS

using System.Collections;
using System.Collections.Generic;
using System;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.RuntimeDetour;
using Celeste.Mod.Entities;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Celeste.Mod.elrevik.Entities
{
    [CustomEntity("ElreVik/LiftboostRefillWall")]
    public class LiftboostRefillWall : Entity
    {
        internal static bool Exists;

        public static ParticleType P_Shatter = Refill.P_Shatter;
        public static ParticleType P_Regen = Refill.P_Regen;
        public static ParticleType P_Glow = Refill.P_Glow;
        
        private Level level;
        private bool oneUse;
        private int FreezeFrames;
        private bool FieldMode;
        private Vector2 LiftBoost;
        private float LiftboostTimer;
        private bool RedirectX;
        private int DashRefill;
        private float StaminaRefill;
        private Color FillColor;
        private Color OutlineColor;
        private float innerAlpha;
        private float outerAlpha;
        private float arrowAlpha;

        private ParticleType p_shatter;
        private ParticleType p_regen;
        private ParticleType p_glow;
        private float respawnTimer;
        private float RespawnTime;

        private List<ArrowParticle> arrows = new List<ArrowParticle>();
        private int ArrowCount = 60;
        private Color ArrowColor = Calc.HexToColor("ffffff");
        private const float ArrowInset = 2f;
        private Vector2 adir;

        private ColorStates colorStates;

        

        public LiftboostRefillWall(Vector2 position)
            : base(position)
        {
            base.Add(new PlayerCollider(OnPlayer));
            p_shatter = P_Shatter;
            p_regen = P_Regen;
            p_glow = P_Glow;
            Add(new MirrorReflection());
            colorStates = ColorStates.Normal;
            Depth = 100;
        }

        public LiftboostRefillWall(EntityData data, Vector2 offset) : this(data.Position + offset)
        {
            base.Collider = new Hitbox(data.Width, data.Height);
            RespawnTime = data.Float("RespawnTime", 2.5f);
            LiftBoost = new Vector2(data.Float("XSpeed", 247f), data.Float("YSpeed", -69f));
            LiftboostTimer = data.Float("LiftboostTimer", 0.16f);
            oneUse = RespawnTime < 0;
            FreezeFrames = data.Int("FreezeFrames", 3);
            RedirectX = data.Bool("RedirectX", true);
            FillColor = data.HexColor("FillColor", new Color(5, 16, 209, 25));
            OutlineColor = data.HexColor("OutlineColor", new Color(66, 120, 245,255));
            DashRefill = data.Int("DashRefill", 0);
            StaminaRefill = data.Float("StaminaRefill", 110f);
            ArrowCount = (int)(Width * Height / 48f);
            ArrowColor = data.HexColor("ArrowColor", Calc.HexToColor("ffffff"));
            FieldMode = data.Bool("FieldMode", false);
            string FCHex = data.String("FillColor", "#0510D1");
            innerAlpha = FCHex.Length < 8 ? 1f : Convert.ToByte(FCHex.Substring(FCHex.Length - 2, 2), 16) / 255f;
            string OCHex = data.String("OutlineColor", "#5F8DF7");
            outerAlpha = OCHex.Length < 8 ? 1f : Convert.ToByte(OCHex.Substring(OCHex.Length - 2, 2), 16) / 255f;
            string ACHex = data.String("ArrowColor", "FFFFFF");
            arrowAlpha = ACHex.Length < 8 ? 1f : Convert.ToByte(ACHex.Substring(ACHex.Length - 2, 2), 16) / 255f;
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            level = base.SceneAs<Level>();
            arrows.Clear();
            adir = Calc.SafeNormalize(LiftBoost, Vector2.One);
            if (RedirectX && ArrowCount % 2 == 1)
            {
                ArrowCount += 1;
            }
            for (int i = 0; i < ArrowCount; i++)
            {
                float percent = (float)i / ArrowCount;
                float x = percent * Width % Width;
                float y = i * 17.37f % 1 * Height;
                Vector2 position = new Vector2(x, y) + new Vector2(Calc.Range(Calc.Random, -3f, 3f), Calc.Range(Calc.Random, -3f, 3f));
                position.X = Calc.Clamp(position.X, ArrowInset, Width - ArrowInset);
                position.Y = Calc.Clamp(position.Y, ArrowInset, Height - ArrowInset);
                float direction = 1f;
                if (RedirectX && i % 2 == 0)
                {
                    direction = -1f;
                }
                arrows.Add(new ArrowParticle
                {
                    Position = position,
                    Speed = Calc.Range(Calc.Random, 22f, 36f),
                    Length = Calc.Range(Calc.Random, 2f, 4f),
                    Direction = direction
                });
            }
        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            Exists = true;
            elrevikModule.liftBoostTimeLeft = 0;
            if (elrevikModule.liftBoostHook is null) { 
                MethodInfo liftboost = typeof(Player).GetProperty("LiftBoost", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetGetMethod(true); elrevikModule.liftBoostHook = new Hook(
                    liftboost,
                    (Func<elrevikModule.OrigLiftBoost, Player, Vector2>)elrevikModule.ModLiftBoost
                );
            }
        }

        public override void SceneEnd(Scene scene)
        {
            elrevikModule.liftBoostHook?.Dispose();
            elrevikModule.liftBoostHook = null;
            base.SceneEnd(scene);
            Exists = false;
        }

        public override void Update()
        {
            base.Update();
            if (respawnTimer > 0f || !Collidable && !oneUse)
            {
                respawnTimer -= Engine.DeltaTime;
                if (respawnTimer <= 0f)
                {
                    Respawn();
                }
            }
            else
            {
                if (base.Scene.OnRawInterval(0f))
                {
                    level.ParticlesFG.Emit(p_glow, 1, base.Center, new Vector2(Width / 2f, Height / 2f));
                }
            }
            if (Collidable)
            {
                for (int j = 0; j < arrows.Count; j++)
                {
                    ArrowParticle arrow = arrows[j];
                    Vector2 vector = adir;
                    vector.X *= arrow.Direction;
                    arrow.Position += vector * arrow.Speed * Engine.DeltaTime;
                    float minX = ArrowInset;
                    float maxX = Width - ArrowInset;
                    float minY = ArrowInset;
                    float maxY = Height - ArrowInset;
                    if (arrow.Position.X < minX)
                    {
                        arrow.Position.X = maxX;
                    }
                    if (arrow.Position.X > maxX)
                    {
                        arrow.Position.X = minX;
                    }
                    if (arrow.Position.Y < minY)
                    {
                        arrow.Position.Y = maxY;
                    }
                    if (arrow.Position.Y > maxY)
                    {
                        arrow.Position.Y = minY;
                    }
                    arrows[j] = arrow;
                }
            }
        }
        private void Respawn()
        {
            if (!Collidable)
            {
                Collidable = true;
                colorStates = ColorStates.Normal;
                Depth = 100;
                Audio.Play("event:/game/general/diamond_return", Position);
                level.ParticlesFG.Emit(p_regen, 16, base.Center, Vector2.One * 2f);
            }
        }
        public override void Render()
        {
            Camera camera = SceneAs<Level>().Camera;
            bool outOfView = base.Right < camera.Left || base.Left > camera.Right || base.Bottom < camera.Top || base.Top > camera.Bottom;
            if (!outOfView)
            {
                Color colorFill = ColorDetermine(true);
                Color colorOutline = ColorDetermine(false);
                if (respawnTimer > 0f)
                {
                   
                        int dash = 0;
                        float remainder = mod(base.Width, 8f);
                        if (remainder != 0f)
                        {dash += (int)MathF.Floor(remainder / 2f); }
                        while (dash < base.Width - (remainder == 0f ? 0 : 8))
                        {
                            Draw.Line(base.TopLeft + Vector2.UnitX * (dash + 2), base.TopLeft + Vector2.UnitX * (dash + 6), colorOutline);
                            Draw.Line(base.BottomLeft + Vector2.UnitX * (dash + 2), base.BottomLeft + Vector2.UnitX * (dash + 6), colorOutline);
                            dash += 8;
                        }
                        dash = 0;
                        remainder = mod(base.Height, 8f);
                        if (remainder != 0f)
                        {dash += (int)MathF.Floor(remainder / 2f); }
                        while (dash < base.Height - (remainder == 0f ? 0 : 8))
                        {
                            Draw.Line(base.TopLeft + Vector2.UnitY * (dash + 2), base.TopLeft + Vector2.UnitY * (dash + 6), colorOutline);
                            Draw.Line(base.TopRight + Vector2.UnitY * (dash + 2), base.TopRight + Vector2.UnitY * (dash + 6), colorOutline);
                            dash += 8;
                        }
                         
                }
                else
                {
                    Draw.HollowRect(base.X - 1f, base.Y - 1f, base.Width + 2f, base.Height + 2f, colorOutline * outerAlpha);
                    Draw.Rect(base.X + 1f, base.Y + 1f, base.Width - 2f, base.Height - 2f, colorFill * innerAlpha);
                    if (Collidable && this.arrowAlpha != 0f)
                    {
                     #if ARROWS 
                        Color arrowColor = this.ArrowColor * this.arrowAlpha;
                        foreach (ArrowParticle arrow in this.arrows)
                        {
                            Vector2 vector = this.adir;
                            vector.X *= arrow.Direction;
                            Vector2 normal = new Vector2(-vector.Y, vector.X);
                            Vector2 position = this.Position + arrow.Position;
                            float size = arrow.Length * 0.5f;
                            Vector2 arrowTip = position + vector * size;
                            float backSize = 3.5f;
                            float sideSize = 2.5f;
                            Draw.Line(arrowTip, arrowTip - vector * backSize + normal * sideSize, arrowColor);
                            Draw.Line(arrowTip, arrowTip - vector * backSize - normal * sideSize, arrowColor);
                        }
                        #endif
                    }
                }
            }
        }
        protected float mod(float x, float m)
        {
            return (x % m + m) % m;
        }
        private Color ColorDetermine(bool fill)
        {
            Color result;
            switch (colorStates)
            {
                case ColorStates.WhiteFlash:
                    result = Color.White * 0f;
                    break;
                case ColorStates.Normal:
                    result = fill ? FillColor : OutlineColor;
                    break;
                case ColorStates.Outline:
                    result = fill ? Color.Transparent : new Color(128, 128, 128, 255) * 0.25f;
                    break;
                default:
                    throw new Exception("InvalidColorState");
            }
            return result;
        }

        private void OnPlayer(Player player)
        {
            Vector2 finalLB = LiftBoost;
            if (RedirectX)
            {
                float x_dir = 1f;
                if ((player.Speed.X != 0f && player.Speed.X * finalLB.X < 0f) || (player.moveX != 0f && player.Speed.X == 0f && finalLB.X * player.moveX < 0f) || (player.moveX == 0f && player.Speed.X == 0f && finalLB.X * (float)player.Facing < 0f))
                {
                    x_dir = -1f;
                }
                finalLB.X *= x_dir;
            }
            player.LiftSpeedGraceTime = LiftboostTimer;
            player.liftSpeedTimer = LiftboostTimer;
            player.currentLiftSpeed = finalLB;
            player.lastLiftSpeed = finalLB;
            if (RedirectX)
            {
                player.Add(new Coroutine(this.LiftBoostCoroutine(player, finalLB, LiftboostTimer), true));
            }
            player.Dashes = Math.Max(player.Dashes, DashRefill);
            player.Stamina = Math.Min(110f, player.Stamina + StaminaRefill);
            if (!FieldMode)
            {
                Audio.Play("event:/game/general/diamond_touch", Position);
                Input.Rumble(RumbleStrength.Light, RumbleLength.Medium);
                Collidable = false;
                Add(new Coroutine(RefillRoutine(player), true));
                colorStates = ColorStates.Outline;
                respawnTimer = RespawnTime;
            }
        }
        private IEnumerator LiftBoostCoroutine(Player player, Vector2 lb, float timeLeft)
        {
            while (timeLeft > 0f)
            {
                timeLeft -= Engine.DeltaTime;
                elrevikModule.liftBoostTimeLeft = timeLeft;
                yield return null;
            }
            yield break;
        }

        private IEnumerator RefillRoutine(Player player)
        {
            Celeste.Freeze((float)this.FreezeFrames / 60f);
            level.Shake(0.3f);
            Depth = 8999;
            yield return null;
            if (oneUse)
            {
                RemoveSelf();
            }
            yield break;
        }

        private float LineAmplitude(float seed, float index)
        {
            return (float)(Math.Sin(seed + index / 16f + Math.Sin(seed * 2f + index / 32f) * ((float)Math.PI * 2f)) + 1.0) * 1.5f;
        }

        private class Edge
        {
            public LiftboostRefillWall Parent;
            public bool Visible;
            public Vector2 A, B;
            public Vector2 Min, Max;
            public Vector2 Normal;
            public Vector2 Perpendicular;
            public float[] Wave;
            public float Length;

            public Edge(LiftboostRefillWall parent, Vector2 a, Vector2 b)
            {
                this.Parent = parent;
                this.Visible = true;
                this.A = a;
                this.B = b;
                Min = new Vector2(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y));
                Max = new Vector2(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
                Normal = Calc.SafeNormalize(b - a);
                Perpendicular = -Calc.Perpendicular(Normal);
                Length = (a - b).Length();
            }

            public void UpdateWave(float time)
            {
                if (Wave == null || Wave.Length <= Length)
                {
                    Wave = new float[(int)Length + 2];
                }
                for (int i = 0; i <= Length; i++)
                {
                    Wave[i] = GetWaveAt(time, i, Length);
                }
            }

            private float GetWaveAt(float offset, float along, float length)
            {
                if (along <= 1f || along >= length - 1f)
                {
                    return 0f;
                }
                float input = offset + along * 0.25f;
                float wave = (float)(Math.Sin(input) * 2.0 + Math.Sin(input * 0.25f));
                return 1f + wave * Ease.SineInOut(Calc.YoYo(along / length));
            }

            public bool InView(ref Rectangle view)
            {
                return view.Left < Parent.X + Max.X && view.Right > Parent.X + Min.X && view.Top < Parent.Y + Max.Y && view.Bottom > Parent.Y + Min.Y;
            }
        }

        private struct ArrowParticle
        {
            public Vector2 Position;

            public float Speed;

            public float Length;

            public float Direction;
        }

        private enum ColorStates
        {
            WhiteFlash,
            Normal,
            Outline
        }
    }
}
