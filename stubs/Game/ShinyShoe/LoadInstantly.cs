// Stand-in for the game's ShinyShoe.Loading.LoadInstantly: a task that runs its callback and is done.
using System;

namespace ShinyShoe.Loading
{
    public class LoadInstantly : LoadingTask
    {
        private readonly Action onLoad;

        public LoadInstantly(LoadingScreen.DisplayStyle displayStyle, Action onLoad) : base(displayStyle)
        {
            this.onLoad = onLoad;
        }

        protected internal override bool Step()
        {
            onLoad?.Invoke();
            return true;
        }
    }
}
