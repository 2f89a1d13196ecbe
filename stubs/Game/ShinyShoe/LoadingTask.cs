// Stand-in for the game's ShinyShoe.Loading.LoadingTask: one step of work shown by the loading screen.
namespace ShinyShoe.Loading
{
    public abstract class LoadingTask
    {
        public LoadingScreen.DisplayStyle displayStyle;

        protected LoadingTask(LoadingScreen.DisplayStyle displayStyle)
        {
            this.displayStyle = displayStyle;
        }

        protected internal abstract bool Step();
    }
}
