using System;
using System.Threading;

static class Wait
{
    // Polls until the condition holds or 15 seconds pass; Purge alone waits about 2 seconds.
    public static bool For(Func<bool> condition)
    {
        for (int i = 0; i < 150; i++)
        {
            if (condition()) return true;
            Thread.Sleep(100);
        }
        return condition();
    }
}
