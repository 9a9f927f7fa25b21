/*
 * Kills the player on contact, with options to leave the death out of the stats and to keep chosen
 * strawberries through the death. Kept berries are detached from the player and made global and
 * inert. A coroutine then waits for the respawned player and hands the berries back.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections;
using System.Collections.Generic;

namespace Celeste.Mod.elrevik.Triggers;

[CustomEntity("ElreVik/KillPlayerTrigger")]
public class KillPlayerTrigger : Trigger
{
    private EntityID id;
    private bool onlyOnce;
    /// <summary>
    /// Latches on the first contact, so OnStay, which runs every frame, kills at most once per
    /// trigger instance.
    /// </summary>
    private bool triggered;
    private bool registerDeathInStats = true;
    private KeepStrawberries keepStrawberries = KeepStrawberries.None;

    public KillPlayerTrigger(EntityData data, Vector2 offset, EntityID id) : base(data, offset)
    {
        this.id = id;
        this.onlyOnce = data.Bool("onlyOnce", false);
        this.keepStrawberries = data.Enum("keepStrawberries", KeepStrawberries.None);
        this.registerDeathInStats = data.Bool("registerDeathInStats", true);
    }

    public override void OnStay(Player player)
    {
        if (triggered || player == null) return;
        triggered = true;
        Level level = SceneAs<Level>();

        // Adding the ID to DoNotLoad stops the trigger from being created again when the room
        // reloads after this death.
        if (onlyOnce)
            level.Session.DoNotLoad.Add(id);

        if (keepStrawberries != KeepStrawberries.None)
        {
            Add(new Coroutine(KillAndRestore(player, level)));
            return;
        }

        // The death direction points from the trigger's position toward the player; SafeNormalize
        // gives zero if the two positions coincide.
        player.Die(Calc.SafeNormalize(player.Position - Position), false, registerDeathInStats);
    }

    private bool ShouldKeep(Strawberry strawberry)
    {
        return keepStrawberries switch
        {
            KeepStrawberries.None => false,
            KeepStrawberries.Golden => strawberry.Golden,
            KeepStrawberries.NotGolden => !strawberry.Golden,
            KeepStrawberries.All => true,
            _ => false
        };
    }

    private IEnumerator KillAndRestore(Player player, Level level)
    {
        List<Follower> preserved = new List<Follower>();

        // Walks the list backwards because LoseFollower removes entries from this same list.
        for (int i = player.Leader.Followers.Count - 1; i >= 0; i--)
        {
            Follower follower = player.Leader.Followers[i];

            if (follower.Entity is not Strawberry berry || !ShouldKeep(berry))
                continue;

            preserved.Add(follower);

            berry.ReturnHomeWhenLost = false;
            // The DoNotLoad entry stops the room reload from spawning a second copy of the berry;
            // it is removed again once the berry is restored.
            level.Session.DoNotLoad.Add(berry.ID);

            player.Leader.LoseFollower(follower);

            // The global tag keeps the berry in the level when the room's entities are unloaded.
            // Being inactive and uncollidable, it stays put and cannot be picked up.
            berry.AddTag(Tags.Global);
            berry.Active = false;
            berry.Collidable = false;

            // Keep the trigger alive long enough to restore the berry.
            this.AddTag(Tags.Global);

            void ReleaseTrigger()
            {
                berry.RemoveTag(Tags.Global);
            }

            // When the berry gains a leader again, its global tag is removed.
            follower.OnGainLeader += ReleaseTrigger;
        }

        player.Die(Calc.SafeNormalize(player.Position - Position), false, registerDeathInStats);

        Player newPlayer;
        // Polls once per frame until the tracker holds a player that is not dead, which means the
        // respawn has happened.
        do
        {
            yield return null;
            newPlayer = level.Tracker.GetEntity<Player>();
        }
        while (newPlayer == null || newPlayer.Dead);

        foreach (Follower follower in preserved)
        {
            // Berries that are no longer in this level are skipped.
            if (follower.Entity.Scene != level)
                continue;

            follower.Entity.Active = true;
            follower.Entity.Collidable = true;

            newPlayer.Leader.GainFollower(follower);

            if (follower.Entity is Strawberry berry)
                level.Session.DoNotLoad.Remove(berry.ID);
        }

        // Drops its own global tag and removes itself, so the trigger lasts only until the berries
        // are restored.
        this.RemoveTag(Tags.Global);
        RemoveSelf();
    }
}
