/*
 * Counts how many of a listed set of room level flags are set in the session, which marks rooms
 * already visited, and writes that count to a counter, to a pass flag, or to both. It can also
 * copy each level flag onto a session flag of the same name. The constructor reads the settings,
 * and Awake removes the trigger when there is nothing to read or write. Execute does the work, either
 * once from Awake when the room loads or each time the player enters.
 */
using System;
using System.Collections.Generic;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.elrevik.Triggers;

[CustomEntity("ElreVik/LevelFlagConverter")]
public class LevelFlagConverter : Trigger
{
    //A ridiculously specific trigger that you'll never need.

    private EntityID id;

    private string resultFlag;
    private string resultCounter;
    private int numberOfRooms;
    private bool useFlag;
    private bool useCounter;
    private bool convertAllToFlags;

    private bool runOnRoomLoad;
    private bool runOncePerSession;

    private string _levelFlags;
    private List<string> levelFlags;

    // Set by the constructor, where the trigger is in no scene yet; Awake takes it out.
    private bool removeOnAwake;
    
    public LevelFlagConverter(EntityData data, Vector2 offset, EntityID id)
        : base(data, offset)
    {
        this.id = id;
        this.resultFlag = data.String("resultFlag", "");
        this.resultCounter = data.String("resultCounter", "");
        this.numberOfRooms = data.Int("numberOfRooms", -1);
        useFlag = !string.IsNullOrWhiteSpace(resultFlag);
        useCounter = !string.IsNullOrWhiteSpace(resultCounter);
        convertAllToFlags = data.Bool("convertAllToFlags", false);

        // Without a result flag, a result counter or conversion, Execute would write nothing, so
        // the trigger takes itself out.
        if (!useFlag && !useCounter && !convertAllToFlags)
        {
            removeOnAwake = true;
            //We're gonna get errors anyway and this is pointless.
        }

        runOnRoomLoad = data.Bool("runOnRoomLoad", true);
        runOncePerSession = data.Bool("runOncePerSession", false);
        this._levelFlags = data.String("levelFlags", "");

        if (!string.IsNullOrWhiteSpace(_levelFlags))
        {
            // Entries are trimmed and empty ones are dropped, so "a, ,b" gives the two names a and
            // b.
            levelFlags = new List<string>(_levelFlags.Split(',',System.StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        else
        {
            removeOnAwake = true;
        }

        // A negative or missing room count means every listed room is required: with three names,
        // numberOfRooms becomes 3.
        if (numberOfRooms < 0 && levelFlags != null)
        {
            numberOfRooms = levelFlags.Count;
        }   
    }

    private void Execute()
    {
        Session session = SceneAs<Level>().Session;
        int count = 0;

        foreach (string flag in levelFlags)
        {
            bool levelflag = session.GetLevelFlag(flag);

            if (levelflag)
            {
                count++;
            }

            if (convertAllToFlags)
            {
                session.SetFlag(flag, levelflag); //Set a flag with the same name to show what it used to be.
            }
        }

        if (useFlag)
        {
            // With names a,b,c, numberOfRooms 2 and only a and c visited, count is 2 and the flag
            // is set true. A room count of 0 always sets it true.
            session.SetFlag(resultFlag, count >= numberOfRooms);
        }
        if (useCounter)
        {
            session.SetCounter(resultCounter, count);
        }

        if (runOncePerSession)
        {
            // Adding the id to DoNotLoad stops this entity from being created again for the rest
            // of the session.
            session.DoNotLoad.Add(id);
            RemoveSelf();
        }
    }

    public override void Awake(Scene scene)
    {
        base.Awake(scene);
        if (removeOnAwake)
        {
            RemoveSelf();
            return;
        }
        // After running on load the trigger is removed, so OnEnter never runs for it.
        if (runOnRoomLoad)
        {
            Execute();
            RemoveSelf();
        }
    }

    public override void OnEnter(Player player)
    {
        base.OnEnter(player);
        Execute();
    }
}
