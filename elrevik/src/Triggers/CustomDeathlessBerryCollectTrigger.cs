/*
 * On entry, schedules OnCollect for every DeathlessBerry follower whose tag equals this trigger's
 * tag, or for every DeathlessBerry follower when the trigger's tag is blank.
 */
using System;
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;
using Celeste;
using Monocle;
using Celeste.Mod.elrevik.Entities;

namespace Celeste.Mod.elrevik.Triggers;

[CustomEntity("ElreVik/CustomDeathlessBerryCollectTrigger")]
public class CustomDeathlessBerryCollectTrigger : Trigger {
    private string _tag;
    public CustomDeathlessBerryCollectTrigger(EntityData data, Vector2 offset)
        : base(data, offset) {
        _tag = data.String("tag", "");
    }

    public override void OnEnter(Player player) {
        base.OnEnter(player);
        foreach (Follower follower in player.Leader.Followers) {
            if (follower.Entity is DeathlessBerry berry && (string.IsNullOrWhiteSpace(_tag) || (_tag == berry._tag) )) {
                // Deferring to the end of the frame runs OnCollect after this loop has finished
                // reading Followers. Each lambda captures its own berry because the foreach
                // variable is new on every iteration.
                Scene.OnEndOfFrame += () => berry.OnCollect();
            }
        }
    }
}
