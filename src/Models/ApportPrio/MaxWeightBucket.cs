/*
 * Weight-limit bucket that is equal by Id and ordered by creation time, with a default maximum
 * weight of 99 and environment "CC".
 */
using System.Text.Json.Serialization;

namespace LanriNia.Models.ApportPrio
{
    public class MaxWeightBucket : IComparable<MaxWeightBucket>, IEquatable<MaxWeightBucket>
    {
        public bool Equals(MaxWeightBucket? other)
        {
            if (other == null) return false;
            return this.Id == other.Id;
        }

        public int CompareTo(MaxWeightBucket? other)
        {
            if (other == null) return 1;
            // Older buckets sort first; a null other sorts below any instance.
            return this.Created.CompareTo(other.Created);
        }

        /// <summary>
        /// Operators call CompareTo on operand1, which must not be null. == is not overloaded, so
        /// it compares references while Equals compares Id.
        /// </summary>
        public static bool operator >(MaxWeightBucket operand1, MaxWeightBucket operand2)
        {
            return operand1.CompareTo(operand2) > 0;
        }
        public static bool operator <(MaxWeightBucket operand1, MaxWeightBucket operand2)
        {
            return operand1.CompareTo(operand2) < 0;
        }
        public static bool operator >=(MaxWeightBucket operand1, MaxWeightBucket operand2)
        {
            return operand1.CompareTo(operand2) >= 0;
        }
        public static bool operator <=(MaxWeightBucket operand1, MaxWeightBucket operand2)
        {
            return operand1.CompareTo(operand2) <= 0;
        }

        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Taken from the local clock when the object is constructed; it is the only sort key.
        /// </summary>
        public DateTime Created { get; set; } = DateTime.Now;
        public int MaxWeight { get; set; } = 99;
        public string Environment { get; set; } = "CC";
    }
}
