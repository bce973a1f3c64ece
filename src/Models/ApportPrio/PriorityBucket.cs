/*
 * Priority bucket that is equal by Id and ordered by its Prio number, lowest first.
 */
using System.Text.Json.Serialization;

namespace LanriNia.Models.ApportPrio
{
    public class PriorityBucket : IComparable<PriorityBucket>, IEquatable<PriorityBucket>
    {
        public bool Equals(PriorityBucket? other)
        {
            if (other == null) return false;
            return this.Id == other.Id;
        }

        public int CompareTo(PriorityBucket? other)
        {
            if (other == null) return 1;
            // A bucket with Prio 1 is less than one with Prio 5. New buckets default to 99 and so
            // sort after any lower value. A null other sorts below any instance.
            return this.Prio.CompareTo(other.Prio);
        }

        /// <summary>
        /// Operators call CompareTo on operand1, which must not be null. == is not overloaded, so
        /// it compares references while Equals compares Id.
        /// </summary>
        public static bool operator >(PriorityBucket operand1, PriorityBucket operand2)
        {
            return operand1.CompareTo(operand2) > 0;
        }
        public static bool operator <(PriorityBucket operand1, PriorityBucket operand2)
        {
            return operand1.CompareTo(operand2) < 0;
        }
        public static bool operator >=(PriorityBucket operand1, PriorityBucket operand2)
        {
            return operand1.CompareTo(operand2) >= 0;
        }
        public static bool operator <=(PriorityBucket operand1, PriorityBucket operand2)
        {
            return operand1.CompareTo(operand2) <= 0;
        }
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public int Prio { get; set; } = 99;
        public string Environment { get; set; } = "CC";
        public string NoteForCustomerSupport { get; set; } = string.Empty;
    }
}
