/*
 * Defines a test class with a single test method, JAMFImporterTest.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace RecordImporter.Tests
{
    [TestClass()]
    public class JAMFImporterTests
    {
        [TestMethod()]
        public void JAMFImporterTest()
        {
            Assert.Fail();
        }

    }
}
