/*
 * Contract for a tree child that reports its kind as a childTypes value.
 */
namespace Caltafen
{
    public interface IChild
    {
        childTypes Type { get; }
    }
}
