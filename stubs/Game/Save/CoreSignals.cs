// Stand-in for the game's CoreSignals: global signals that listeners subscribe to and the game dispatches.
using System;
using System.Collections.Generic;

public static class CoreSignals
{
    public class Signal
    {
        private readonly List<Action> listeners = new List<Action>();

        public void AddListener(Action listener) => listeners.Add(listener);

        public void RemoveListener(Action listener) => listeners.Remove(listener);

        public void Dispatch()
        {
            foreach (Action listener in listeners.ToArray())
            {
                listener?.Invoke();
            }
        }
    }

    public class Signal<T>
    {
        private readonly List<Action<T>> listeners = new List<Action<T>>();

        public void AddListener(Action<T> listener) => listeners.Add(listener);

        public void RemoveListener(Action<T> listener) => listeners.Remove(listener);

        public void Dispatch(T value)
        {
            foreach (Action<T> listener in listeners.ToArray())
            {
                listener?.Invoke(value);
            }
        }
    }

    public static readonly Signal<CharacterState> BossSpawnedSignal = new Signal<CharacterState>();
    public static readonly Signal AdaptiveMusicBoardUpdated = new Signal();
    public static readonly Signal LanguageChanged = new Signal();
    public static readonly Signal HideAllTooltips = new Signal();
}
