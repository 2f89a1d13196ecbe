// Stand-in for the game's ShinyShoe.Loading.LoadWaitPredicateTask: a task that is done once its predicate holds.
using System;

namespace ShinyShoe.Loading
{
    public class LoadWaitPredicateTask : LoadingTask
    {
        private Func<bool> _predicateFn;

        public LoadWaitPredicateTask(LoadingScreen.DisplayStyle displayStyle, Func<bool> predicateFn) : base(displayStyle)
        {
            _predicateFn = predicateFn;
        }

        protected internal override bool Step() => _predicateFn == null || _predicateFn();
    }
}
