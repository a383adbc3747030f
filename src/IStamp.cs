/*
 * Declares an empty generic interface, which has no members to implement.
 */
namespace Norvilin.Robobase
{
    public interface IStamp<T>
    {
    }
}
