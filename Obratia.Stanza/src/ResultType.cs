/*
 * Outcome kinds; Success is 0, so an unset value reads Success.
 */
namespace Obratia.Stanza
{
    public enum ResultType
    {
        Success,

        Failure,

        Forbidden,

        NotFound,

        InvalidCommand
    }
}
