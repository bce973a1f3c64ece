/*
 * Holds a name, a CalculatedSortingCode and an IsDefault flag under a new Guid Id. Equals compares
 * only Id; CompareTo treats every non-null instance as equal and ranks null below.
 */
using System;

#nullable enable
namespace LanriNia.Models.RulesEngine.LabelBroker;

public class SCB : IComparable<SCB?>, IEquatable<SCB?>
{
    public Guid Id { get; set; } = Guid.NewGuid();
    
    public SCB(){}
    /// <summary>
    /// The copy keeps the source Id, so it stays equal to the original.
    /// </summary>
    public SCB(SCB sorterBucket)
    {
        Id = sorterBucket.Id;
        Name = sorterBucket.Name;
        CalculatedSortingCode = sorterBucket.CalculatedSortingCode;
        IsDefault = sorterBucket.IsDefault;
    }
    
    public string? Name { get; set; }
    public string? CalculatedSortingCode { get; set; }
    
    public bool IsDefault { get; set; }

    public bool Equals(SCB? other)
    {
        if (other == null)
            return false;
        return Id == other.Id;
    }

    public int CompareTo(SCB? other)
    {
        if (other == null) return 1;
        return 0;
    }
}
