// Stand-in for the game's StoryEventState: a story event placed at a map distance and branch.
using System;

[Serializable]
public class StoryEventState
{
    public StoryEventData StoryEventData;
    public int distance;
    public int branch;
    public bool completed;

    public StoryEventState()
    {
    }

    public StoryEventState(StoryEventData storyEventData, int distance, int branch)
    {
        StoryEventData = storyEventData;
        this.distance = distance;
        this.branch = branch;
    }

    public bool IsActive(int atDistance) => !completed && distance == atDistance;

}
