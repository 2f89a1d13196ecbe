// Stand-in for the game's MapObstacleSorter: orders the map objects under it by height so lower ones draw on top.
using System.Collections.Generic;
using UnityEngine;

public class MapObstacleSorter : MonoBehaviour
{
    public void SortObstacles()
    {
        List<Transform> children = new List<Transform>();
        for (int i = 0; i < transform.childCount; i++)
        {
            children.Add(transform.GetChild(i));
        }
        children.Sort((a, b) => b.localPosition.y.CompareTo(a.localPosition.y));
        for (int i = 0; i < children.Count; i++)
        {
            children[i].SetSiblingIndex(i);
        }
    }
}
