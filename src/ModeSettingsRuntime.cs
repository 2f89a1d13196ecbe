/*
 * Keeps one settings session for the process and routes settings and difficulty changes through
 * it, always telling it whether a battle or battle intro is running. After a change it calls every
 * Changed listener; Refresh lets a waiting enemy change move forward once conditions allow.
 */
using System;

namespace DivineWar
{
    internal static class ModeSettingsRuntime
    {
        static readonly ModeSettingsSession Session = new ModeSettingsSession();
        internal static event Action Changed;
        internal static bool EnemyPending { get { return Session.PendingEnemy != null; } }

        static bool InBattle
        {
            get
            {
                SaveManager save = AllGameManagers.Instance?.GetSaveManager();
                // False when the game managers or the save manager are not available, which is
                // treated as outside battle.
                return save != null && (save.IsInBattle() || save.IsInBattleIntro());
            }
        }

        internal static void Apply(ModeSettings requested)
        {
            // The difficulty is never taken from the requested settings: a pending enemy change's
            // difficulty wins, otherwise the current one is kept.
            requested.Difficulty = Session.PendingEnemy?.Difficulty ?? Plugin.Settings.Difficulty;
            ApplyRequested(requested);
        }

        internal static void ApplyDifficulty(DifficultySelection selection)
        {
            Session.ApplyDifficulty(Plugin.Settings, selection, InBattle);
            Notify();
        }

        static void ApplyRequested(ModeSettings requested)
        {
            Plugin.Settings = Session.Apply(Plugin.Settings, requested, InBattle);
            Notify();
        }

        internal static void Refresh()
        {
            if (Session.PendingEnemy == null) return;
            if (Session.Advance(Plugin.Settings, InBattle))
                Notify();
        }
        static void Notify()
        {
            if (Changed == null) return;
            // Each listener is called on its own, and an exception is logged, so one failing
            // listener does not stop the rest.
            foreach (Action listener in Changed.GetInvocationList())
                try { listener(); } catch (Exception error) { Plugin.Error(error); }
        }
    }
}
