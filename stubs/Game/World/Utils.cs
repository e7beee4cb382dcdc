// Stand-in for the game's Utils: small helpers (flat distance, finding a child by name).
using System.Collections.Generic;
using UnityEngine;

public static class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst,
        BreadthFirst
    }

    /// <summary>The distance between two points, ignoring height.</summary>
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>The first descendant with that name (not the object itself), searched depth or breadth first; null when none.</summary>
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        if (searchType == IterativeSearchType.DepthFirst)
        {
            Stack<Transform> stack = new Stack<Transform>();
            for (int i = aParent.childCount - 1; i >= 0; i--)
            {
                stack.Push(aParent.GetChild(i));
            }
            while (stack.Count > 0)
            {
                Transform current = stack.Pop();
                if (current.name == aName)
                {
                    return current;
                }
                for (int i = current.childCount - 1; i >= 0; i--)
                {
                    stack.Push(current.GetChild(i));
                }
            }
            return null;
        }
        Queue<Transform> queue = new Queue<Transform>();
        for (int i = 0; i < aParent.childCount; i++)
        {
            queue.Enqueue(aParent.GetChild(i));
        }
        while (queue.Count > 0)
        {
            Transform current = queue.Dequeue();
            if (current.name == aName)
            {
                return current;
            }
            for (int i = 0; i < current.childCount; i++)
            {
                queue.Enqueue(current.GetChild(i));
            }
        }
        return null;
    }
}
