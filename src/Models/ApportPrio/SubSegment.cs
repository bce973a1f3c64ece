/*
 * Sub-segment codes whose integer values equal the number at the start of each Description, so a
 * numeric code can be cast straight to its member. Values begin at 9 and skip 26, 28 and 30 to 39,
 * so casting any of those numbers gives a value with no member name.
 */
using System.ComponentModel;

namespace LanriNia.Models.ApportPrio;

public enum SubSegment
{
    /// <summary>
    /// The lowest member is 9, so default(SubSegment) is 0, which matches no member and has no
    /// Description.
    /// </summary>
    [Description("09 : New B2G Customers")]
    NEWB2GCUSTOMERS = 9,
    [Description("10 : 24 hrs care facility adults and elderly")]
    TWENTYFOURHRSCAREFACILITYADULTSANDELDERLY = 10,
    [Description("11 : Activity centre adults and elderly")]
    ACTIVITYCENTREADULTSANDELDERLY = 11,
    [Description("12 : Leasure facility children 0-5th grade")]
    LEASUREFACILITYCHILDREN0TO5THGRADE = 12,
    [Description("13 : Leasure facility for young people")]
    LEASUREFACILITYFORYOUNGPEOPLE = 13,
    [Description("14 : Public daycare facility children")]
    PUBLICDAYCAREFACILITYCHILDREN = 14,
    [Description("15 : Private daycare facility children")]
    PRIVATEDAYCAREFACILITYCHILDREN = 15,
    [Description("16 : Daycare")]
    DAYCARE = 16,
    [Description("17 : Public school 0-10th grade")]
    PUBLICSCHOOL0TO10THGRADE = 17,
    [Description("18 : Private school 0-10th grade")]
    PRIVATESCHOOL0TO10THGRADE = 18,
    [Description("19 : High school")]
    HIGHSCHOOL = 19,
    [Description("20 : Higher education")]
    HIGHEREDUCATION = 20,
    [Description("21 : Various public")]
    VARIOUSPUBLIC = 21,
    [Description("22 : Church, clerical club, parish etc")]
    CHURCHCLERICALCLUBPARISHETC = 22,
    [Description("23 : Scouts, 4H, FDF etc")]
    SCOUTS4HFDFETC = 23,
    [Description("24 : Museum, library, dental care, music")]
    MUSEUMLIBRARYDENTALCAREMUSIC = 24,
    [Description("25 : Hospitals")]
    HOSPITALS = 25,
    /// <summary>
    /// 26 is skipped before this member and 28 after it, so Enum.IsDefined returns false for both
    /// codes.
    /// </summary>
    [Description("27 : Associations")]
    ASSOCIATIONS = 27,
    [Description("29 : Invoice Accounts")]
    INVOICEACCOUNTS = 29,
    [Description("40 : Retailer")]
    RETAILER = 40,
    [Description("41 : Retailer centralized")]
    RETAILERCENTRALIZED = 41,
    [Description("42 : Retailer decentralized")]
    RETAILERDECENTRALIZED = 42,
    [Description("43 : School supplier")]
    SCHOOLSUPPLIER = 43,
    [Description("44 : Distributor to B2B")]
    DISTRIBUTORTOB2B = 44,
    [Description("45 : Market places")]
    MARKETPLACES = 45,
    [Description("46 : Not reselling")]
    NOTRESELLING = 46,
    [Description("47 : New Customers")]
    NEWCUSTOMERS = 47,
    /// <summary>
    /// Unknown takes 48, one past the highest coded member, and its Description has no numeric
    /// prefix.
    /// </summary>
    [Description("Unknown")]
    Unknown = 48
}
