// Plain stand-in for CodeRebirthLib: an enemy definition that keeps its spawn settings in a
// BepInEx config file.
using BepInEx.Configuration;

namespace CodeRebirthLib.ContentManagement.Enemies
{
    public class EnemyData
    {
        public string spawnWeights;
        public string weatherMultipliers;
        public float powerLevel;
        public int maxSpawnCount;
    }

    public class EnemyConfig
    {
        public ConfigEntry<string> SpawnWeights;
        public ConfigEntry<string> WeatherMultipliers;
        public ConfigEntry<float> PowerLevel;
        public ConfigEntry<int> MaxSpawnCount;
    }

    public class CREnemyDefinition
    {
        private readonly ConfigFile _config;

        public CREnemyDefinition(ConfigFile config)
        {
            _config = config;
        }

        // The data's values are the defaults; a value already in the file wins.
        public EnemyConfig CreateEnemyConfig(EnemyData data, string enemyName)
        {
            return new EnemyConfig
            {
                SpawnWeights = _config.Bind(enemyName, "SpawnWeights", data.spawnWeights, "Moon:weight pairs for where " + enemyName + " spawns."),
                WeatherMultipliers = _config.Bind(enemyName, "WeatherMultipliers", data.weatherMultipliers, "Weather:multiplier pairs applied to those weights."),
                PowerLevel = _config.Bind(enemyName, "PowerLevel", data.powerLevel, "Power level the enemy takes from the moon's budget."),
                MaxSpawnCount = _config.Bind(enemyName, "MaxSpawnCount", data.maxSpawnCount, "Most of these enemies at once in a round."),
            };
        }
    }
}
