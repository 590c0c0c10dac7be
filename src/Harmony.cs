using HarmonyLib;

namespace RavenScout
{
    // Starting a game registers our network messages.
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class GameStartPatch
    {
        /// <summary>
        /// This runs at every game start, so ScoutNet.Register is called again each time a world is
        /// entered.
        /// </summary>
        private static void Postfix() => ScoutNet.Register();
    }

    // ----- The roost as a container

    // A roost adds its own lines to the container's hover text.
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    internal static class ContainerHoverTextPatch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            var roost = __instance.GetComponent<RavenRoost>();
            if (roost) __result += roost.GetExtraHoverText();
        }
    }

    // A player using an item on a roost feeds it; other containers work as usual.
    [HarmonyPatch(typeof(Container), nameof(Container.UseItem))]
    internal static class ContainerUseItemPatch
    {
        private static bool Prefix(Container __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            var roost = __instance.GetComponent<RavenRoost>();
            // Non-player users, or containers without a roost, fall through to the normal UseItem.
            if (!roost || !(user is Player player)) return true;
            __result = roost.Feed(player, item);
            // Returning false skips the original UseItem, so the item is never put into the roost
            // the usual way.
            return false;
        }
    }

    // ----- Scout Reports

    // The report's text is added to the item's tooltip.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    internal static class ReportTooltipPatch
    {
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            if (ScoutReportItem.IsReport(item)) __result += ScoutReportItem.Tooltip(item);
        }
    }

    // Using a report from the local player's own inventory lets the feather point the way.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    internal static class ReportUsePatch
    {
        private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            // Only the local player's own use is taken over. Other humanoids and remote players
            // keep the normal behaviour.
            if (!ScoutReportItem.IsReport(item) || !(__instance is Player player)
                || __instance != Player.m_localPlayer)
                return true;
            // A null inventory is treated as the player's own. Items used from any other inventory
            // behave as usual.
            if (inventory != null && inventory != player.GetInventory()) return true;
            FeatherGuide.Use(player, item);
            return false;
        }
    }

    // ----- A roost can't be removed while its raven is away

    [HarmonyPatch(typeof(Container), nameof(Container.CanBeRemoved))]
    internal static class ContainerCanBeRemovedPatch
    {
        private static void Postfix(Container __instance, ref bool __result)
        {
            // This can only turn removal off: a container the game already keeps is left alone.
            if (!__result) return;
            var roost = __instance.GetComponent<RavenRoost>();
            if (roost && roost.IsAway) __result = false;
        }
    }
}
