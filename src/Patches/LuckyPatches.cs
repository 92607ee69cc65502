/*
 * Harmony patches hook the game's inventory, placeable lookups, networking and party box so one
 * extra block can be used next to the stock ones. The name lookup hands out the fixed index in
 * LuckyIndex, and the three index lookups turn that same index back into the block's placeable,
 * its game object or its pickable. Each patch that reads the prefabs first asks LuckyBlock.Ensure
 * and keeps the game's own result when that fails. ChoosePieces may add the block to the forced
 * pieces by chance.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine.Networking;

namespace UCHLuckyWheel.Patches
{
    /// <summary>Glücksrad-Block ins Inventar eintragen</summary>
    [HarmonyPatch(typeof(InventoryBook), "Awake")]
    internal static class InventoryBook_Awake_Patch
    {
        /// <summary>
        /// Runs after InventoryBook.Awake; catching here keeps a failure in LuckyInventory.AddTo
        /// out of the game's Awake, so only the log shows it.
        /// </summary>
        private static void Postfix(InventoryBook __instance)
        {
            try
            {
                LuckyInventory.AddTo(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("[Inventar] Eintragen fehlgeschlagen: {0}", e));
            }
        }
    }

    [HarmonyPatch(typeof(PlaceableMetadataList), "GetIndexForPlaceable")]
    internal static class PlaceableMetadataList_GetIndexForPlaceable_Patch
    {
        /// <summary>
        /// Harmony binds Name and __result by name, so they must match the original's parameter and
        /// return; only the block's own name is remapped.
        /// </summary>
        private static void Postfix(string Name, ref int __result)
        {
            if (Name == LuckyBlock.BlockName)
            {
                __result = LuckyIndex.Value;
            }
        }
    }

    /// <summary>
    /// Shared by the name lookup and all three index lookups, so both directions stay in step.
    /// </summary>
    internal static class LuckyIndex
    {
        /// <summary>Index des Glücksrad-Blocks in der Liste der Platzierbaren</summary>
        internal const int Value = 9000;
    }

    /// <summary>Platzierbar: der Index liefert den Glücksrad-Block</summary>
    [HarmonyPatch(typeof(PlaceableMetadataList), "GetPlaceableByIndex")]
    internal static class PlaceableMetadataList_GetPlaceableByIndex_Patch
    {
        /// <summary>
        /// If Ensure fails, the game's own result for this index is kept.
        /// </summary>
        private static void Postfix(int idx, ref Placeable __result)
        {
            if (idx == LuckyIndex.Value && LuckyBlock.Ensure())
            {
                __result = LuckyBlock.PlaceablePrefab;
            }
        }
    }

    [HarmonyPatch(typeof(PlaceableMetadataList), "GetPrefabForPlaceableIndex")]
    internal static class PlaceableMetadataList_GetPrefabForPlaceableIndex_Patch
    {
        private static void Postfix(int idx, ref UnityEngine.Object __result)
        {
            if (idx == LuckyIndex.Value && LuckyBlock.Ensure())
            {
                __result = LuckyBlock.PlaceablePrefab.gameObject;
            }
        }
    }

    [HarmonyPatch(typeof(PlaceableMetadataList), "GetPickableByIndex")]
    internal static class PlaceableMetadataList_GetPickableByIndex_Patch
    {
        /// <summary>
        /// Returns the pickable prefab, the same one registered with the network in
        /// PartyBox_Awake_Patch.
        /// </summary>
        private static void Postfix(int idx, ref PickableBlock __result)
        {
            if (idx == LuckyIndex.Value && LuckyBlock.Ensure())
            {
                __result = LuckyBlock.PickablePrefab;
            }
        }
    }

    /// <summary>Netzwerk: den Glücksrad-Block als Prefab beim Client registrieren</summary>
    [HarmonyPatch(typeof(PartyBox), "Awake")]
    internal static class PartyBox_Awake_Patch
    {
        private static void Postfix()
        {
            if (LuckyBlock.Ensure())
            {
                // Registering with ClientScene lets clients resolve network spawns of this game
                // object to the prefab; it repeats on every PartyBox Awake.
                ClientScene.RegisterPrefab(LuckyBlock.PickablePrefab.gameObject);
                Plugin.LogVerbose("[Block] Glücksrad-Block beim Netzwerk registriert");
            }
        }
    }

    /// <summary>Protokolliert jede Platzierung</summary>
    [HarmonyPatch(typeof(Placeable), "Place", new Type[] { typeof(int), typeof(bool), typeof(bool) })]
    internal static class Placeable_Place_Patch
    {
        private static void Postfix(Placeable __instance, int playerNumber)
        {
            // Only logs; the last part shows whether the placed object carries a LuckyWheelTrap.
            Plugin.LogVerbose(string.Format("[Place] spieler={0} name='{1}' Name='{2}' ", playerNumber, __instance.name, __instance.Name) +
                string.Format("typ={0} id={1} ", __instance.GetType().Name, __instance.ID) +
                string.Format("falle={0}", __instance.GetComponent<LuckyWheelTrap>() != null));
        }
    }

    /// <summary>
    /// Party-Box: mit der eingestellten Chance wird der Glücksrad-Block zu den
    /// vorgegebenen Blöcken gelegt.
    /// </summary>
    [HarmonyPatch(typeof(PartyBox), "ChoosePieces")]
    internal static class PartyBox_ChoosePieces_Patch
    {
        /// <summary>
        /// Runs before ChoosePieces and, through ref, can replace the list the original then uses.
        /// A chance of zero or less, a failed Ensure, an online game without the mod or a missed
        /// roll leave it untouched.
        /// </summary>
        private static void Prefix(ref List<Placeable> forceBlocks)
        {
            float chance = Plugin.PartyBoxChance.Value;
            if (chance <= 0f || !LuckyBlock.Ensure())
            {
                return;
            }
            // In einem Online-Spiel, in dem andere den Mod nicht haben, gar nicht erst reinlegen.
            if (LuckyNet.OnlineWithoutMod)
            {
                Plugin.LogVerbose("[Block] Kein Glücksrad-Block in der Party-Box: " + LuckyNet.Status);
                return;
            }
            float roll = UnityEngine.Random.value;
            // The block goes in only when the roll is below the chance: with chance 0.25 a roll of
            // 0.40 returns here, 0.10 continues.
            if (roll >= chance)
            {
                Plugin.LogVerbose(string.Format("[Block] Diese Runde kein Glücksrad-Block in der Party-Box (Wurf {0:F2} >= {1:F2})", roll, chance));
                return;
            }
            // A copy keeps the caller's list unchanged; a null list counts as empty, so the result
            // then holds only the block.
            var list = forceBlocks != null
                ? new List<Placeable>(forceBlocks)
                : new List<Placeable>();
            list.Add(LuckyBlock.PlaceablePrefab);
            forceBlocks = list;
            Plugin.Log.LogInfo("[Block] Glücksrad-Block in die Party-Box gelegt");
        }
    }
}
