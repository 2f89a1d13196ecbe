// Stand-in for UnityEngine's UnityEngine.Transform: the parent/child tree with plain local and world values.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal List<Transform> m_Children = new List<Transform>();
        private Vector3 m_LocalPosition;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public Transform root => m_Parent == null ? this : m_Parent.root;

        public int childCount => m_Children.Count;

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set => m_LocalPosition = value;
        }

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set => m_LocalRotation = value;
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => m_LocalRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set => m_LocalScale = value;
        }

        public Vector3 right => rotation * new Vector3(1f, 0f, 0f);

        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == null) parent = null;
            for (Transform node = parent; node != null; node = node.m_Parent)
            {
                if (ReferenceEquals(node, this))
                {
                    Debug.LogError("SetParent: a transform cannot be parented to itself or its own child: " + name);
                    return;
                }
            }
            if (ReferenceEquals(parent, m_Parent)) return;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            DetachFromParent();
            m_Parent = parent;
            parent?.m_Children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = parent == null ? Vector3.one : parent.lossyScale;
                m_LocalScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y),
                    Divide(worldScale.z, parentScale.z));
            }
            m_GameObject?.RefreshTree();
        }

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        public Transform Find(string n)
        {
            Transform node = this;
            foreach (string part in n.Split('/'))
            {
                node = node.m_Children.FirstOrDefault(child => child.m_GameObject.m_Name == part);
                if (node == null) return null;
            }
            return node;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform node = this; node != null; node = node.m_Parent)
            {
                if (node == parent) return true;
            }
            return false;
        }

        /// <summary>
        /// Here a root transform reports index 0, and SetSiblingIndex leaves it in place. In Unity,
        /// root objects keep an order among the scene's roots, and both methods use that order.
        /// </summary>
        public int GetSiblingIndex() => m_Parent == null ? 0 : m_Parent.m_Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (m_Parent == null) return;
            List<Transform> siblings = m_Parent.m_Children;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>
        /// This stub maps a point to world position plus world rotation applied to the point scaled
        /// by lossyScale. That matches Unity only when no rotation sits between unequal scales in
        /// the parent chain. Unity applies each level's full matrix, so the skew such chains cause
        /// in Unity is lost here.
        /// </summary>
        public Vector3 TransformPoint(Vector3 position) => this.position + rotation * Vector3.Scale(lossyScale, position);

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (position - this.position);
            Vector3 scale = lossyScale;
            return new Vector3(Divide(local.x, scale.x), Divide(local.y, scale.y), Divide(local.z, scale.z));
        }

        /// <summary>
        /// This stub walks a copy of the children, so reparenting inside a foreach skips nothing.
        /// Unity's enumerator reads live child indices instead.
        /// </summary>
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        internal void DetachFromParent()
        {
            m_Parent?.m_Children.Remove(this);
            m_Parent = null;
        }

        internal virtual void CopyFrom(Transform other)
        {
            m_LocalPosition = other.m_LocalPosition;
            m_LocalRotation = other.m_LocalRotation;
            m_LocalScale = other.m_LocalScale;
            m_Parent = other.m_Parent;
            if (m_Parent != null) m_Parent.m_Children[m_Parent.m_Children.IndexOf(other)] = this;
            m_Children = other.m_Children;
            other.m_Children = new List<Transform>();
            other.m_Parent = null;
            foreach (Transform child in m_Children) child.m_Parent = this;
        }

        private static float Divide(float value, float by) => by == 0f ? 0f : value / by;
    }
}
