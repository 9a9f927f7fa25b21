/*
 * Holds the mod's user setting for removing the forced dash trail, and each change is applied at
 * once through DashTrailController.
 */
using Celeste.Mod.elrevik.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.elrevik;

public class elrevikModuleSettings : EverestModuleSettings
{
    private bool _removeForcedDashTrail = false;
    public bool RemoveForcedDashTrail
    {
        get => _removeForcedDashTrail;
        set
        {
            _removeForcedDashTrail = value;

            // Turning the option on calls ResetColors. Turning it off reapplies the colors of the
            // first DashTrailController found in the current scene.
            if (value)
            {
                DashTrailController.ResetColors();
            }
            else
            {
                // A missing scene, or one that is not a level, holds no controller, which simply
                // skips the reapply.
                DashTrailController trailController = Engine.Scene?.Entities?.FindFirst<DashTrailController>();
                if (trailController != null)
                {
                    // SaveColors runs before ReplaceParticles swaps in the controller's two
                    // colors.
                    DashTrailController.SaveColors();
                    DashTrailController.ReplaceParticles((Color?)trailController.color1, (Color?)trailController.color2);
                }
            }
        }
    }
}
