/*
 * Mocks a Graph client built over mocked authentication and HTTP providers. It sets up the
 * managed-device request for key "1" to return a device with a category, then awaits that request
 * and checks the Id.
 */
using System;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Microsoft.Graph;
using Moq;
using System.Threading;
using System.Threading.Tasks;


namespace RecordImporter.Tests
{
    [TestClass()]
    public class AzureIntuneDeviceTests
    {
        [TestMethod()]
        public async Task FillSpecificDataTestAsync()
        {
            var mockProvider = new Mock<IAuthenticationProvider>();
            var mockHttpProvider = new Mock<IHttpProvider>();

            // The client mock is created through the constructor that takes an authentication
            // provider and an HTTP provider, so both provider mocks are passed in.
            var mockClient = new Mock<GraphServiceClient>(mockProvider.Object, mockHttpProvider.Object);

            var md = new ManagedDevice
            {
                Id = "1",
                DeviceCategory = new Microsoft.Graph.DeviceCategory
                {
                    Description = "Sample Description"
                }
                
            };



            mockClient.Setup(g => g.DeviceManagement.ManagedDevices["1"].Request().GetAsync(CancellationToken.None)).Returns(Task.Run(() =>
            {
                return md;
            }
            )).Verifiable();

            // The call repeats the setup's key "1" and CancellationToken.None, so it matches the
            // setup and returns the device. Its Id happens to equal the key.
            var t = await mockClient.Object.DeviceManagement.ManagedDevices["1"].Request().GetAsync(CancellationToken.None);
            Assert.AreEqual("1", t.Id);
        }
    }
}
