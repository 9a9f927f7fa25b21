/*
 * Recolours the player's dash particles and cycles the dash trail through a configurable colour
 * list. Only the first controller in a scene stays; duplicates remove themselves in Added. The
 * original colours of the three vanilla dash particle types are kept in a static array and
 * restored on removal or scene end. The trail hook and the SpeedrunTool registration are installed
 * once per scene, guarded by hasRPH. Static flags carry the active state between controller
 * instances.
 */
using System;
using System.Collections.Generic;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
namespace Celeste.Mod.elrevik.Entities
{
    
    [CustomEntity("ElreVik/DashTrailController")]
    [Tracked(false)]
    public class DashTrailController : Entity
    {
        internal static bool hasRPH = false;
        internal static bool hasDTC=false;
        internal Color color1, color2;
        internal static bool replaced = false;
        internal List<Color> trailColors = new List<Color>();
        internal static int trailIndex = 0;
        /// <summary>
        /// Slots equal to Color.Transparent (the array default) count as not yet saved. SaveColors
        /// fills only those slots, so the first captured vanilla colours are never overwritten by
        /// already-replaced ones.
        /// </summary>
        internal static Color[] prevColors = new Color[6];
        internal static bool RemovedLast = false;
        private bool resetOnEachDash=false;

        public DashTrailController(EntityData data, Vector2 offset) {
            resetOnEachDash = data.Bool("ResetOnEachDash", false);
            // With ResetOnEachDash on, every dash restarts the trail cycle at the first colour.
            if(resetOnEachDash) this.Add(new DashListener(OnDash));
            string colors_str = data.String("ParticleColors", "ffffff,#000000");
            string[] colors_split = colors_str.Split(',');
            color1 = Calc.HexToColor(colors_split[0]);
            // ParticleColors needs at least two comma-separated entries. Only the first two are
            // read.
            color2 = Calc.HexToColor(colors_split[1]);

            string tcolors = data.String("TrailColors", "ffffff,#000000,7d7d7d");
            colors_split = tcolors.Split(',');
            trailColors.Clear();

            foreach (var col in colors_split) {
                trailColors.Add(Calc.HexToColor(col));
            }
        }

        private void OnDash(Vector2 dir)
        {
            trailIndex = 0;
        }

        public override void Added(Scene scene) {
            if(this != scene.Entities.FindFirst<DashTrailController>()) {
                RemoveSelf();
                return;
            }
            base.Added(scene);
            // The hook and interop are attached only when hasRPH is false. SceneEnd detaches them
            // and clears the flag.
            if (!hasRPH) { On.Celeste.Player.GetCurrentTrailColor += GetCurrentTrailColorHook; Helpers.SpeedrunToolInterop.Register(SRTsave, SRTload); }
            SaveColors();
            hasRPH = true;
            hasDTC = true;
            replaced = true;
            // When the RemoveForcedDashTrail setting is on, vanilla colours are restored instead
            // of replaced.
            if(!elrevikModule.Settings.RemoveForcedDashTrail)
                ReplaceParticles(color1, color2);
            else ResetColors();
        }

        public override void Update()
        {
            base.Update();
            // Removed and SceneEnd set RemovedLast, for example when a duplicate controller
            // removes itself. The surviving controller's next update reapplies its colours and
            // reactivates the trail hook.
            if (RemovedLast)
            {
                hasDTC = true;
                ReplaceParticles(color1, color2);
                RemovedLast = false;
            }
        }

        public override void Removed(Scene scene)
        {
            ResetColors();
            replaced = false;
            base.Removed(scene);
            hasDTC = false;
            RemovedLast = true;
        }

        public override void SceneEnd(Scene scene)
        {
            ResetColors();
            replaced = false;
            hasDTC = false;
            RemovedLast = true;
            base.SceneEnd(scene);
            On.Celeste.Player.GetCurrentTrailColor -= GetCurrentTrailColorHook;
            hasRPH = false;
            Helpers.SpeedrunToolInterop.Unregister();
        }

        internal static void SaveColors() {
            if (prevColors[0] == Color.Transparent) prevColors[0] = Player.P_DashA.Color;
            if (prevColors[1] == Color.Transparent) prevColors[1] = Player.P_DashA.Color2;
            if (prevColors[2] == Color.Transparent) prevColors[2] = Player.P_DashB.Color;
            if (prevColors[3] == Color.Transparent) prevColors[3] = Player.P_DashB.Color2;
            if (prevColors[4] == Color.Transparent) prevColors[4] = Player.P_DashBadB.Color;
            if (prevColors[5] == Color.Transparent) prevColors[5] = Player.P_DashBadB.Color2;
        }

        internal static void ResetColors() {
            if (prevColors[0] != Color.Transparent) Player.P_DashA.Color = prevColors[0];
            if (prevColors[1] != Color.Transparent) Player.P_DashA.Color2 = prevColors[1];
            if (prevColors[2] != Color.Transparent) Player.P_DashB.Color = prevColors[2];
            if (prevColors[3] != Color.Transparent) Player.P_DashB.Color2 = prevColors[3];
            if (prevColors[4] != Color.Transparent) Player.P_DashBadB.Color = prevColors[4];
            if (prevColors[5] != Color.Transparent) Player.P_DashBadB.Color2 = prevColors[5];
            prevColors.Initialize();
        }
        internal static void ReplaceParticles(Color? color1=null, Color? color2=null) {
            if (elrevikModule.Settings.RemoveForcedDashTrail) return;
            // Dash types A and B both receive the same colours. P_DashBadB is saved and restored
            // but never changed here.
            if (color1 != null) Player.P_DashB.Color = Player.P_DashA.Color = (Color)color1;
            if (color2 != null) Player.P_DashB.Color2 = Player.P_DashA.Color2 = (Color)color2;
        }
        internal static Color GetCurrentTrailColorHook(On.Celeste.Player.orig_GetCurrentTrailColor orig, Player self) {
            Color prevcol = orig(self);
            // The hook falls back to the vanilla colour when no controller is active, when the
            // setting is on, when no controller is tracked, or when the colour list is empty.
            if (!hasDTC || elrevikModule.Settings.RemoveForcedDashTrail) return prevcol;
            DashTrailController handle = self.Scene.Tracker.GetEntity<DashTrailController>();
            if (handle == null) return prevcol;
            List<Color> colours = handle.trailColors;
            if(colours.Count == 0) return prevcol;
            // trailIndex is static and can be left past the end of a shorter list, so it wraps
            // before indexing.
            if (trailIndex >= colours.Count) trailIndex = 0;
            prevcol = colours[trailIndex];
            // Each call returns the next colour. With three colours the returned indices run 0, 1,
            // 2, 0, and so on.
            trailIndex = (trailIndex + 1) % colours.Count;
            return prevcol;
        }

        private static void SRTsave(Dictionary<Type, Dictionary<string, object>> data, Level level) {
        }
        /// <summary>
        /// After a state load, the particle colours are reapplied from the first controller in the
        /// level.
        /// </summary>
        internal static void SRTload(Dictionary<Type, Dictionary<string, object>> data, Level level) {
            Entity e = level.Entities.FindFirst<DashTrailController>();
            if (e != null) {
                DashTrailController handle = e as DashTrailController;
                if (handle != null) ReplaceParticles(handle.color1, handle.color2);
            }
        }
    }
}
