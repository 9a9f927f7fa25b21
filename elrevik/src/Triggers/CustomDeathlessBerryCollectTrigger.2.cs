/*
 * Entering the trigger collects each DeathlessBerry the player is carrying whose tag matches, or
 * every carried one when the trigger's tag is blank.
 */
using System;
using Celeste.Mod.Entities;
using Celeste.Mod.elrevik.Entities;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.elrevik.Triggers;
using static On.Celeste.Player;

[CustomEntity("ElreVik/CustomDeathlessBerryCollectTrigger")]
public class CustomDeathlessBerryCollectTrigger(EntityData data, Vector2 offset) : Trigger(data, offset)
{
    private string _tag = data.String("tag", "");

    public override void OnEnter(Player player)
    {
        base.OnEnter(player);
        foreach (Follower follower in player.Leader.Followers)
        {
            if (follower.Entity is DeathlessBerry db && (string.IsNullOrWhiteSpace(_tag) || _tag == db._tag))
            {
                // Each collection runs at the end of the frame, after this loop over the follower
                // list has finished.
                Scene.OnEndOfFrame += () => db.OnCollect();
            }
        }
    }
}
