using System;
using UnityEngine;
using Xunit;

// the shared setup: the example's moon with the plug-in loaded, and frames run until something holds
public static class World
{
    public static void Landed(bool lamps = true)
    {
        Moon.Build(lamps: lamps);
        Moon.LoadPlugin();
        Moon.Land();
    }

    public static bool RunUntil(Func<bool> condition, float seconds)
    {
        // 0.02 s per frame, so 90 s allows up to 4500 frames; a timeout returns false rather than
        // throwing
        for (float waited = 0f; waited < seconds && !condition(); waited += 0.02f) Frames.Run(1);
        return condition();
    }

    // landed, the angler spawned and buried at its trap, luring
    public static AnglerfishAI LuringAngler()
    {
        Landed();
        AnglerfishAI angler = Moon.SpawnAngler();
        Assert.True(RunUntil(angler.IsLuring, 90f));
        return angler;
    }
}
