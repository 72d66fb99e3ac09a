
/*
 * Reads a peer's host name from its RPC socket.
 */
namespace LanleRel.ProtectSpawnerFarms.Common.Networking
{
    internal static class ZRpcExtensions
    {
        internal static string GetPeerHostName(this ZRpc rpc) => rpc.GetSocket().GetHostName();
    }
}
