/*
 * Memory packaging kinds as fixed numbers 0 to 23 with no gaps, so a numeric form-factor code
 * casts straight to a member. Anything above 23 gives an unnamed value.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum MemoryFormFactor
    {
        Unknown = 0,
        Other = 1,
        Sip = 2,
        Dip = 3,
        Zip = 4,
        Soj = 5,
        Proprietary = 6,
        Simm = 7,
        Dimm = 8,
        Tsop = 9,
        Pga = 10,
        Rimm = 11,
        Sodimm = 12,
        Srimm = 13,
        Smd = 14,
        Ssmp = 15,
        Qfp = 16,
        Tqfp = 17,
        Soic = 18,
        Lcc = 19,
        Plcc = 20,
        Bga = 21,
        Fpbga = 22,
        Lga = 23,
    }
}
