// Stand-in for UnityEngine's UnityEngine.Object: live-object registry, destroyed-equals-null, Destroy and Instantiate.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static readonly object registryLock = new object();
        private static readonly SortedDictionary<int, Object> live = new SortedDictionary<int, Object>();
        private static readonly SortedDictionary<int, MonoBehaviour> liveBehaviours = new SortedDictionary<int, MonoBehaviour>();
        private static int nextInstanceId;

        private int m_InstanceID;
        internal string m_Name = "";
        private HideFlags m_HideFlags;
        internal bool m_Destroyed;

        public Object()
        {
            Register();
        }

        public string name
        {
            get
            {
                CheckAlive();
                return this is Component component && component.m_GameObject is GameObject owner ? owner.m_Name : m_Name;
            }
            set
            {
                CheckAlive();
                if (this is Component component && component.m_GameObject is GameObject owner) owner.m_Name = value ?? "";
                else m_Name = value ?? "";
            }
        }

        public HideFlags hideFlags
        {
            get => m_HideFlags;
            set => m_HideFlags = value;
        }

        public int GetInstanceID() => m_InstanceID;

        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        public override bool Equals(object other) => other is Object obj ? this == obj : other == null && IsNull(this);

        public override int GetHashCode() => m_InstanceID;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x);
            bool yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.m_Destroyed;

        /// <summary>
        /// Destroy acts at once here, like DestroyImmediate; Unity delays Destroy until after the
        /// current Update loop.
        /// </summary>
        public static void Destroy(Object obj) => DestroyObject(obj);

        public static void DestroyImmediate(Object obj) => DestroyObject(obj);

        /// <summary>
        /// Does nothing here; Unity moves the object to a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }


        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false);


        internal static List<Object> LiveObjects()
        {
            lock (registryLock) return live.Values.ToList();
        }

        internal static List<MonoBehaviour> LiveBehaviours()
        {
            lock (registryLock) return liveBehaviours.Values.ToList();
        }


        internal void Register()
        {
            lock (registryLock)
            {
                m_InstanceID = ++nextInstanceId;
                m_Destroyed = false;
                live[m_InstanceID] = this;
                if (this is MonoBehaviour behaviour) liveBehaviours[m_InstanceID] = behaviour;
            }
        }

        internal void CheckAlive()
        {
            if (m_Destroyed) throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
        }

        internal object CloneMembers() => MemberwiseClone();

        internal static void DestroyObject(Object obj)
        {
            if (IsNull(obj)) return;
            switch (obj)
            {
                case GameObject gameObject:
                    gameObject.DestroyTree();
                    break;
                case Transform transform:
                    Debug.LogError("Destroying the transform component of a GameObject is not allowed: " + transform.name);
                    break;
                case Component component:
                    component.OnComponentDestroyed();
                    component.m_GameObject?.RemoveComponent(component);
                    component.MarkDestroyed();
                    break;
                default:
                    obj.MarkDestroyed();
                    break;
            }
        }

        internal void MarkDestroyed()
        {
            lock (registryLock)
            {
                m_Destroyed = true;
                live.Remove(m_InstanceID);
                liveBehaviours.Remove(m_InstanceID);
            }
        }

    }
}
