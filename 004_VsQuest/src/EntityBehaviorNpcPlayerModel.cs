/*
 * Makes an NPC entity render and sound like a player from JSON settings. Each setting is read from
 * the behavior's attributes first, then from the entity type's attributes. Initialize stores both
 * attribute sources and writes model, size, skin parts and voice into watched attributes so they
 * reach clients. AfterInitialized runs later and uses the stored sources. It attaches the
 * wearables renderer through the seraph inventory and sets hand items on every side. On the server
 * only, it builds a wearables tree from an outfit map.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Common;
using ArcanumLib.Data;
using Newtonsoft.Json.Linq;
using VsQuest.Harmony.PlayerModelLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace VsQuest
{
    public class EntityBehaviorNpcPlayerModel : EntityBehavior
    {
        /// <summary>
        /// Set in Initialize and read later by AfterInitialized and SetHandItems, so both are null
        /// until Initialize has run.
        /// </summary>
        private JsonObject behaviorAttributes;
        private EntityProperties entityProperties;

        public EntityBehaviorNpcPlayerModel(Entity entity) : base(entity)
        {
        }

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            behaviorAttributes = attributes;
            entityProperties = properties;
            base.Initialize(properties, attributes);

            string model = ReadString(attributes, properties.Attributes, "playerModel");
            // Without a player model, size, skin and voice are all skipped, but hand items and
            // outfit still apply in AfterInitialized.
            if (string.IsNullOrWhiteSpace(model)) return;

            entity.SetAndMarkDirty("skinModel", model);

            float modelSize;
            // A present value that reads as zero or negative, including a non-numeric one that
            // AsFloat turns into 0, leaves entitySize unchanged.
            if (TryReadFloat(attributes, properties.Attributes, "playerModelSize", out modelSize) && modelSize > 0)
            {
                entity.SetAndMarkDirty("entitySize", modelSize);
            }

            // A skin list on the behavior fully replaces the entity type's list; the two are not
            // merged.
            JsonObject skin = attributes["playerModelSkin"];
            if (!skin.Exists && properties.Attributes != null)
            {
                skin = properties.Attributes["playerModelSkin"];
            }

            if (skin.Exists)
            {
                // Existing applied parts are kept, and a part with the same code is overwritten;
                // for example {code:"hair", variant:"short"} sets appliedParts["hair"] to "short".
                // Entries missing either code or variant are ignored.
                ITreeAttribute skinConfig = entity.WatchedAttributes.GetTreeAttribute("skinConfig") ?? new TreeAttribute();
                ITreeAttribute applied = skinConfig.GetTreeAttribute("appliedParts") ?? new TreeAttribute();

                foreach (JsonObject part in skin)
                {
                    string partCode = part["code"].AsString(null);
                    if (string.IsNullOrWhiteSpace(partCode)) continue;

                    string variantCode = part["variant"].AsString(null);
                    if (string.IsNullOrWhiteSpace(variantCode)) continue;

                    applied[partCode] = new StringAttribute(variantCode);
                }

                // The tree is written back and its path marked dirty so the change is sent to
                // clients.
                skinConfig["appliedParts"] = applied;
                ((TreeAttribute)entity.WatchedAttributes)["skinConfig"] = skinConfig;
                entity.WatchedAttributes.MarkPathDirty("skinConfig");
            }

            string voiceType = ReadString(attributes, properties.Attributes, "voiceType");
            if (!string.IsNullOrWhiteSpace(voiceType))
            {
                entity.SetAndMarkDirty("voicetype", voiceType);
            }

            string voicePitch = ReadString(attributes, properties.Attributes, "voicePitch");
            if (!string.IsNullOrWhiteSpace(voicePitch))
            {
                entity.SetAndMarkDirty("voicepitch", voicePitch);
            }
        }

        public override void AfterInitialized(bool onFirstSpawn)
        {
            base.AfterInitialized(onFirstSpawn);

            // Falls back to World.Api when entity.Api is null; if neither exists, the entity
            // counts as not server and no outfit is applied.
            bool isServer = (entity.Api ?? entity.World?.Api)?.IsServer() ?? false;

            var container = entity.GetBehavior<EntityBehaviorSeraphInventory>();
            if (container == null)
            {
                QuestLog.Warning("system/errors", "[vsquest] EntityBehaviorNpcPlayerModel: no seraphinventory found on {0}; cannot attach WearablesTesselator.", entity.Code);
            }
            else
            {
                EntitySidedProperties sidedProperties = entity.SidedProperties;
                if (sidedProperties != null)
                {
                    // The behaviors list is replaced by a new copy before the attach call, so any
                    // change made during that call lands in the new list and not in the previous
                    // instance.
                    sidedProperties.Behaviors = new System.Collections.Generic.List<EntityBehavior>(sidedProperties.Behaviors);
                }

                // The attach call's result decides whether clothing is hidden.
                container.hideClothing = WearablesTesselatorBotPatch.TryAttachWearablesTesselator(entity);
            }

            // Hand items are set before the server check, so they apply on client and server
            // alike.
            SetHandItems();

            if (!isServer) return;

            JsonObject outfit = behaviorAttributes["outfit"];
            if (!outfit.Exists && entityProperties?.Attributes != null)
            {
                outfit = entityProperties.Attributes["outfit"];
            }
            // outfitByType is consulted only when no direct outfit exists. Its keys are wildcard
            // patterns in the entity's own domain, and the first match in JSON order wins; for
            // example a key "villager-*" matches an entity coded "villager-male".
            if (!outfit.Exists)
            {
                JsonObject outfitByType = behaviorAttributes["outfitByType"];
                if (outfitByType.Exists && outfitByType.Token is JObject map && entity.Code != null)
                {
                    foreach (var pair in map)
                    {
                        if (WildcardUtil.Match(new AssetLocation(entity.Code.Domain, pair.Key), entity.Code))
                        {
                            outfit = new JsonObject(pair.Value);
                            break;
                        }
                    }
                }
            }

            if (!outfit.Exists) return;
            try
            {
                TreeAttribute wearables = new TreeAttribute();
                TreeAttribute slots = new TreeAttribute();
                // The outfit map is read by slot index "0" to "18"; keys outside that range are
                // ignored.
                wearables.SetInt("qslots", 19);
                for (int slotIndex = 0; slotIndex < 19; slotIndex++)
                {
                    string code = outfit[slotIndex.ToString()].AsString(null);
                    if (string.IsNullOrWhiteSpace(code)) continue;

                    // An unknown or non-attachable item is logged and its slot stays empty, while
                    // the other slots are still filled.
                    Item item = entity.Api?.World?.GetItem(new AssetLocation(code));
                    if (item == null)
                    {
                        QuestLog.Warning("system/errors", "[vsquest] Outfit item not found for slot {0}: {1}", slotIndex, code);
                        continue;
                    }

                    ItemStack wearableStack = new ItemStack(item, 1);
                    var attachable = IAttachableToEntity.FromCollectible(item);
                    if (attachable == null || !attachable.IsAttachable(entity, wearableStack))
                    {
                        QuestLog.Warning("system/errors", "[vsquest] Outfit item not attachable to this entity for slot {0}: {1}", slotIndex, code);
                        continue;
                    }

                    slots.SetItemstack(slotIndex.ToString(), wearableStack);
                }

                wearables["slots"] = slots;
                // With a seraph inventory the tree is stored under that inventory's class name;
                // without one it goes under "wearablesInv".
                string invPath = container?.InventoryClassName ?? "wearablesInv";
                ((TreeAttribute)entity.WatchedAttributes)[invPath] = wearables;
                entity.WatchedAttributes.MarkPathDirty(invPath);

                // With a container the same contents are also stored under "wearablesInv". A clone
                // is used so the two keys do not share one tree instance.
                if (container != null)
                {
                    ((TreeAttribute)entity.WatchedAttributes)["wearablesInv"] = wearables.Clone();
                    entity.WatchedAttributes.MarkPathDirty("wearablesInv");
                }
            }
            catch (Exception ex)
            {
                QuestLog.Error("system/errors", "[vsquest] Failed to apply NPC outfit for entity {0}", entity.Code, ex);
            }
        }

        public override string PropertyName() => "brinevan:npcplayermodel";

        /// <summary>
        /// Blank strings count as missing, so lookup falls through. Example: a behavior voiceType
        /// of "" with an entity-type voiceType set returns the entity-type value.
        /// </summary>
        private static string ReadString(JsonObject behaviorAttrs, JsonObject entityAttrs, string key)
        {
            var v = behaviorAttrs[key];
            if (v.Exists)
            {
                string s = v.AsString(null);
                if (!string.IsNullOrWhiteSpace(s)) return s;
            }
            if (entityAttrs != null)
            {
                var v2 = entityAttrs[key];
                if (v2.Exists)
                {
                    string s = v2.AsString(null);
                    if (!string.IsNullOrWhiteSpace(s)) return s;
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike ReadString, presence alone counts. A present but non-numeric behavior value
        /// returns true with 0 and does not fall through to the entity attributes.
        /// </summary>
        private static bool TryReadFloat(JsonObject behaviorAttrs, JsonObject entityAttrs, string key, out float value)
        {
            var v = behaviorAttrs[key];
            if (v.Exists) { value = v.AsFloat(0f); return true; }
            if (entityAttrs != null)
            {
                var v2 = entityAttrs[key];
                if (v2.Exists) { value = v2.AsFloat(0f); return true; }
            }
            value = 0;
            return false;
        }

        private void SetHandItems()
        {
            // Only non-player agents get hand items; players keep their own hand slots.
            if (!(entity is EntityAgent agent) || entity is EntityPlayer) return;

            string rightHandCode = ReadString(behaviorAttributes, entityProperties?.Attributes, "rightHandItem");
            string leftHandCode = ReadString(behaviorAttributes, entityProperties?.Attributes, "leftHandItem");

            SetHandItem(agent, rightHandCode, right: true);
            SetHandItem(agent, leftHandCode, right: false);
        }

        private void SetHandItem(EntityAgent agent, string code, bool right)
        {
            if (string.IsNullOrWhiteSpace(code)) return;

            Item item = entity.Api?.World?.GetItem(new AssetLocation(code));
            if (item == null)
            {
                QuestLog.Warning("system/errors", "[vsquest] Hand item not found for {0}: {1}", right ? "right hand" : "left hand", code);
                return;
            }

            ItemStack stack = new ItemStack(item, 1);
            // The stack lives in a standalone slot that replaces the agent's hand slot rather than
            // filling the existing one.
            var slot = new DummySlot(stack);
            if (right) agent.RightHandItemSlot = slot; else agent.LeftHandItemSlot = slot;
        }
    }
}
