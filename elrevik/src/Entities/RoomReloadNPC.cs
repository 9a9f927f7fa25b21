/*
 * Replaces its NPC's talk prompt with one that reloads the current room in place without moving
 * the player. Talking starts a coroutine on the player that records the player and level in static
 * fields one frame later. Update then schedules the reload for the end of the frame. There,
 * followers are kept across the unload by making them global and blocking their respawn, and the
 * room is unloaded and loaded again around the same player instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Celeste.Mod.Entities;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.elrevik.Entities;

[CustomEntity("ElreVik/RoomReloadNPC")]
public class RoomReloadNPC : CustomNPC
{
    private string spritePath;
    private string name;
    private List<MTexture> textures;
    private bool animated;
    private Vector2 scale;
    private Vector2 indicatorOffset;
    /// <summary>
    /// Static, so the next RoomReloadNPC to update picks up a request made through any instance.
    /// </summary>
    private static Player cachedPlayer;
    private static Level cachedLevel;
    private static bool reloadRequested;

    private readonly Action<Player> OnTalk = delegate (Player player)
    {
        if (player.Scene is Level level)
            player.Add(new Coroutine(ReloadRoutine(player, level)));
    };
    
    public RoomReloadNPC(EntityData data, Vector2 offset) : base(data, offset, default(EntityID))
    {
        indicatorOffset = new(data.Int("indicatorOffsetX", 0), data.Int("indicatorOffsetY", 0));
    }

    private static IEnumerator ReloadRoutine(Player player, Level level)
    {
        // Waits one frame before raising the request.
        yield return null;
        cachedPlayer = player;
        cachedLevel = level;
        reloadRequested = true;
    }

    public override void Awake(Scene scene)
    {
        base.Awake(scene);
        // Drops the prompt made by the base class so only the one added below remains.
        Talker.RemoveSelf();
        float width = 0;
        float height = 0;
        if (textures != null && textures.Count > 0)
        {
            width = textures[0].Width * scale.X;
            height = textures[0].Height * scale.Y;
        }
        // The prompt area is the first texture's scaled size, padded by 48 on each side and 16
        // above and below. A 16 by 24 texture at scale 1 gives the rectangle (-56, -40, 112, 56).
        Add(Talker = new TalkComponent(new Rectangle(-(int)width / 2 - 48, -(int)height - 16, (int)width + 96, (int)height + 32), new Vector2(-0.5f + indicatorOffset.X, -height / 2 + indicatorOffset.Y), OnTalk));
    }

    public override void Update()
    {
        base.Update();

        if (reloadRequested)
        {
            // Cleared at once so the reload is queued only once.
            reloadRequested = false;
            // Deferred to the end of the frame so the unload does not happen during entity
            // updates.
            Level.OnEndOfFrame += () =>
            {
                if (cachedPlayer == null || cachedLevel == null)
                    return;

                Level level = cachedLevel;
                Player player = cachedPlayer;

                Vector2 playerPos = player.Position;
                Leader playerLeader = player.Get<Leader>();
                foreach (Follower follower in playerLeader.Followers)
                {
                    if (follower.Entity != null)
                    {
                        // Global followers survive UnloadLevel, and DoNotLoad stops LoadLevel from
                        // spawning a second copy of them.
                        follower.Entity.AddTag(Tags.Global);
                        level.Session.DoNotLoad.Add(follower.ParentEntityID);
                    }
                }
                // Taken out first so the unload leaves this player instance intact for reuse.
                level.Remove(player);

                level.UnloadLevel();

                level.Add(player);
                level.LoadLevel(Player.IntroTypes.Transition);
                player.Position = playerPos;
                
                // Undoes the follower changes made before the unload.
                foreach (Follower follower in playerLeader.Followers) {
                    if (follower.Entity != null) {
                        follower.Entity.Position += player.Position - playerPos;
                        follower.Entity.RemoveTag(Tags.Global);
                        level.Session.DoNotLoad.Remove(follower.ParentEntityID);
                    }
                }
            };
        }
    }
}
