/*
 * Three outcomes of a comparison: nothing found, identical, or different.
 */
namespace CyneZo
{
    public enum ComparisonResults
    {
        NotFound,
        Same,
        Different
    }
}
