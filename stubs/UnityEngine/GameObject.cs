// Stand-in for UnityEngine's UnityEngine.GameObject: a named node holding components, with a Transform tree.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        private bool m_Destroying;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Any(type => typeof(RectTransform).IsAssignableFrom(type));
            AttachTransform(rect ? new RectTransform() : new Transform());
            if (components == null) return;
            foreach (Type type in components) AddComponent(type);
        }

        private GameObject(bool bare)
        {
        }

        public Transform transform
        {
            get
            {
                CheckAlive();
                return m_Transform;
            }
        }

        /// <summary>
        /// Any int is kept as the layer here; Unity accepts only 0 to 31 and logs an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy =>
            m_ActiveSelf && !m_Destroyed && (m_Transform?.m_Parent == null || m_Transform.m_Parent.m_GameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            CheckAlive();
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            RefreshTree();
        }


        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            CheckAlive();
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent: not a component type: " + componentType);
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_Transform is RectTransform)) ConvertToRectTransform();
                return m_Transform;
            }
            foreach (RequireComponent require in componentType.GetCustomAttributes<RequireComponent>(true))
            {
                if (require.m_Type0 != null && GetComponent(require.m_Type0) == null) AddComponent(require.m_Type0);
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.m_GameObject = this;
            m_Components.Add(component);
            if (component is MonoBehaviour behaviour) behaviour.Refresh();
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_Components)
            {
                if (component is T found) return found;
            }
            return default;
        }

        public Component GetComponent(Type type) => m_Components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (GameObject node in Tree(includeInactive))
            {
                T found = node.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Tree(includeInactive).SelectMany(node => node.m_Components.OfType<T>()).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform node = m_Transform; node != null; node = node.m_Parent)
            {
                if (!includeInactive && !node.m_GameObject.activeInHierarchy) continue;
                T found = node.m_GameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal static GameObject CreateBare(string name) => new GameObject(true) { name = name };

        internal void AttachTransform(Transform transform)
        {
            transform.m_GameObject = this;
            m_Transform = transform;
            m_Components.Insert(0, transform);
        }

        private void ConvertToRectTransform()
        {
            Transform old = m_Transform;
            var rect = new RectTransform();
            rect.CopyFrom(old);
            m_Components[m_Components.IndexOf(old)] = rect;
            rect.m_GameObject = this;
            m_Transform = rect;
            old.MarkDestroyed();
        }

        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in m_Transform.m_Children.ToArray())
            {
                foreach (GameObject node in child.m_GameObject.Tree(includeInactive)) yield return node;
            }
        }

        internal void RefreshTree()
        {
            foreach (GameObject node in Tree(true).ToList())
            {
                foreach (MonoBehaviour behaviour in node.m_Components.OfType<MonoBehaviour>().ToList())
                {
                    if (!behaviour.m_Destroyed) behaviour.Refresh();
                }
            }
        }

        internal void RemoveComponent(Component component) => m_Components.Remove(component);

        internal void DestroyTree()
        {
            if (m_Destroying || m_Destroyed) return;
            List<GameObject> nodes = Tree(true).ToList();
            foreach (GameObject node in nodes) node.m_Destroying = true;
            foreach (GameObject node in nodes)
            {
                foreach (MonoBehaviour behaviour in node.m_Components.OfType<MonoBehaviour>().ToList()) behaviour.Teardown();
            }
            m_Transform.DetachFromParent();
            foreach (GameObject node in nodes)
            {
                foreach (Component component in node.m_Components) component.MarkDestroyed();
                node.MarkDestroyed();
            }
        }
    }
}
