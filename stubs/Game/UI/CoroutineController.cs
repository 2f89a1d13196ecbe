// Stand-in for the game's CoroutineController: steps a coroutine (running nested ones inline) and tells which controller is executing.
using System.Collections;
using System.Collections.Generic;

public class CoroutineController
{
    public static CoroutineController CurrentExecuting { get; private set; }

    private readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();

    public CoroutineController(IEnumerator routine)
    {
        if (routine != null)
        {
            routines.Push(routine);
        }
    }

    public bool IsDone => routines.Count == 0;

    public object Current { get; private set; }

    public bool Step()
    {
        CoroutineController previous = CurrentExecuting;
        CurrentExecuting = this;
        try
        {
            while (routines.Count > 0)
            {
                IEnumerator top = routines.Peek();
                if (!top.MoveNext())
                {
                    routines.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    routines.Push(nested);
                    continue;
                }
                Current = top.Current;
                return true;
            }
            Current = null;
            return false;
        }
        finally
        {
            CurrentExecuting = previous;
        }
    }

    public void RunToCompletion(int maxSteps = 100000)
    {
        for (int i = 0; i < maxSteps && Step(); i++)
        {
        }
    }
}
