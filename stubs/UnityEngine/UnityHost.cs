// Not Unity API: the stand-in engine's frame loop, driven by the example and the tests.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class UnityHost
    {
        private static readonly ConcurrentDictionary<Type, int> executionOrder = new ConcurrentDictionary<Type, int>();

        public static void RunFrame()
        {
            Time.Advance();
            List<MonoBehaviour> behaviours = Behaviours();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (!behaviour.m_Started && behaviour.isActiveAndEnabled)
                {
                    behaviour.m_Started = true;
                    behaviour.SendMessageInternal("Start");
                }
            }
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.m_Started && behaviour.isActiveAndEnabled) behaviour.SendMessageInternal("Update");
            }
            Coroutine.StepAll();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.m_Started && behaviour.isActiveAndEnabled) behaviour.SendMessageInternal("LateUpdate");
            }
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) RunFrame();
        }


        /// <summary>
        /// Behaviours are sorted by DefaultExecutionOrder, then by instance ID, so scripts of equal
        /// order run in a fixed sequence. Unity promises no order among them.
        /// </summary>
        private static List<MonoBehaviour> Behaviours() =>
            Object.LiveBehaviours().OrderBy(Order).ThenBy(behaviour => behaviour.GetInstanceID()).ToList();

        private static int Order(MonoBehaviour behaviour) =>
            executionOrder.GetOrAdd(behaviour.GetType(), type => type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0);
    }
}
