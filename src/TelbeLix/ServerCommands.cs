/*
 * Enumerates eight server command kinds, numbered from zero in declaration order.
 */
namespace TelbeLix
{
    enum ServerCommands
    {
        Grab,
        Heartbeat,
        Release,
        ServerInfo,
        GetFile,
        ListClients,
        SetCount,
        Test
    }

}
