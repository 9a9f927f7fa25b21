/*
 * Module settings with one option, RemoveForcedDashTrail, whose setter acts at once. Turning it on
 * resets the dash trail colours. Turning it off calls SaveColors and then ReplaceParticles with
 * the two colours of the first DashTrailController in the current scene, if one exists.
 */
using Celeste.Mod.elrevik.Entities;
using Monocle;

namespace Celeste.Mod.elrevik;

public class elrevikModuleSettings : EverestModuleSettings {
    private bool _removeForcedDashTrail = false;

    public bool RemoveForcedDashTrail {
        get => _removeForcedDashTrail;
        set {
            _removeForcedDashTrail = value;
            if (value) {
                DashTrailController.ResetColors();
            } else {
                // The null-conditional chain returns null when there is no scene, and then nothing
                // is re-applied.
                DashTrailController controller = Engine.Scene?.Entities?.FindFirst<DashTrailController>();
                if (controller != null) {
                    DashTrailController.SaveColors();
                    DashTrailController.ReplaceParticles(controller.color1, controller.color2);
                }
            }
        }
    }
}
