// Stand-in for the game's StoryEventData: a story event and the follow-up events it can lead to.
using System.Collections.Generic;

public class StoryEventData : GameData
{
    public List<FollowupEventData> FollowupEvents = new List<FollowupEventData>();
}
