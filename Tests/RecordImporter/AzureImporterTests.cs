/*
 * Builds an importer over a census session and checks that construction yields an object. The
 * session is opened as a trusted session using the service logon info file.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using MqCenCore;

namespace RecordImporter.Tests
{
    [TestClass()]
    public class AzureImporterTests
    {
        [TestMethod()]
        public void WaitForTaskTest()
        {
            Assert.Fail();
        }

        [TestMethod()]
        public void AzureImporterTest()
        {
            var azure = new AzureImporter(GetSession());
            Assert.IsNotNull(azure);
        }

        [TestMethod()]
        public MqCensusSessionCore GetSession()
        {

            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile info = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            // The user and session file come from the logon info, and the session is opened before
            // it is handed to the importer's constructor.
            session.OpenTrustedSession(info.User, info.CenSessionFile, "YOUR_TRUSTED_SESSION_KEY");
            return session;


        }
    }
}
