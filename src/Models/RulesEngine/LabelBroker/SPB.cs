/*
 * Holds a name, a SorterControlCode and an IsDefault flag under a new Guid Id. Equals compares
 * only Id; CompareTo returns 0 for any non-null instance and 1 against null.
 */
using System;

#nullable enable
namespace LanriNia.Models.RulesEngine.LabelBroker;

public class SPB : IComparable<SPB?>, IEquatable<SPB?>
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public SPB(){}
    /// <summary>
    /// Copying keeps Id, so copy and source compare equal.
    /// </summary>
    public SPB(SPB sorterBucket)
    {
        Id = sorterBucket.Id;
        Name = sorterBucket.Name;
        SorterControlCode = sorterBucket.SorterControlCode;
        IsDefault = sorterBucket.IsDefault;
    }
    public string? Name { get; set; }
    public string? SorterControlCode {get;set;}
    public bool IsDefault { get; set; }
    
    public bool Equals(SPB? other)
    {
        if (other == null)
            return false;
        return Id == other.Id;
    }

    public int CompareTo(SPB? other)
    {
        if (other == null) return 1;
        return 0;
    }
}
