/*
 * Declares hooks an implementer gets on socket connect and disconnect.
 */
namespace TorraNix.MibeBex
{
    public interface SocketOnConnectionChanged
    {
        void onDisconnect();
        void onConnect();
    }
}
