/*
 * Bucket naming which Lasernet document type, subtype, language code and logo apply, plus two
 * fallback flags. Identity rests on Id alone, while ordering follows the private creation
 * timestamp.
 */
using System;

#nullable enable
namespace LanriNia.Models.RulesEngine.LabelBroker;

public class LasernetBucket : IComparable<LasernetBucket?>, IEquatable<LasernetBucket?>
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public LasernetBucket(){}
    /// <summary>
    /// Copies every field, including Id and the private CreatedDate, so the copy equals the
    /// original and sorts at the same point.
    /// </summary>
    public LasernetBucket(LasernetBucket bucket)
    {
        Id = bucket.Id;
        Name = bucket.Name;
        DocumentType = bucket.DocumentType;
        DocumentSubType = bucket.DocumentSubType;
        LasernetLanguageCode = bucket.LasernetLanguageCode;
        LogoUrl = bucket.LogoUrl;
        FallbackRule = bucket.FallbackRule;
        IgnoreFallbackRules = bucket.IgnoreFallbackRules;
        CreatedDate = bucket.CreatedDate;
    }
    public string? Name { get; set; }
    public string? DocumentType { get; set; }
    public string? DocumentSubType { get; set; }
    public string? LasernetLanguageCode { get; set; }
    public string? LogoUrl { get; set; }
    private DateTime CreatedDate { get; set; } = DateTime.Now;
    
    public bool FallbackRule { get; set; }
    public bool IgnoreFallbackRules { get; set; }
    
    public bool Equals(LasernetBucket? other)
    {
        if (other == null)
            return false;
        // Two instances with the same Id are equal even when their other fields differ.
        return Id == other.Id;
    }

    public int CompareTo(LasernetBucket? other)
    {
        // A null other sorts first; otherwise the earlier-created bucket sorts first.
        if (other == null) return 1;
        return CreatedDate.CompareTo(other.CreatedDate);
    }
}
