// Stand-in for the game's StoryEventPoolData: a map node that offers one story event drawn from its pool.
using System.Collections.Generic;

public class StoryEventPoolData : MapNodeData
{
    public List<StoryEventData> storyEvents = new List<StoryEventData>();

    public List<StoryEventData> GetStoryEvents() => storyEvents;
}
