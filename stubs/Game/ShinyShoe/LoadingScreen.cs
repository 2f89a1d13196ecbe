// Stand-in for the game's ShinyShoe.Loading.LoadingScreen: a queue of loading tasks run in order. AddTask queues a task and runs the queue; a task that is not done yet (a wait) holds the queue until RunTasks is called again. It is displaying while tasks are queued.
using System.Collections.Generic;

namespace ShinyShoe.Loading
{
    public class LoadingScreen
    {
        public enum DisplayStyle
        {
            Timer,
            SpinnerOnly
        }

        public static readonly List<LoadingTask> Tasks = new List<LoadingTask>();

        private static bool running;

        public static void AddTask(LoadingTask task)
        {
            Tasks.Add(task);
            RunTasks();
        }

        public static bool IsDisplaying() => Tasks.Count > 0;

        public static void RunTasks()
        {
            if (running)
            {
                return;
            }
            running = true;
            try
            {
                while (Tasks.Count > 0)
                {
                    LoadingTask task = Tasks[0];
                    bool done;
                    try
                    {
                        done = task.Step();
                    }
                    catch
                    {
                        Tasks.Remove(task);
                        throw;
                    }
                    if (!done)
                    {
                        break;
                    }
                    Tasks.Remove(task);
                }
            }
            finally
            {
                running = false;
            }
        }
    }
}
