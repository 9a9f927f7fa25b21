/*
 * Trigger that, on player entry, detaches each DeathlessBerry follower, or only those whose tag
 * matches when a tag is set. It flies each one along a curved path to the trigger's first node.
 * Each berry gets its own coroutine on the trigger. During the flight the berry is inactive and
 * non-collidable, and tagged Global or Persistent.
 */
using Celeste.Mod.Entities;
using Celeste.Mod.elrevik.Entities;
using Microsoft.Xna.Framework;
using System.Collections;
using Monocle;

namespace Celeste.Mod.elrevik.Triggers;

[CustomEntity("ElreVik/CustomDeathlessBerryDetachTrigger")]
public class CustomDeathlessBerryDetachTrigger : Trigger
{
	public Vector2 Target;
	public bool Global;
    public string _tag;
    
	public CustomDeathlessBerryDetachTrigger(EntityData data, Vector2 offset) : base(data, offset)
	{
		var nodes = data.NodesOffset(offset);
		// With no node, Target stays at (0,0).
		if (nodes.Length != 0)
			Target = nodes[0];
		Global = data.Bool("global", true);
        _tag = data.String("tag", "");
    }

	public override void OnEnter(Player player)
	{
		base.OnEnter(player);

        // A blank tag matches every berry.
        for (var i = player.Leader.Followers.Count - 1; i >= 0; i--)
            if (player.Leader.Followers[i].Entity is DeathlessBerry berry && (string.IsNullOrWhiteSpace(_tag) || berry._tag == _tag))
				Add(new Coroutine(DetatchFollower(player.Leader.Followers[i])));
	}

	public IEnumerator DetatchFollower(Follower follower)
	{
		var leader = follower.Leader;
		var entity = follower.Entity;
		// Flight takes distance / 200 seconds: 400 px away gives 2 s.
		var time = (entity.Position - Target).Length() / 200f;
		if (entity is DeathlessBerry berry)
			berry.ReturnHomeWhenLost = false;

		leader.LoseFollower(follower);

		entity.Active = false;
		entity.Collidable = false;

		if (Global)
		{
			entity.AddTag(Tags.Global);
			// The Global tag is dropped again once the berry gains a leader.
			follower.OnGainLeader += () => entity.RemoveTag(Tags.Global);
		}
		else
			entity.AddTag(Tags.Persistent);

		Audio.Play("event:/new_content/game/10_farewell/strawberry_gold_detach", entity.Position);
		var from = entity.Position;
		// Control point at the midpoint raised 64 px, so the berry arcs upward.
		var curve = new SimpleCurve(from, Target, from + (Target - from) * 0.5f + new Vector2(0, -64));
		for (var p = 0f; p < 1; p += Engine.DeltaTime / time)
		{
			entity.Position = curve.GetPoint(Ease.CubeInOut(p));
			yield return null;
		}

		// Restored only after the flight loop ends.
		entity.Active = true;
		entity.Collidable = true;
	}
}
