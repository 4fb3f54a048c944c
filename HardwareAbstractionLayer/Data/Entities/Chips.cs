/*
 * Entity classes for chips and the wafer, fabrication round, carrier, design and status each one
 * refers to through a nullable id paired with a navigation property; Wafer, ChipCarrier and Chip
 * are marked IScannable.
 */
#nullable disable
namespace PortalWebServer.Api.Data.Entities
{
    /// <summary>
    /// Marks the entities an operator can pick by scanning their id.
    /// </summary>
    public interface IScannable
    {
    }

    public class FabricationRound
    {
        public int FabricationRoundId { get; set; }
        public string Name { get; set; }
    }

    public class Wafer : IScannable
    {
        public int WaferId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Null when the wafer has no fabrication round recorded.
        /// </summary>
        public int? FabricationRoundId { get; set; }
        public FabricationRound FabricationRound { get; set; }
    }

    public class ChipCarrier : IScannable
    {
        public int ChipCarrierId { get; set; }
        public string Name { get; set; }
    }

    public class ChipDesign
    {
        public int ChipDesignId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Starts as an empty list, not null, so links can be added to a new design straight away.
        /// </summary>
        public ICollection<ChipDesignFileStorage> ChipDesignFileStorage { get; set; } = new List<ChipDesignFileStorage>();
    }

    public class ChipStatusType
    {
        public int ChipStatusTypeId { get; set; }
        public string Type { get; set; }
    }

    public class Chip : IScannable
    {
        public int ChipId { get; set; }
        public string Name { get; set; }
        public int? ChipDesignId { get; set; }
        public ChipDesign ChipDesign { get; set; }
        public int? WaferId { get; set; }
        public Wafer Wafer { get; set; }
        public int? ChipCarrierId { get; set; }
        public ChipCarrier ChipCarrier { get; set; }
        /// <summary>
        /// Nullable like ChipCarrierId, so a chip can be stored without a carrier or a slot on it.
        /// </summary>
        public int? ChipCarrierPosition { get; set; }
        public int? ChipStatusTypeId { get; set; }
        public ChipStatusType ChipStatusType { get; set; }
    }
}
