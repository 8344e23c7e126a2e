namespace MelsaRa.DiskCommander.LibEngine.Configuration;

/// <summary>
/// Lowercase member names, so the text form of each value is lowercase.
/// </summary>
public enum TreeSortCriterionEnum
{
    name,
    size,
    modified,

    // The same values under the names the tree code uses; the XML keeps the lowercase ones.
    [System.Xml.Serialization.XmlIgnore] Name = name,
    [System.Xml.Serialization.XmlIgnore] Size = size,
    [System.Xml.Serialization.XmlIgnore] Modified = modified,
    [System.Xml.Serialization.XmlIgnore] ModifiedDate = modified,
}
