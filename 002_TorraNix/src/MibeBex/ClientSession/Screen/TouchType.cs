/*
 * Lists the three touch event kinds: down, up and move.
 */
namespace TorraNix.MibeBex.ClientSession.Screen
{
    public enum TouchType
    {
        down,
        up,
        move
    }
}
