/*
 * Value kinds numbered by position from 0, with Empty as the default. Inserting a member shifts
 * the number of every member after it.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum SystemReportValueKind
    {
        Empty,
        Text,
        Integer,
        Bytes,
        MegaHertz,
        BitsPerSecond,
        Boolean,
        DateTime,
        Date,
        Duration,
        Enum,
        EnumList,
        Version,
        Percent,
        TextList,
        Hex,
        Culture,
        TimeZone
    }
}
