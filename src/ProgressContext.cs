using System.Collections.Generic;

/// <summary>
/// Progress over nested steps. StartProgress(n) makes n steps of the whole; Activate(m) splits the
/// current step into m sub-steps, a level that ends by itself once its m steps are ticked, so the
/// next Tick counts in the level above.
/// </summary>
public class ProgressContext
{
    class Level
    {
        public float start;
        public float width;
        public int count;
        public int done;
    }

    readonly Stack<Level> _levels = new Stack<Level>();
    Level _root;

    public static ProgressContext StartProgress(int steps)
    {
        ProgressContext ctx = new ProgressContext();
        ctx._root = new Level { start = 0f, width = 1f, count = steps };
        ctx._levels.Push(ctx._root);
        return ctx;
    }

    /// <summary>
    /// Splits the current step into the given number of sub-steps; zero sub-steps leave it whole.
    /// </summary>
    public void Activate(int steps)
    {
        if (steps <= 0)
            return;
        Level cur = _levels.Peek();
        float stepWidth = cur.count > 0 ? cur.width / cur.count : 0f;
        _levels.Push(new Level { start = Progress(), width = stepWidth, count = steps });
    }

    public void Tick()
    {
        Level cur = _levels.Peek();
        cur.done++;
        if (cur != _root && cur.done >= cur.count)
            _levels.Pop();
    }

    /// <summary>
    /// The fraction done, 0 to 1.
    /// </summary>
    public float Progress()
    {
        Level cur = _levels.Peek();
        if (cur.count <= 0)
            return cur == _root ? 0f : cur.start;
        float p = cur.start + cur.width * cur.done / cur.count;
        return p > 1f ? 1f : p;
    }
}
