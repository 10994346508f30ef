// Replacement for DawnLib, written from its callers: network prefabs, enemy definitions with an outside weight
// provider and a bestiary node, and the Harmony patches that hand them to the game as DawnLib does: each
// defined enemy's weight at each landing, each bestiary node and keyword when a terminal wakes.
using System;
using System.Collections.Generic;
using System.Linq;
using Dawn.Utils;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace Dawn.Utils
{
    public interface IContextualProvider<T, TInfo, TContext>
    {
        T Provide(TInfo info, TContext context);
    }
}

namespace Dawn
{
    public class NamespacedKey
    {
        protected NamespacedKey(string @namespace, string key)
        {
            Namespace = @namespace;
            Key = key;
        }

        public string Namespace { get; }
        public string Key { get; }

        public override bool Equals(object other) => other is NamespacedKey key && key.Namespace == Namespace && key.Key == Key;
        public override int GetHashCode() => HashCode.Combine(Namespace, Key);
        public override string ToString() => Namespace + ":" + Key;
    }

    public sealed class NamespacedKey<T> : NamespacedKey
    {
        private NamespacedKey(string @namespace, string key) : base(@namespace, key)
        {
        }

        public static NamespacedKey<T> From(string @namespace, string key) => new NamespacedKey<T>(@namespace, key);
    }

    public static class Tags
    {
        public static readonly NamespacedKey Cold = NamespacedKey<DawnMoonInfo>.From("dawn_lib", "cold");
    }

    public sealed class SpawnWeightContext
    {
    }

    // a moon as whoever describes it sees it: its level and tags
    public sealed class DawnMoonInfo
    {
        private static readonly Dictionary<SelectableLevel, DawnMoonInfo> described = new Dictionary<SelectableLevel, DawnMoonInfo>();
        private readonly HashSet<NamespacedKey> tags;

        public DawnMoonInfo(SelectableLevel level, params NamespacedKey[] tags)
        {
            Level = level;
            this.tags = new HashSet<NamespacedKey>(tags);
            if (level != null) described[level] = this;
        }

        public SelectableLevel Level { get; }

        public bool HasTag(NamespacedKey tag) => tags.Contains(tag);

        internal static DawnMoonInfo Of(SelectableLevel level) => described.TryGetValue(level, out DawnMoonInfo moon) ? moon : new DawnMoonInfo(level);
    }

    public sealed class DawnEnemyInfo
    {
        internal NamespacedKey Key;
        internal EnemyType EnemyType;
        internal IContextualProvider<int?, DawnMoonInfo, SpawnWeightContext> OutsideWeight;
        internal string BestiaryText;
        internal string NameKeyword;
    }

    public sealed class EnemyInfoBuilder
    {
        internal readonly DawnEnemyInfo info = new DawnEnemyInfo();

        public EnemyInfoBuilder DefineOutside(Action<OutsideBuilder> callback)
        {
            callback(new OutsideBuilder(info));
            return this;
        }

        public EnemyInfoBuilder CreateBestiaryNode(string text)
        {
            info.BestiaryText = text;
            return this;
        }

        public EnemyInfoBuilder CreateNameKeyword(string word)
        {
            info.NameKeyword = word;
            return this;
        }
    }

    public sealed class OutsideBuilder
    {
        private readonly DawnEnemyInfo info;

        internal OutsideBuilder(DawnEnemyInfo info)
        {
            this.info = info;
        }

        public OutsideBuilder SetWeights(Action<WeightsBuilder> callback)
        {
            callback(new WeightsBuilder(info));
            return this;
        }
    }

    public sealed class WeightsBuilder
    {
        private readonly DawnEnemyInfo info;

        internal WeightsBuilder(DawnEnemyInfo info)
        {
            this.info = info;
        }

        public WeightsBuilder SetGlobalWeight(IContextualProvider<int?, DawnMoonInfo, SpawnWeightContext> provider)
        {
            info.OutsideWeight = provider;
            return this;
        }
    }

    public static class DawnLib
    {
        internal static readonly List<DawnEnemyInfo> enemies = new List<DawnEnemyInfo>();

        static DawnLib()
        {
            var harmony = new Harmony("com.github.teamxiaolan.dawnlib");
            harmony.CreateClassProcessor(typeof(RoundManagerPatch)).Patch();
            harmony.CreateClassProcessor(typeof(TerminalPatch)).Patch();
        }

        public static void RegisterNetworkPrefab(GameObject prefab) => NetworkManager.Singleton.AddNetworkPrefab(prefab);

        public static DawnEnemyInfo DefineEnemy(NamespacedKey<DawnEnemyInfo> key, EnemyType enemy, Action<EnemyInfoBuilder> callback)
        {
            var builder = new EnemyInfoBuilder();
            builder.info.Key = key;
            builder.info.EnemyType = enemy;
            callback(builder);
            enemies.RemoveAll(e => e.Key.Equals(key));
            enemies.Add(builder.info);
            return builder.info;
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.LoadNewLevel))]
        private static class RoundManagerPatch
        {
            // each defined enemy goes into the moon's outside enemies with the weight its provider gives
            private static void Prefix(SelectableLevel newLevel)
            {
                foreach (DawnEnemyInfo enemy in enemies.Where(e => e.OutsideWeight != null))
                {
                    int weight = enemy.OutsideWeight.Provide(DawnMoonInfo.Of(newLevel), new SpawnWeightContext()) ?? 0;
                    newLevel.OutsideEnemies.RemoveAll(s => s.enemyType == enemy.EnemyType);
                    newLevel.OutsideEnemies.Add(new SpawnableEnemyWithRarity { enemyType = enemy.EnemyType, rarity = weight });
                }
            }
        }

        [HarmonyPatch(typeof(Terminal), "Awake")]
        private static class TerminalPatch
        {
            // each bestiary node into the enemy files, its keyword linked to the info verb
            private static void Postfix(Terminal __instance)
            {
                TerminalKeyword info = __instance.terminalNodes.allKeywords.FirstOrDefault(k => k.word == "info");
                foreach (DawnEnemyInfo enemy in enemies.Where(e => e.BestiaryText != null))
                {
                    TerminalNode node = __instance.enemyFiles.FirstOrDefault(n => n.creatureName == enemy.EnemyType.enemyName);
                    if (node == null)
                    {
                        node = ScriptableObject.CreateInstance<TerminalNode>();
                        node.creatureName = enemy.EnemyType.enemyName;
                        node.displayText = enemy.BestiaryText;
                        __instance.enemyFiles.Add(node);
                    }
                    if (enemy.NameKeyword == null || info == null || __instance.terminalNodes.allKeywords.Any(k => k.word == enemy.NameKeyword)) continue;
                    TerminalKeyword keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
                    keyword.name = keyword.word = enemy.NameKeyword;
                    keyword.defaultVerb = info;
                    __instance.terminalNodes.allKeywords = __instance.terminalNodes.allKeywords.AddToArray(keyword);
                    info.compatibleNouns = info.compatibleNouns.AddToArray(new CompatibleNoun(keyword, node));
                }
            }
        }
    }
}
