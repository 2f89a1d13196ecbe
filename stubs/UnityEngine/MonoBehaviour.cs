// Stand-in for UnityEngine's UnityEngine.MonoBehaviour: script messages (Awake, OnEnable, Start...) called by reflection, and coroutines.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        private static readonly ConcurrentDictionary<(Type, string), MethodInfo> messages =
            new ConcurrentDictionary<(Type, string), MethodInfo>();

        internal bool m_Awakened;
        internal bool m_Started;
        private bool m_EnableCalled;
        private bool m_TornDown;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutine.Start(this, routine);
        }

        internal void Refresh()
        {
            if (m_Destroyed || m_TornDown || m_GameObject == null) return;
            bool active = m_GameObject.activeInHierarchy;
            if (active && !m_Awakened)
            {
                m_Awakened = true;
                SendMessageInternal("Awake");
            }
            bool shouldEnable = active && enabled && m_Awakened && !m_Destroyed;
            if (shouldEnable && !m_EnableCalled)
            {
                m_EnableCalled = true;
                SendMessageInternal("OnEnable");
            }
            else if (!shouldEnable && m_EnableCalled)
            {
                m_EnableCalled = false;
                SendMessageInternal("OnDisable");
            }
            if (!m_GameObject.activeInHierarchy) Coroutine.StopAll(this);
        }

        internal void Teardown()
        {
            if (m_Destroyed || m_TornDown) return;
            m_TornDown = true;
            if (m_EnableCalled)
            {
                m_EnableCalled = false;
                SendMessageInternal("OnDisable");
            }
            Coroutine.StopAll(this);
            if (m_Awakened) SendMessageInternal("OnDestroy");
        }

        internal override void OnComponentDestroyed() => Teardown();

        internal void ResetForClone()
        {
            m_Awakened = false;
            m_Started = false;
            m_EnableCalled = false;
            m_TornDown = false;
        }

        internal void SendMessageInternal(string method)
        {
            MethodInfo info = messages.GetOrAdd((GetType(), method), key => FindMessage(key.Item1, key.Item2));
            if (info == null) return;
            try
            {
                object result = info.Invoke(this, null);
                // Any message returning IEnumerator is run as a coroutine here; Unity does not run
                // Awake as a coroutine.
                if (result is IEnumerator routine && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy)
                    StartCoroutine(routine);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException ?? exception);
            }
        }

        private static MethodInfo FindMessage(Type type, string method)
        {
            for (; type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info != null) return info;
            }
            return null;
        }
    }
}
