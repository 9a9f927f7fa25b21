/*
 * Defines an NPC whose talk prompt reloads the current room while keeping the player's position
 * and the player's followers. Talking starts a coroutine on the player that waits a frame, then
 * records the player and level in static fields and raises a request flag. The NPC's Update
 * consumes that flag and schedules the reload for the end of the frame. At that point followers
 * are made global and marked not to load, the level is unloaded and loaded again around the
 * player, and the followers are then returned to normal.
 */
using System.Collections;
using System.Collections.Generic;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.elrevik.Entities;

[CustomEntity("ElreVik/RoomReloadNPC")]
public class RoomReloadNPC : CustomNPC {
    private string spritePath;
    private string name;
    private List<MTexture> textures;
    private bool animated;
    private Vector2 scale;
    private Vector2 indicatorOffset;

    // Store player and level references for reloading
    private static Player cachedPlayer;
    private static Level cachedLevel;
    /// <summary>
    /// Static, so the request is shared by every NPC instance, and whichever one updates first
    /// handles it.
    /// </summary>
    private static bool reloadRequested;

    private readonly System.Action<Player> OnTalk = (player) => {
        Level level = player.Scene as Level;

        if (level != null) {
            // The coroutine runs on the player, so it keeps going even if this NPC is unloaded.
            player.Add(new Coroutine(ReloadRoutine(player, level), true));
        }
    };

    public RoomReloadNPC(EntityData data, Vector2 offset) : base(data, offset, new EntityID()) {
        // Shifts the talk indicator away from its computed spot.
        indicatorOffset = new Vector2(data.Int("indicatorOffsetX", 0), data.Int("indicatorOffsetY", 0));
    }

    private static IEnumerator ReloadRoutine(Player player, Level level) {
        yield return null;

        // Store references to process in Update
        cachedPlayer = player;
        cachedLevel = level;
        reloadRequested = true;
    }

    public override void Awake(Scene scene) {
        base.Awake(scene);

        // Remove the default TalkComponent
        Talker.RemoveSelf();

        //Center Calculations
        float centerX = 0, centerY = 0;
        // With no texture both values stay 0, giving a 96 by 32 talk box that spans 48 to each
        // side of the origin and 16 above and below it. With a texture, the box reaches 48 past
        // each side of the sprite and 16 above its top.
        if (textures != null && textures.Count > 0) {
            centerX = textures[0].Width * scale.X;
            centerY = textures[0].Height * scale.Y;
        }

        // Add a custom TalkComponent with our modified hitbox
        Add(Talker = new TalkComponent(
            new Rectangle((int)(-centerX / 2) - 48, (int)-centerY - 16, (int)centerX + 96, (int)centerY + 32),
            new Vector2(-0.5f + indicatorOffset.X, -centerY / 2 + indicatorOffset.Y),
            OnTalk));
    }

    public override void Update() {
        base.Update();

        // Process reload request outside coroutine
        if (reloadRequested) {
            // Cleared first so each request schedules only one reload.
            reloadRequested = false;

            // Defer to end of frame so everything is in proper state
            Level.OnEndOfFrame += () => {
                if (cachedPlayer == null || cachedLevel == null) return;

                Level level = cachedLevel;
                Player player = cachedPlayer;
                Vector2 from = player.Position;
                var leader = player.Get<Leader>();

                foreach (Follower follower in leader.Followers) {
                    // The Global tag keeps each follower through UnloadLevel. Adding its ID to
                    // DoNotLoad stops the original from spawning again during the load.
                    if (follower.Entity != null) {
                        follower.Entity.AddTag(Tags.Global);
                        level.Session.DoNotLoad.Add(follower.ParentEntityID);
                    }
                }

                // The player is removed before unloading so it isn't unloaded with the room. It is
                // added back before LoadLevel so the new room loads around it.
                level.Remove(player);
                level.UnloadLevel();
                level.Add(player);
                level.LoadLevel(Player.IntroTypes.None, false);

                // Restoring the saved position keeps the player where they stood when the reload
                // began.
                player.Position = from;
                foreach (Follower follower in leader.Followers) {
                    if (follower.Entity != null) {
                        follower.Entity.Position += player.Position - from;
                        // Undoing the tag and the DoNotLoad entry makes followers behave as room
                        // entities again.
                        follower.Entity.RemoveTag(Tags.Global);
                        level.Session.DoNotLoad.Remove(follower.ParentEntityID);
                    }
                }
            };
        }
    }
}
