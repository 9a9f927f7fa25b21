/*
 * Everest module entry point. It registers the settings, session and save data types and exposes
 * them through static accessors that rely on Instance, which the constructor sets. Unload
 * unsubscribes three On. hooks and disposes liftBoostHook. ModLiftBoost is the replacement body
 * for the player's lift boost: it reads the shared liftBoostTimeLeft and a LiftboostController
 * found in the scene.
 */
using System;
using Celeste;
using Monocle;
using MonoMod.RuntimeDetour;
using Microsoft.Xna.Framework;
using NCalc;

namespace Celeste.Mod.elrevik;

public class elrevikModule : EverestModule {
    public static elrevikModule Instance { get; private set; }

    public override Type SettingsType => typeof(elrevikModuleSettings);
    public static elrevikModuleSettings Settings => (elrevikModuleSettings) Instance._Settings;

    public override Type SessionType => typeof(elrevikModuleSession);
    public static elrevikModuleSession Session => (elrevikModuleSession) Instance._Session;

    public override Type SaveDataType => typeof(elrevikModuleSaveData);
    public static elrevikModuleSaveData SaveData => (elrevikModuleSaveData) Instance._SaveData;

    internal static Hook liftBoostHook;
    internal static float liftBoostTimeLeft;

    public elrevikModule() {
        Instance = this;
        Logger.SetLogLevel(nameof(elrevikModule), LogLevel.Verbose);
    }

    public override void Load() {
    }

    public override void Unload() {
        On.Celeste.Player.Rebound -= Entities.RelativeReboundController.ReboundHook;
        On.Celeste.Player.GetCurrentTrailColor -= Entities.DashTrailController.GetCurrentTrailColorHook;
        On.Monocle.VirtualButton.Update -= Entities.BufferRefill.VBUpdateHook;
        // The null-conditional call covers the case where the lift boost hook was never created.
        liftBoostHook?.Dispose();
    }

    /// <summary>
    /// This delegate has the shape of the original lift boost getter, so ModLiftBoost can call it
    /// first.
    /// </summary>
    internal delegate Vector2 OrigLiftBoost(Player self);

    /// <summary>
    /// Runs the original lift boost first and then adjusts it. The wall adjustment applies only
    /// while liftBoostTimeLeft is positive, and the formula controller can then replace both
    /// components.
    /// </summary>
    internal static Vector2 ModLiftBoost(OrigLiftBoost orig, Player self) {
        Vector2 liftBoost = orig(self);
        if (Entities.LiftboostRefillWall.Exists) {
            if (liftBoostTimeLeft > 0) {
                float direction;
                // Direction comes from horizontal input first, then from the sign of the player's
                // speed, then from facing. With no input and Speed.X = -90, the direction is -1
                // and a boost X of 120 becomes -120.
                if (self.moveX != 0) {
                    direction = self.moveX;
                } else if (self.Speed.X != 0) {
                    direction = MathF.Sign(self.Speed.X);
                } else {
                    direction = (int) self.Facing;
                }
                if (direction * liftBoost.X < 0) liftBoost.X = -liftBoost.X;

                // The stored current and last lift speeds take the same direction while keeping
                // their magnitudes, so they agree with the flipped boost.
                self.currentLiftSpeed.X = MathF.Abs(self.currentLiftSpeed.X) * direction;
                self.lastLiftSpeed.X = MathF.Abs(self.lastLiftSpeed.X) * direction;
            }
        }
        // The controller is looked up on every call. When one exists, both of its formulas are
        // evaluated with the same parameters and overwrite both boost components.
        Entities.LiftboostController controller = self.Scene.Tracker.GetEntity<Entities.LiftboostController>();
        if (controller != null) {
            Expression exprX = controller.LiftboostExprX;
            Expression exprY = controller.LiftboostExprY;
            // While liftBoostTimeLeft is positive, the formulas see the adjusted boost. Otherwise they
            // see the raw LiftSpeed.
            exprX.Parameters["x"] = exprY.Parameters["x"] = liftBoostTimeLeft > 0 ? liftBoost.X : self.LiftSpeed.X;
            exprX.Parameters["y"] = exprY.Parameters["y"] = liftBoostTimeLeft > 0 ? liftBoost.Y : self.LiftSpeed.Y;
            exprX.Parameters["px"] = exprY.Parameters["px"] = self.Speed.X;
            exprX.Parameters["py"] = exprY.Parameters["py"] = self.Speed.Y;
            // facing is passed as 1 for right and -1 otherwise.
            exprX.Parameters["facing"] = exprY.Parameters["facing"] = self.Facing == Facings.Right ? 1 : -1;
            liftBoost.X = Convert.ToSingle(exprX.Evaluate());
            liftBoost.Y = Convert.ToSingle(exprY.Evaluate());
        }
        return liftBoost;
    }
}
