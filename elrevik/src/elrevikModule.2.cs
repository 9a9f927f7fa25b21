using Celeste.Mod.elrevik.Entities;
using Microsoft.Xna.Framework;
using MonoMod.RuntimeDetour;
using NCalc;
using System;

namespace Celeste.Mod.elrevik;

public class elrevikModule : EverestModule
{
    internal delegate Vector2 OrigLiftBoost(Player self);

    public static elrevikModule Instance { get; private set; }

    public override Type SettingsType => typeof(elrevikModuleSettings);
    public static elrevikModuleSettings Settings => (elrevikModuleSettings)Instance._Settings;

    public override Type SessionType => typeof(elrevikModuleSession);
    public static elrevikModuleSession Session => (elrevikModuleSession)Instance._Session;

    public override Type SaveDataType => typeof(elrevikModuleSaveData);
    public static elrevikModuleSaveData SaveData => (elrevikModuleSaveData)Instance._SaveData;

    internal static Hook liftBoostHook;
    internal static float liftBoostTimeLeft;

    public elrevikModule()
    {
        Instance = this;
#if DEBUG
        // debug builds use verbose logging
        Logger.SetLogLevel(nameof(elrevikModule), LogLevel.Verbose);
#else
        // release builds use info logging to reduce spam in log files
        Logger.SetLogLevel(nameof(elrevikModule), LogLevel.Info);
#endif
    }

    // set up any hooks, event handlers and your mod in general here.
    // load runs before Celeste itself has initialized properly.
    public override void Load()
    {
    }

    // Optional, unload anything done in Load() that might cause issues if the mod is suddenly removed.
    public override void Unload()
    {
        On.Celeste.Player.Rebound -= RelativeReboundController.ReboundHook;
        On.Celeste.Player.GetCurrentTrailColor -= DashTrailController.GetCurrentTrailColorHook;
        On.Monocle.VirtualButton.Update -= BufferRefill.VBUpdateHook;
        liftBoostHook?.Dispose();
    }

    internal static Vector2 ModLiftBoost(OrigLiftBoost orig, Player self)
    {
        Vector2 result = orig(self);

        if (LiftboostRefillWall.Exists)
        {
            if (liftBoostTimeLeft > 0)
            {
                float sgn;
                // try to approximate the sign of the last x input, necessary to know how to retain boost
                if (self.moveX != 0)
                    sgn = self.moveX; // current input
                else if (self.Speed.X != 0)
                    sgn = Math.Sign(self.Speed.X); // last input
                else
                    sgn = (int)self.Facing; // last facing

                // ensure lift speed is in the correct direction
                if (sgn * result.X < 0)
                    result.X = -result.X;

                self.currentLiftSpeed.X = Math.Abs(self.currentLiftSpeed.X) * sgn;
                self.lastLiftSpeed.X = Math.Abs(self.lastLiftSpeed.X) * sgn;
            }
        }

        if (self.Scene.Tracker.GetEntity<LiftboostController>() is LiftboostController controller)
        {
            Expression exprX = controller.LiftboostExprX;
            Expression exprY = controller.LiftboostExprY;

            exprX.Parameters["x"] = exprY.Parameters["x"] = liftBoostTimeLeft > 0 ? result.X : self.LiftSpeed.X;
            exprX.Parameters["y"] = exprY.Parameters["y"] = liftBoostTimeLeft > 0 ? result.Y : self.LiftSpeed.Y;
            exprX.Parameters["px"] = exprY.Parameters["px"] = self.Speed.X;
            exprX.Parameters["py"] = exprY.Parameters["py"] = self.Speed.Y;
            exprX.Parameters["facing"] = exprY.Parameters["facing"] = self.Facing == Facings.Right ? 1 : -1;

            result.X = Convert.ToSingle(exprX.Evaluate());
            result.Y = Convert.ToSingle(exprY.Evaluate());
        }
        return result;
    }
}
