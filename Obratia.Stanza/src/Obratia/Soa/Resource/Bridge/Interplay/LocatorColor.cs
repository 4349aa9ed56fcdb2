/*
 * Eight locator colors; Red is 0, and the values follow declaration order.
 */
namespace Obratia.Soa.Resource.Bridge.Interplay
{
    public enum LocatorColor
    {
        Red,

        Green,

        Blue,

        Magenta,

        Cyan,

        Yellow,

        White,

        Black
    }
}
