// Stand-in for the game's FollowupEventData: a link from a story event to the event that follows it.
using System;

[Serializable]
public class FollowupEventData
{
    public StoryEventData StoryEventData;
}
