/*
 * Declares a single hook that takes a received socket message string.
 */
namespace TorraNix.MibeBex
{
    public interface SocketReceiver
    {
        void onReceive(string message);
    }
}
