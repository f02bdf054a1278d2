/*
 * Kinds of child a tree node can hold: text, element node or CData.
 */
namespace Caltafen
{
    public enum childTypes { Text, Node, CData }
}
