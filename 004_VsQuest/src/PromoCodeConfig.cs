using System.Collections.Generic;

namespace VsQuest
{
    /// <summary>
    /// Configurazione per i codici promo di gioco
    /// </summary>
    public class PromoCodeConfig
    {
        /// <summary>
        /// A config without a settings block still gets the default limits, and one without codes
        /// gets an empty list rather than null.
        /// </summary>
        public List<PromoCode> codes { get; set; } = new List<PromoCode>();
        public PromoCodeSettings settings { get; set; } = new PromoCodeSettings();
    }

    public class PromoCodeSettings
    {
        /// <summary>
        /// These defaults are used when the config omits the field: 5 per minute, lockout threshold
        /// 15, lockout lasting 10 minutes.
        /// </summary>
        public int maxAttemptsPerMinute { get; set; } = 5;
        public int lockoutMinutes { get; set; } = 10;
        public int lockoutThreshold { get; set; } = 15;
        public bool caseInsensitive { get; set; } = true;
    }

    public class PromoCode
    {
        public string code { get; set; }
        /// <summary>
        /// Type defaults to "personal", maxUses to 0 and enabled to true when the config leaves
        /// them out.
        /// </summary>
        public string type { get; set; } = "personal";
        public int maxUses { get; set; } = 0;
        public List<PromoCodeReward> rewards { get; set; } = new List<PromoCodeReward>();
        public PromoCodeConditions conditions { get; set; } = new PromoCodeConditions();
        public string message { get; set; }
        public bool enabled { get; set; } = true;
    }

    public class PromoCodeReward
    {
        /// <summary>
        /// Tipo di premio: "item", "quest", "reputation"
        /// </summary>
        public string type { get; set; }
        
        /// <summary>
        /// ID stabile dell'item, preferito su itemCode.
        /// </summary>
        public string itemId { get; set; }

        /// <summary>Codice item legacy, accettato per i codici promo gia' scritti.</summary>
        public string itemCode { get; set; }
        public int amount { get; set; } = 1;

        /// <summary>
        /// Qualita' da assegnare all'item premiato: "low", "mid" o "high". Se presente prevale su applyQuality.
        /// Ignorato per item che non supportano quality.
        /// </summary>
        public string forceQuality { get; set; }

        /// <summary>
        /// Se true, tira la qualita' per ogni item - usato quando forceQuality non e' impostato.
        /// Ignorato per item che non supportano quality.
        /// </summary>
        public bool applyQuality { get; set; } = false;

        /// <summary>
        /// ID della quest da sbloccare
        /// </summary>
        public string questId { get; set; }
        
        /// <summary>
        /// ID della fazione/NPC per reputazione
        /// </summary>
        public string reputationId { get; set; }
        
        /// <summary>
        /// Tipo di reputazione: "npc", "faction"
        /// </summary>
        public string reputationType { get; set; } = "npc";
        
        /// <summary>
        /// Quantità di punti reputazione da dare
        /// </summary>
        public int reputationAmount { get; set; } = 0;
    }

    public class PromoCodeConditions
    {
        /// <summary>
        /// Dates are held as raw strings; nothing in this class checks their format.
        /// </summary>
        public string validFrom { get; set; }
        public string validUntil { get; set; }
        public List<string> requiredQuests { get; set; } = new List<string>();
        public List<PromoCodeRequiredItem> requiredItems { get; set; } = new List<PromoCodeRequiredItem>();
    }

    public class PromoCodeRequiredItem
    {
        public string code { get; set; }
        /// <summary>
        /// Defaults to 1 when the entry gives only a code.
        /// </summary>
        public int amount { get; set; } = 1;
    }
}
