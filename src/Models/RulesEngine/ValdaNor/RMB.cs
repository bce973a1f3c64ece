/*
 * Holds a name, ReturnMarketCode and CurrencyCode under an Id set to a new Guid per instance.
 * Equals matches on Id only, while CompareTo returns 0 for any non-null instance and 1 against
 * null.
 */
using System;

#nullable enable
namespace LanriNia.Models.RulesEngine.ValdaNor;

public class RMB : IComparable<RMB?>, IEquatable<RMB?>
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public RMB(){}
    /// <summary>
    /// Copies Id too, keeping the copy equal to its source.
    /// </summary>
    public RMB(RMB returnMarketBucket)
    {
        Id = returnMarketBucket.Id;
        Name = returnMarketBucket.Name;
        ReturnMarketCode = returnMarketBucket.ReturnMarketCode;
        CurrencyCode = returnMarketBucket.CurrencyCode;
    }
    public string? Name { get; set; }
    public string? ReturnMarketCode { get; set; }
    public string? CurrencyCode { get; set; }

    public bool Equals(RMB? other)
    {
        if (other == null)
            return false;
        return Id == other.Id;
    }

    public int CompareTo(RMB? other)
    {
        if (other == null) return 1;
        return 0;
    }
}
