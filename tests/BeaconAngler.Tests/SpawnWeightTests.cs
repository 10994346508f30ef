/*
 * Checks the angler's spawn weight per moon, against the blacklist and the moon's snow, cold tag
 * and fog. The blacklist is a static plugin setting written before each call, and the assembly
 * attribute makes xUnit run test classes one at a time.
 */
using Dawn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SpawnWeightTests
{
    private static int? Weight(string blacklist, SelectableLevel level, params NamespacedKey[] tags)
    {
        // Set before Provide, so each call sees its own blacklist.
        AnglerfishPlugin.MoonBlacklist.Value = blacklist;
        return new AnglerfishSpawnWeight().Provide(new DawnMoonInfo(level, tags), new SpawnWeightContext());
    }

    [Fact]
    public void WeightFollowsBlacklistSnowFogAndOtherMoons()
    {
        Moon.Build();
        Moon.LoadPlugin();
        SelectableLevel level = Moon.Level;

        // The name matches regardless of case, number prefix, hyphen, level prefix or place in a
        // comma list.
        foreach (string entry in new[] { "41 Experimentation", "experimentation", "41-experimentation", "level1experimentation", "Rend, EXPERIMENTATION" })
        {
            Assert.Equal(0, Weight(entry, level));
        }
        // Blank entries and another moon leave the base weight of 4.
        Assert.Equal(4, Weight(" , ,Rend", level));
        Assert.Equal(0, Weight("", new DawnMoonInfo(null).Level));

        level.levelIncludesSnowFootprints = true;
        Assert.Equal(12, Weight("", level));
        level.levelIncludesSnowFootprints = false;
        // The Cold tag alone gives the snow weight of 12.
        Assert.Equal(12, Weight("", level, Tags.Cold));
        level.currentWeather = LevelWeatherType.Foggy;
        Assert.Equal(10, Weight("", level));
        level.currentWeather = LevelWeatherType.Rainy;
        Assert.Equal(4, Weight("", level));
    }
}
