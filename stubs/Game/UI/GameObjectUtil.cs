// Stand-in for the game's GameObjectUtil: destroyed-object checks and view lists laid out under a layout group.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public static class GameObjectUtil
{
    public interface IViewListItem<TData>
    {
        void Set(TData data, int index);
    }

    public static T OrNull<T>(this T obj) where T : class
    {
        if (obj is Object unityObject && unityObject == null)
        {
            return null;
        }
        return obj;
    }

    public static void ClearViewList<TView>(LayoutGroup layout) where TView : Component
    {
        if (layout == null)
        {
            return;
        }
        foreach (TView view in ChildViews<TView>(layout))
        {
            view.gameObject.SetActive(false);
        }
    }

    public static List<TView> PopulateViewList<TData, TView>(LayoutGroup layout, IEnumerable<TData> items, bool deactivateUnused = true)
        where TView : Component, IViewListItem<TData>
    {
        List<TView> result = new List<TView>();
        if (layout == null || items == null)
        {
            return result;
        }
        List<TView> existing = ChildViews<TView>(layout);
        int index = 0;
        foreach (TData item in items)
        {
            TView view;
            if (index < existing.Count)
            {
                view = existing[index];
            }
            else if (existing.Count > 0)
            {
                view = Object.Instantiate(existing[0].gameObject, layout.transform).GetComponent<TView>();
            }
            else
            {
                GameObject created = new GameObject(typeof(TView).Name, typeof(RectTransform));
                created.transform.SetParent(layout.transform, false);
                view = created.AddComponent<TView>();
            }
            view.gameObject.SetActive(true);
            view.Set(item, index);
            result.Add(view);
            index++;
        }
        if (deactivateUnused)
        {
            for (int i = index; i < existing.Count; i++)
            {
                existing[i].gameObject.SetActive(false);
            }
        }
        return result;
    }

    private static List<TView> ChildViews<TView>(LayoutGroup layout) where TView : Component
    {
        List<TView> views = new List<TView>();
        Transform parent = layout.transform;
        for (int i = 0; i < parent.childCount; i++)
        {
            TView view = parent.GetChild(i).GetComponent<TView>();
            if (view != null)
            {
                views.Add(view);
            }
        }
        return views;
    }
}
