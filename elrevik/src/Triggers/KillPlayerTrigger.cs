/*
 * Kills the player on the first frame they are inside the trigger. onlyOnce adds the trigger's ID
 * to DoNotLoad. When keepStrawberries selects any berries, they are detached before the death,
 * kept global and frozen through the respawn, and then handed to the new player by a coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Celeste;
using Celeste.Mod.Entities;
using Monocle;

namespace Celeste.Mod.elrevik.Triggers;

[CustomEntity("ElreVik/KillPlayerTrigger")]
public class KillPlayerTrigger : Trigger {
    private EntityID id;
    private bool onlyOnce;
    private bool triggered;
    private bool registerDeathInStats = true;
    private KeepStrawberries keepStrawberries = KeepStrawberries.None;

    public KillPlayerTrigger(EntityData data, Vector2 offset, EntityID id) : base(data, offset) {
        this.id = id;
        onlyOnce = data.Bool("onlyOnce");
        keepStrawberries = data.Enum("keepStrawberries", KeepStrawberries.None);
        registerDeathInStats = data.Bool("registerDeathInStats", true);
    }

    public override void OnStay(Player player) {
        // The triggered flag limits each trigger instance to one kill, even though OnStay runs
        // every frame while the player overlaps it.
        if (triggered || player == null) return;
        triggered = true;
        Level level = SceneAs<Level>();
        if (onlyOnce) level.Session.DoNotLoad.Add(id);
        if (keepStrawberries != KeepStrawberries.None) {
            Add(new Coroutine(KillAndRestore(player, level)));
        } else {
            // The death direction points from the trigger's position toward the player.
            player.Die(Calc.SafeNormalize(player.Position - Position), false, registerDeathInStats);
        }
    }

    private bool ShouldKeep(Strawberry strawberry) {
        return keepStrawberries switch {
            KeepStrawberries.None => false,
            KeepStrawberries.Golden => strawberry.Golden,
            KeepStrawberries.NotGolden => !strawberry.Golden,
            KeepStrawberries.All => true,
            _ => false,
        };
    }

    private IEnumerator KillAndRestore(Player player, Level level) {
        List<Follower> strawberries = new();
        // The loop walks backwards because LoseFollower removes the follower from this same list
        // during iteration.
        for (int i = player.Leader.Followers.Count - 1; i >= 0; i--) {
            Follower follower = player.Leader.Followers[i];
            if (follower.Entity is not Strawberry strawberry || !ShouldKeep(strawberry)) continue;
            strawberries.Add(follower);
            // Together these steps keep the berry through the room reload. It is not sent home, it
            // is not spawned a second time from the map, the Global tag keeps it in the scene, and
            // it stays inert. The trigger is made global as well so that this coroutine keeps
            // running.
            strawberry.ReturnHomeWhenLost = false;
            level.Session.DoNotLoad.Add(strawberry.ID);
            player.Leader.LoseFollower(follower);
            strawberry.AddTag(Tags.Global);
            strawberry.Active = false;
            strawberry.Collidable = false;
            AddTag(Tags.Global);
            follower.OnGainLeader += () => strawberry.RemoveTag(Tags.Global);
        }
        player.Die(Calc.SafeNormalize(player.Position - Position), false, registerDeathInStats);
        Player newPlayer;
        // The coroutine waits frame by frame until the tracker finds a living player, which is the
        // respawned one.
        do {
            yield return null;
            newPlayer = level.Tracker.GetEntity<Player>();
        } while (newPlayer == null || newPlayer.Dead);
        foreach (Follower follower in strawberries) {
            // Berries that are no longer in this level are skipped rather than reattached.
            if (follower.Entity.Scene != level) continue;
            follower.Entity.Active = true;
            follower.Entity.Collidable = true;
            newPlayer.Leader.GainFollower(follower);
            // Removing the ID from DoNotLoad again lets the berry follow the normal rules once it
            // has been reattached.
            if (follower.Entity is Strawberry strawberry) level.Session.DoNotLoad.Remove(strawberry.ID);
        }
        RemoveTag(Tags.Global);
        RemoveSelf();
    }
}
