namespace VsQuest.Gui.Theme
{
    /// <summary>Estado visual de una card de misión.</summary>
    public enum QuestCardStatus
    {
        /// <summary>
        /// Available is the default Status for new card data.
        /// </summary>
        Available,     // misión disponible, aceptable
        Active,        // misión aceptada, en progreso
        Completed,     // misión completada
        Expired,       // tiempo límite agotado
        InProgress, ReadyToTurnIn, Cooldown, Reserved, Claimed, Ready,
        Locked         // bloqueada por misiones previas
    }

    /// <summary>
    /// Modelo de datos para una QuestCard en la UI.
    /// Desacopla el componente de renderizado de la lógica de negocio.
    /// </summary>
    public class QuestCardData
    {
        /// <summary>Id único de la misión (para callbacks).</summary>
        public string Id { get; set; }

        /// <summary>Título visible.</summary>
        public string Title { get; set; }

        /// <summary>Subtítulo / NPC que la ofrece.</summary>
        public string Subtitle { get; set; }

        /// <summary>Código del item usado como icono.</summary>
        public string IconItemCode { get; set; }

        /// <summary>Estado visual de la card.</summary>
        public QuestCardStatus Status { get; set; } = QuestCardStatus.Available;

        /// <summary>Mostrar punto de atención.</summary>
        public bool ShowAttentionDot { get; set; }

        /// <summary>Días restantes de cooldown.</summary>
        public int CooldownDaysLeft { get; set; }

        /// <summary>Si la card es un header (sección) y no una misión seleccionable.</summary>
        public bool IsHeader { get; set; }

        /// <summary>Tipo de contrato.</summary>
        public string ContractKind { get; set; }

        /// <summary>Rareza del contrato.</summary>
        public string ContractRarity { get; set; }

        /// <summary>Color de acento como hex "#rrggbb".</summary>
        public string AccentColorHex { get; set; }

        /// <summary>Color de fondo de la card como hex "#rrggbb".</summary>
        public string BackgroundColorHex { get; set; }

        /// <summary>Glifo de acento visible; puede estar vacío.</summary>
        public string KindGlyph { get; set; }

        /// <summary>Días restantes hasta expirar la misión.</summary>
        public double ExpireDaysLeft { get; set; }

        /// <summary>Valor total de la recompensa.</summary>
        public int RewardValue { get; set; }

        /// <summary>Demanda del día.</summary>
        public int Demand { get; set; }

        /// <summary>Recompensa formateada como texto.</summary>
        public string RewardText { get; set; }

        /// <summary>Texto del tooltip al hacer hover.</summary>
        public string TooltipText { get; set; }

        /// <summary>Ruta a un icono propio; vacío = usar el código de item.</summary>
        public string CustomIconPath { get; set; }

        /// <summary>UID del autor; vacío = misión propia.</summary>
        public string AuthorUid { get; set; }
    }
}
