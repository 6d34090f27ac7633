/*
 * The two directions in which an ordering can run.
 */
namespace CyneZo
{
    public enum OrderDirection
    {
        Ascending,
        Descending
    }
}
