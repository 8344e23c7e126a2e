/*
 * Lists three start menu orderings; CppParity is the enum's default zero value.
 */
namespace MelsaRa.ValnoLio.Desktop.StartMenu;

public enum StartMenuOrdering
{
    CppParity,
    OrderThenName,
    FoldersThenName,
}
