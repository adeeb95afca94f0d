/*
 * Describes one ability as data: display, cooldown and charge timing, cast, duration, targeting,
 * costs, conditions and effects. FromJson overlays JSON onto the current values, and each missing
 * scalar key keeps its existing value. Defaults from the initializers or from a previous load
 * therefore survive. A list is replaced only when its key is present, and Effects is not touched
 * by FromJson.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Vintagestory.API.Datastructures;

namespace VsQuest
{
    public class AbilityDef
    {
        public string Id { get; set; }

        public string AbilityCode { get; set; }

        public string NameLangKey { get; set; }

        public string DescriptionLangKey { get; set; }

        public string IconSymbol { get; set; } = "⚔";

        public string ColorHex { get; set; } = "#F59E0B";

        public string CooldownColorHex { get; set; } = "#9CA3AF";

        /// <summary>
        /// AbilityBase turns this into milliseconds after Execute, and zero or less means no
        /// cooldown.
        /// </summary>
        public float CooldownSeconds { get; set; }

        /// <summary>
        /// A value above zero switches AbilityBase from cooldown gating to charge gating, with one
        /// charge spent per Execute.
        /// </summary>
        public int MaxCharges { get; set; }

        public int InitialCharges { get; set; }

        public float ChargeCooldownSeconds { get; set; }

        public float CastTimeSeconds { get; set; }

        public string CastSound { get; set; }

        public string CastAnimation { get; set; }

        public string ReleaseAnimation { get; set; }

        /// <summary>
        /// A value above zero marks the state active for that long, and OnTick does work only while
        /// the state is active.
        /// </summary>
        public float DurationSeconds { get; set; }

        public float TickIntervalSeconds { get; set; }

        public List<AbilityTrigger> Triggers { get; set; } = new List<AbilityTrigger>();

        public float Range { get; set; }

        public float MinRange { get; set; }

        public float Angle { get; set; } = 90f;

        public float HealthThresholdRel { get; set; } = 1f;

        public AbilityTargeting Targeting { get; set; } = AbilityTargeting.Self;

        public List<AbilityTargetKind> ValidTargets { get; set; } = new List<AbilityTargetKind>();

        /// <summary>
        /// Player sources must have at least this much saturation, scaled by the context's
        /// HungerCostMultiplier, and the same amount is consumed on Execute.
        /// </summary>
        public float HungerCost { get; set; }

        public string RequiredItemCode { get; set; }

        public string RequiredItemAttributeKey { get; set; }

        public int StackThreshold { get; set; }

        public List<AbilityCondition> Conditions { get; set; } = new List<AbilityCondition>();

        /// <summary>
        /// AbilityBase runs these in list order and skips null entries.
        /// </summary>
        public List<AbilityEffect> Effects { get; set; } = new List<AbilityEffect>();

        public float Chance { get; set; } = 1f;

        public bool Interruptible { get; set; } = true;

        public bool AllowMoveDuringCast { get; set; } = true;

        public int Priority { get; set; }

        /// <summary>
        /// Newtonsoft skips this during serialization, and FromJson does not set it either.
        /// </summary>
        [JsonIgnore]
        public bool Replace { get; set; }

        public bool ShowInHud { get; set; }

        public bool HudPersistent { get; set; }

        public int HudUpdateIntervalMs { get; set; } = 0;

        /// <summary>
        /// A linear scan, so duplicate triggers in the list do no harm.
        /// </summary>
        public bool HasTrigger(AbilityTrigger trigger)
        {
            for (var i = 0; i < Triggers.Count; i++)
            {
                if (Triggers[i] == trigger)
                {
                    return true;
                }
            }

            return false;
        }

        public virtual void FromJson(JsonObject json)
        {
            if (json == null)
            {
                return;
            }

            Id = json["id"].AsString(Id);
            AbilityCode = json["abilityCode"].AsString(AbilityCode);
            NameLangKey = json["nameLangKey"].AsString(NameLangKey);
            DescriptionLangKey = json["descriptionLangKey"].AsString(DescriptionLangKey);
            IconSymbol = json["iconSymbol"].AsString(IconSymbol);
            ColorHex = json["colorHex"].AsString(ColorHex);
            CooldownColorHex = json["cooldownColorHex"].AsString(CooldownColorHex);
            CooldownSeconds = json["cooldownSeconds"].AsFloat(CooldownSeconds);
            MaxCharges = json["maxCharges"].AsInt(MaxCharges);
            InitialCharges = json["initialCharges"].AsInt(InitialCharges);
            ChargeCooldownSeconds = json["chargeCooldownSeconds"].AsFloat(ChargeCooldownSeconds);
            CastTimeSeconds = json["castTimeSeconds"].AsFloat(CastTimeSeconds);
            CastSound = json["castSound"].AsString(CastSound);
            CastAnimation = json["castAnimation"].AsString(CastAnimation);
            ReleaseAnimation = json["releaseAnimation"].AsString(ReleaseAnimation);
            DurationSeconds = json["durationSeconds"].AsFloat(DurationSeconds);
            TickIntervalSeconds = json["tickIntervalSeconds"].AsFloat(TickIntervalSeconds);
            Range = json["range"].AsFloat(Range);
            MinRange = json["minRange"].AsFloat(MinRange);
            Angle = json["angle"].AsFloat(Angle);
            HealthThresholdRel = json["healthThresholdRel"].AsFloat(HealthThresholdRel);
            // Read as an integer and cast straight to the enum, so an integer with no named value
            // passes through unchecked.
            Targeting = (AbilityTargeting)json["targeting"].AsInt((int)Targeting);
            RequiredItemCode = json["requiredItemCode"].AsString(RequiredItemCode);
            RequiredItemAttributeKey = json["requiredItemAttributeKey"].AsString(RequiredItemAttributeKey);
            StackThreshold = json["stackThreshold"].AsInt(StackThreshold);
            Chance = json["chance"].AsFloat(Chance);
            Interruptible = json["interruptible"].AsBool(Interruptible);
            AllowMoveDuringCast = json["allowMoveDuringCast"].AsBool(AllowMoveDuringCast);
            Priority = json["priority"].AsInt(Priority);
            ShowInHud = json["showInHud"].AsBool(ShowInHud);
            HudPersistent = json["hudPersistent"].AsBool(HudPersistent);
            HudUpdateIntervalMs = json["hudUpdateIntervalMs"].AsInt(HudUpdateIntervalMs);
            HungerCost = json["hungerCost"].AsFloat(HungerCost);

            // Names are parsed case-insensitively and unknown names are dropped, so
            // ["onuse","bogus"] gives [OnUse]. A present but empty array clears the list.
            var triggerStrings = json["triggers"].AsArray<string>(null, "game");
            if (triggerStrings != null)
            {
                Triggers.Clear();
                foreach (var candidate in triggerStrings)
                {
                    if (Enum.TryParse(candidate, true, out AbilityTrigger parsed))
                    {
                        Triggers.Add(parsed);
                    }
                }
            }

            var kindStrings = json["validTargets"].AsArray<string>(null, "game");
            if (kindStrings != null)
            {
                ValidTargets.Clear();
                foreach (var candidate in kindStrings)
                {
                    if (Enum.TryParse(candidate, true, out AbilityTargetKind parsed))
                    {
                        ValidTargets.Add(parsed);
                    }
                }
            }

            // Null entries and conditions without a type are skipped, while the others keep their
            // JSON order.
            var condObjects = json["conditions"].AsArray<JsonObject>(null, "game");
            if (condObjects != null)
            {
                Conditions.Clear();
                foreach (var condJson in condObjects)
                {
                    if (condJson == null)
                    {
                        continue;
                    }
                    var condition = new AbilityCondition();
                    condition.FromJson(condJson);
                    if (!string.IsNullOrWhiteSpace(condition.Type))
                    {
                        Conditions.Add(condition);
                    }
                }
            }
        }
    }
}
