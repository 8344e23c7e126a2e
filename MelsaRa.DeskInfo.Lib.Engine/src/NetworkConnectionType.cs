/*
 * Connection kinds without explicit numbers, so WiFi is 0 and the default, and Ethernet is 1.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum NetworkConnectionType
    {
        WiFi,
        Ethernet
    }
}
