/*
 * Order type definition whose equality is by Id alone. Its ordering sorts by SortOrder, then by
 * name and order type ignoring case, and finally by Id.
 */
using System.Text.Json.Serialization;

namespace LanriNia.Models.ApportPrio
{
    public sealed class ApportOrderTypeDefinition:IComparable<ApportOrderTypeDefinition>, IEquatable<ApportOrderTypeDefinition>
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string OrderType { get; set; } = string.Empty;
        public string Environment { get; set; } = "CC";
        public string Description { get; set; } = string.Empty;        
        
        public int? CatalogType { get; set; }
        public int SortOrder { get; set; } = 0;
        public bool IsSystem { get; set; } = false;
        public bool IsFallback { get; set; } = false;

        /// <summary>
        /// Two definitions with the same Id are equal even when every other property differs.
        /// </summary>
        public bool Equals(ApportOrderTypeDefinition? other)
        {
            return other is not null && Id == other.Id;
        }
        public int CompareTo(ApportOrderTypeDefinition? other)
        {
            if (other is null) return 1;

            // Primary rule
            int bySortOrder = SortOrder.CompareTo(other.SortOrder);
            // Lower SortOrder comes first, so 1 sorts before 5 whatever the names.
            if (bySortOrder != 0)
                return bySortOrder;

            // Optional tie-breakers
            int byName = string.Compare(Name, other.Name, StringComparison.OrdinalIgnoreCase);
            // With equal SortOrder, "alpha" and "Alpha" tie here and fall through to OrderType.
            if (byName != 0)
                return byName;

            int byOrderType = string.Compare(OrderType, other.OrderType, StringComparison.OrdinalIgnoreCase);
            if (byOrderType != 0)
                return byOrderType;

            // The Id comparison makes the order total: two definitions compare as equal only when
            // their Ids match.
            return Id.CompareTo(other.Id);
        }
        /// <summary>
        /// Shows "Name (OrderType)", or just OrderType when Name is blank.
        /// </summary>
        public override string ToString() => string.IsNullOrWhiteSpace(Name) ? OrderType : $"{Name} ({OrderType})";

        // Convenience operators
        public static bool operator >(ApportOrderTypeDefinition left, ApportOrderTypeDefinition right) => left.CompareTo(right) > 0;
        /// <summary>
        /// The operators call CompareTo on the left operand, so left must not be null; a null right
        /// operand sorts below any instance.
        /// </summary>
        public static bool operator <(ApportOrderTypeDefinition left, ApportOrderTypeDefinition right) => left.CompareTo(right) < 0;
        public static bool operator >=(ApportOrderTypeDefinition left, ApportOrderTypeDefinition right) => left.CompareTo(right) >= 0;
        public static bool operator <=(ApportOrderTypeDefinition left, ApportOrderTypeDefinition right) => left.CompareTo(right) <= 0;
    }
}
