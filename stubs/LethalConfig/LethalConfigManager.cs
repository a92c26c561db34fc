/*
 * Stand-in for LethalConfig's LethalConfigManager (LethalConfig). The real static class collects
 * the config items that mods register and builds LethalConfig's in-game settings menu from them,
 * grouped per mod. The menu itself is not rebuilt: registered items are only kept in Items, so a
 * host program or a test can see what a plug-in registered.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LethalConfig.ConfigItems;

namespace LethalConfig
{
    public static class LethalConfigManager
    {
        private static readonly List<BaseConfigItem> items = new List<BaseConfigItem>();

        /// <summary>
        /// Stand-in addition. Every item registered so far, in registration order.
        /// </summary>
        public static IReadOnlyList<BaseConfigItem> Items { get; } = new ReadOnlyCollection<BaseConfigItem>(items);

        /// <summary>
        /// Registers one item for the menu; here it is only added to Items.
        /// </summary>
        public static void AddConfigItem(BaseConfigItem configItem)
        {
            if (configItem == null)
            {
                throw new ArgumentNullException(nameof(configItem));
            }
            items.Add(configItem);
        }

        /// <summary>
        /// Stand-in addition. Forgets every registered item, so each test starts clean.
        /// </summary>
        public static void Reset()
        {
            items.Clear();
        }
    }
}
