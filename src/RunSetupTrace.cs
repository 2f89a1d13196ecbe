/*
 * Logs each stage of run setup for Divine region runs so a failure can be located. Prefixes and
 * postfixes on StartRun, LoadClassesFromStartingConditions, CollectCards, SetupRun, SetupNodes,
 * DistributeNodes and StartGame write entered and completed lines, and finalizers log any
 * exception with its stage name. RunTrace writes nothing unless SaveSlot.IsRegionDivine is true,
 * and Failure hands back the exception it receives, so tracing does not change whether it
 * propagates. The StartRun prefix also empties the soul lists for Divine region runs.
 */
using HarmonyLib;

namespace DivineWar
{
    internal static class RunTrace
    {
        internal static void Stage(string name)
        {
            if (SaveSlot.IsRegionDivine())
                Plugin.Log("Run setup: " + name);
        }

        /// <summary>
        /// Returned to Harmony as the finalizer result: the same exception is rethrown, and null
        /// when the method succeeded.
        /// </summary>
        internal static System.Exception Failure(
            string name,
            System.Exception error
        )
        {
            if (SaveSlot.IsRegionDivine() && error != null)
            {
                Plugin.Log("Run setup failed at " + name);
                Plugin.Error(error);
            }
            return error;
        }
    }

    [HarmonyPatch(
        typeof(GameStateManager),
        nameof(GameStateManager.StartRun)
    )]
    internal static class TraceDivineStartRun
    {
        /// <summary>
        /// Lowest priority runs this prefix after other prefixes, so the souls are cleared after
        /// anything else has set them.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(
            RunType runType,
            ref StartingConditions startingConditions
        )
        {
            // Only Divine region runs of type RunRegion are changed; other runs keep their souls.
            if (!SaveSlot.IsRegionDivine() || runType != RunType.RunRegion)
                return;

            // Divine region runs start without the selected souls.
            if (startingConditions.Souls != null)
                startingConditions.SetSoulIds(new System.Collections.Generic.List<string>());
            // Null lists are left null; non-null ones are replaced with new empty lists.
            if (startingConditions.QuickRestartSouls != null)
                startingConditions.SetQuickRestartSoulIds(new System.Collections.Generic.List<string>());

            // Logged after clearing, so the count shows what the run will actually start with.
            RunTrace.Stage(
                "StartRun entered; souls="
                    + (startingConditions.Souls?.Count ?? 0)
            );
        }

        /// <summary>
        /// Logs only for region runs; Stage still requires the Divine region.
        /// </summary>
        private static void Postfix(RunType runType)
        {
            if (runType == RunType.RunRegion)
                RunTrace.Stage("StartRun completed");
        }

        private static System.Exception Finalizer(System.Exception __exception)
        {
            return RunTrace.Failure("StartRun", __exception);
        }
    }

    [HarmonyPatch(
        typeof(SaveManager),
        nameof(SaveManager.LoadClassesFromStartingConditions)
    )]
    internal static class TraceDivineInitialDeck
    {
        private static void Prefix()
        {
            RunTrace.Stage("initial deck entered");
        }

        private static void Postfix()
        {
            RunTrace.Stage("initial deck completed");
        }

        private static System.Exception Finalizer(
            System.Exception __exception
        )
        {
            return RunTrace.Failure("initial deck", __exception);
        }
    }

    /// <summary>
    /// CollectCards is traced without a finalizer, so an exception there is not logged here.
    /// </summary>
    [HarmonyPatch(
        typeof(CardSetBuilder),
        nameof(CardSetBuilder.CollectCards)
    )]
    internal static class TraceDivineStarterCards
    {
        private static void Prefix()
        {
            RunTrace.Stage("starter cards entered");
        }

        private static void Postfix()
        {
            RunTrace.Stage("starter cards completed");
        }
    }

    [HarmonyPatch(
        typeof(SaveManager),
        nameof(SaveManager.SetupRun)
    )]
    internal static class TraceDivineSetupRun
    {
        private static void Prefix()
        {
            RunTrace.Stage("SetupRun entered");
        }

        private static void Postfix()
        {
            RunTrace.Stage("SetupRun completed");
        }

        private static System.Exception Finalizer(
            System.Exception __exception
        )
        {
            return RunTrace.Failure("SetupRun", __exception);
        }
    }

    [HarmonyPatch(
        typeof(SaveManager),
        nameof(SaveManager.SetupNodes)
    )]
    internal static class TraceDivineSetupNodes
    {
        private static void Prefix()
        {
            RunTrace.Stage("SetupNodes entered");
        }

        private static void Postfix()
        {
            RunTrace.Stage("SetupNodes completed");
        }

        private static System.Exception Finalizer(
            System.Exception __exception
        )
        {
            return RunTrace.Failure("SetupNodes", __exception);
        }
    }

    /// <summary>
    /// Patches the DistributeNodes overload taking a SaveManager and a RelicManager.
    /// </summary>
    [HarmonyPatch(
        typeof(RegionRunSetupHelper),
        nameof(RegionRunSetupHelper.DistributeNodes),
        new[] { typeof(SaveManager), typeof(RelicManager) }
    )]
    internal static class TraceDivineDistributeNodes
    {
        private static void Prefix()
        {
            RunTrace.Stage("DistributeNodes entered");
        }

        private static void Postfix()
        {
            RunTrace.Stage("DistributeNodes completed");
        }

        private static System.Exception Finalizer(
            System.Exception __exception
        )
        {
            return RunTrace.Failure("DistributeNodes", __exception);
        }
    }

    [HarmonyPatch(
        typeof(GameStateManager),
        nameof(GameStateManager.StartGame)
    )]
    internal static class TraceDivineStartGame
    {
        private static void Prefix()
        {
            RunTrace.Stage("StartGame entered");
        }

        /// <summary>
        /// StartGame returning means its loading work was queued, not that loading finished.
        /// </summary>
        private static void Postfix()
        {
            RunTrace.Stage("StartGame queued loading tasks");
        }

        private static System.Exception Finalizer(
            System.Exception __exception
        )
        {
            return RunTrace.Failure("StartGame", __exception);
        }
    }
}
