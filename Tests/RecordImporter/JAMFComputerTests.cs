/*
 * Declares an empty internal class whose only member is a parameterless constructor.
 */
namespace RecordImporterTests
{
    internal class JAMFComputerTests
    {
        public JAMFComputerTests()
        {
        }
    }
}
