/*
 * Holds one process-wide set of disabled patch keys that Harmony patches consult at run time.
 * Apply reads a config object's bool properties by reflection and passes each as a key to Set,
 * which adds or removes that key under a lock. IsEnabled and the per-group wrappers only ask
 * whether a key is absent from the set. Because the set stores only what is off, a key no config
 * ever named reads as enabled. Calling Apply again for a group overwrites the earlier state of
 * every key it names.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace VsQuest
{
    /// <summary>
    /// Run-time switches of the framework's Harmony patches. Each patch asks its group ("Boss", "Dialogue", ...)
    /// whether its own key is on; a key is "Group_Switch", where Switch is the bool property of the group's
    /// *PatchesCoreConfig. Everything is on until a config turns it off.
    /// </summary>
    public static class HarmonyPatchSwitches
    {
        /// <summary>
        /// Each constant's value equals its name and starts with its group prefix. Apply with that
        /// group and a bool property named after the rest switches it. Example: Boss_BossBarName is
        /// switched by group "Boss" and property BossBarName.
        /// </summary>
        public const string ActionItemMode_CollectibleObject_GetToolMode_ActionItemModes = "ActionItemMode_CollectibleObject_GetToolMode_ActionItemModes";
        public const string ActionItemMode_CollectibleObject_GetToolModes_ActionItemModes = "ActionItemMode_CollectibleObject_GetToolModes_ActionItemModes";
        public const string ActionItemMode_CollectibleObject_SetToolMode_ActionItemModes = "ActionItemMode_CollectibleObject_SetToolMode_ActionItemModes";
        public const string BlockMisc_BlockLiquidContainerDrink = "BlockMisc_BlockLiquidContainerDrink";
        public const string BlockMisc_MultiblockExplosion = "BlockMisc_MultiblockExplosion";
        public const string BlockMisc_MultiblockLight = "BlockMisc_MultiblockLight";
        public const string BlockMisc_MultiblockPlacedPriority = "BlockMisc_MultiblockPlacedPriority";
        public const string BlockMisc_TranslocatorRepair = "BlockMisc_TranslocatorRepair";
        public const string Boss_BossBarLayout = "Boss_BossBarLayout";
        public const string Boss_BossBarName = "Boss_BossBarName";
        public const string Boss_BossBloodPriceDamage = "Boss_BossBloodPriceDamage";
        public const string DebugDamage_EntityAgent_ReceiveDamage = "DebugDamage_EntityAgent_ReceiveDamage";
        public const string Dialogue_DialogueComponentIsConditionMet = "Dialogue_DialogueComponentIsConditionMet";
        public const string Dialogue_DlgTalkComponentColor = "Dialogue_DlgTalkComponentColor";
        public const string Dialogue_DlgTalkComponentPatch = "Dialogue_DlgTalkComponentPatch";
        public const string Dialogue_GuiDialogueDialogCompose = "Dialogue_GuiDialogueDialogCompose";
        public const string Dialogue_GuiDialogueDialogUpdateScrollbar = "Dialogue_GuiDialogueDialogUpdateScrollbar";
        public const string Dialogue_VariablesModSystemOnDialogueData = "Dialogue_VariablesModSystemOnDialogueData";
        public const string EntityInfoText_EntityAgent_GetInfoText = "EntityInfoText_EntityAgent_GetInfoText";
        public const string EntityMisc_EntityGetName = "EntityMisc_EntityGetName";
        public const string EntityMisc_EntityPlayerInteractProfile = "EntityMisc_EntityPlayerInteractProfile";
        public const string EntityMisc_NpcControl = "EntityMisc_NpcControl";
        public const string EntityMisc_NpcNameTagLocalize = "EntityMisc_NpcNameTagLocalize";
        public const string EntityPrefixAndCreatureName_Entity_GetPrefixAndCreatureName = "EntityPrefixAndCreatureName_Entity_GetPrefixAndCreatureName";
        public const string ItemMisc_DrinkItem = "ItemMisc_DrinkItem";
        public const string ItemMisc_ShieldBlock = "ItemMisc_ShieldBlock";
        public const string ItemMisc_ShieldDurability = "ItemMisc_ShieldDurability";
        public const string ItemMoveActingPlayerContext_InventoryBase_ActivateSlot = "ItemMoveActingPlayerContext_InventoryBase_ActivateSlot";
        public const string ItemMoveActingPlayerContext_ItemSlot_ActivateSlot = "ItemMoveActingPlayerContext_ItemSlot_ActivateSlot";
        public const string Item_CollectibleObject_GetHeldItemName = "Item_CollectibleObject_GetHeldItemName";
        public const string PlayerModelLib_WearablesTesselatorBot = "PlayerModelLib_WearablesTesselatorBot";
        public const string Player_EntityAgent_OnGameTick_Unified = "Player_EntityAgent_OnGameTick_Unified";
        public const string Player_EntityBehaviorHealth_OnEntityDeath_SecondChanceReset = "Player_EntityBehaviorHealth_OnEntityDeath_SecondChanceReset";
        public const string Player_EntityBehaviorHealth_OnEntityReceiveDamage_SecondChance = "Player_EntityBehaviorHealth_OnEntityReceiveDamage_SecondChance";
        public const string Player_EntityPlayer_LightHsv_Wearable = "Player_EntityPlayer_LightHsv_Wearable";
        public const string Player_PlayerNameTagTitle = "Player_PlayerNameTagTitle";
        public const string QuestItemEquipBlock_ItemSlotCharacter_CanHold = "QuestItemEquipBlock_ItemSlotCharacter_CanHold";
        public const string QuestItemEquipBlock_ItemSlotCharacter_CanTakeFrom = "QuestItemEquipBlock_ItemSlotCharacter_CanTakeFrom";
        public const string QuestItemGroundStorageBlock_CollectibleBehaviorGroundStorable_Interact = "QuestItemGroundStorageBlock_CollectibleBehaviorGroundStorable_Interact";

        /// <summary>
        /// Only switched-off keys are stored, compared ignoring case, so "boss_bossbarname" and
        /// "Boss_BossBarName" are the same key. Every read and write locks on this set itself.
        /// </summary>
        private static readonly HashSet<string> disabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Off when the module switch "RunesEnabled" is off.</summary>
        public static bool RuneSystemPatchesEnabled { get; set; } = true;

        /// <summary>Off when TransmogCoreConfig.Enabled or the module switch "TransmogEnabled" is off.</summary>
        public static bool TransmogPatchesEnabled { get; set; } = true;

        /// <summary>
        /// Takes the bool properties of a *PatchesCoreConfig as the switches of a group: property X of group G
        /// sets key "G_X".
        /// </summary>
        public static void Apply(string group, object groupConfig)
        {
            // A blank group or a null config changes nothing, leaving every earlier switch as it
            // was.
            if (string.IsNullOrWhiteSpace(group) || groupConfig == null) return;
            foreach (var prop in groupConfig.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Only readable properties of exactly type bool count. A bool? or int property is
                // skipped and leaves its key untouched.
                if (prop.PropertyType != typeof(bool) || !prop.CanRead) continue;
                // Example: group "Boss" with a property BossBarName that is false adds
                // "Boss_BossBarName" to the disabled set; true removes it again.
                Set(group + "_" + prop.Name, (bool)prop.GetValue(groupConfig));
            }
        }

        public static void Set(string key, bool enabled)
        {
            // A blank key is ignored, which matches IsEnabled reporting every blank key as
            // enabled.
            if (string.IsNullOrWhiteSpace(key)) return;
            lock (disabled)
            {
                // Adding a key already present or removing one that is absent changes nothing, so
                // repeating a call with the same value is harmless.
                if (enabled) disabled.Remove(key);
                else disabled.Add(key);
            }
        }

        public static bool IsEnabled(string key)
        {
            // Blank keys can never be in the set, so they always count as on.
            if (string.IsNullOrWhiteSpace(key)) return true;
            lock (disabled) return !disabled.Contains(key);
        }

        /// <summary>
        /// The group-named wrappers all forward to IsEnabled unchanged. They take the full key,
        /// such as Boss_BossBarName, not just the part after the group. None of them checks that
        /// the key belongs to its group.
        /// </summary>
        public static bool ActionItemModeEnabled(string key) => IsEnabled(key);
        public static bool BlockMiscEnabled(string key) => IsEnabled(key);
        public static bool BossEnabled(string key) => IsEnabled(key);
        public static bool DebugDamageEnabled(string key) => IsEnabled(key);
        public static bool DialogueEnabled(string key) => IsEnabled(key);
        public static bool EntityInfoTextEnabled(string key) => IsEnabled(key);
        public static bool EntityMiscEnabled(string key) => IsEnabled(key);
        public static bool EntityPrefixAndCreatureNameEnabled(string key) => IsEnabled(key);
        public static bool ItemEnabled(string key) => IsEnabled(key);
        public static bool ItemMiscEnabled(string key) => IsEnabled(key);
        public static bool ItemMoveActingPlayerContextEnabled(string key) => IsEnabled(key);
        public static bool PlayerEnabled(string key) => IsEnabled(key);
        public static bool PlayerModelLibEnabled(string key) => IsEnabled(key);
        public static bool QuestItemEquipBlockEnabled(string key) => IsEnabled(key);
        public static bool QuestItemGroundStorageBlockEnabled(string key) => IsEnabled(key);
    }
}
