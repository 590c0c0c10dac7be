using System.Collections.Generic;
using System.Linq;

namespace RavenScout
{
    /// <summary>One entry of an items list: Prefab:Amount.</summary>
    internal class Cost
    {
        public string Prefab;
        public int Amount;
    }

    /// <summary>Prefab:Amount lists, as the config carries them as text.</summary>
    internal static class Costs
    {
        /// <summary>
        /// Entries that aren't exactly name:amount, have an empty name or a zero, negative or
        /// non-numeric amount are skipped silently. Null or empty text gives an empty list, which
        /// Describe shows as "free". Example: "Feathers:2, Wood:x" gives just 2 Feathers.
        /// </summary>
        public static List<Cost> Parse(string text)
        {
            var costs = new List<Cost>();
            foreach (var part in (text ?? "").Split(','))
            {
                var kv = part.Split(':');
                if (kv.Length == 2 && kv[0].Trim().Length > 0
                    && int.TryParse(kv[1].Trim(), out var amount) && amount > 0)
                    costs.Add(new Cost { Prefab = kv[0].Trim(), Amount = amount });
            }
            return costs;
        }

        /// <summary>A loaded copy of the item's data, or null when this game doesn't have it.</summary>
        public static ItemDrop.ItemData ItemData(string prefabName)
        {
            // ObjectDB isn't there before a world loads, so every item counts as missing until
            // then.
            if (!ObjectDB.instance) return null;
            var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            return drop ? drop.m_itemData : null;
        }

        public static string DisplayName(string prefabName)
        {
            var item = ItemData(prefabName);
            // An unknown prefab falls back to its raw prefab name rather than failing.
            return item == null ? prefabName : Localization.instance.Localize(item.m_shared.m_name);
        }

        public static List<string> Missing(List<Cost> costs) =>
            costs.Where(c => ItemData(c.Prefab) == null).Select(c => c.Prefab).ToList();

        /// <summary>What the list asks of one item in all, so an item listed twice counts as its total.</summary>
        public static int Needed(List<Cost> costs, string prefab) =>
            costs.Where(c => c.Prefab == prefab).Sum(c => c.Amount);

        public static string Describe(List<Cost> costs) => costs.Count == 0
            ? "free"
            : string.Join(", ", costs.Select(c => $"{c.Amount} {DisplayName(c.Prefab)}"));

        /// <summary>Takes the items from the player, or explains what's missing.</summary>
        public static bool TryPay(Player player, List<Cost> costs)
        {
            // Unknown prefabs are caught first, so the later ItemData calls can't return null.
            var missing = Missing(costs);
            if (missing.Count > 0)
            {
                player.Message(MessageHud.MessageType.Center,
                    "Needs items this game doesn't have (" + string.Join(", ", missing) + ") - see the config");
                return false;
            }
            var inventory = player.GetInventory();
            // Every amount is checked before anything is taken, so a short payment never removes
            // part of the cost; an item listed twice is checked against its total.
            foreach (var c in costs)
            {
                var item = ItemData(c.Prefab);
                var needed = Needed(costs, c.Prefab);
                // Counting goes by the shared display token, so any stack of that item counts,
                // whatever its quality.
                if (inventory.CountItems(item.m_shared.m_name) < needed)
                {
                    player.Message(MessageHud.MessageType.Center,
                        $"Not enough {DisplayName(c.Prefab)} ({needed} needed)");
                    return false;
                }
            }
            foreach (var c in costs)
                inventory.RemoveItem(ItemData(c.Prefab).m_shared.m_name, c.Amount);
            return true;
        }
    }
}
