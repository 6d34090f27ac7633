/*
 * Sets up a mocked Graph service client so that a keyed device request returns a prebuilt device,
 * then awaits that request and checks the Id. No importer code runs here; the test exercises only
 * the mock setup and its replay.
 */
using System;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Microsoft.Graph;
using Moq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RecordImporter.Tests
{
    [TestClass()]
    public class AzureDeviceTests
    {
        [TestMethod()]
        public async Task FillSpecificDataTestAsync()
        {
            var mockClient = new Mock<GraphServiceClient>();

            var dev = new Microsoft.Graph.Device
            {
                Id = "40",
                DisplayName = "Mocked Device",
                DeviceId = "02920-2029",
                AdditionalData = new Dictionary<string, object>
                {
                    {"deviceCategory","Virtual Machine" },
                    {"createdDateTime", DateTime.Now },
                    {"DomainName","MOCK Domain" },
                    {"managementType",true },
                    {"manufacturer","Virtual" }
                },
                ApproximateLastSignInDateTime = DateTime.Now,
                DeviceVersion = 9,
                OperatingSystem = "Windows",
                OperatingSystemVersion = "11.98",
            };


            // The setup records this exact chain: key "1", then Request, then GetAsync with
            // CancellationToken.None. The later call must use the same key and token to get the
            // device back.
            mockClient.Setup(g => g.Devices["1"]
            .Request()
            .GetAsync(CancellationToken.None)).Returns(Task.Run(() =>
            {
                // The device has Id "40", not the request key "1", so the assertion shows the
                // object came from this setup rather than from the key.
                return dev;
            }
            )).Verifiable();

            var devices = mockClient.Object.Devices;
            var d = await devices["1"].Request().GetAsync(CancellationToken.None);
            // The keyed request returns the single mocked device.
            var t = d;
            Assert.AreEqual("40", t.Id);
        }
    }
}
