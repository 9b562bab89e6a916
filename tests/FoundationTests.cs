/*
 * Checks that GetContentInfo rejects an empty content id with a ContentFault whose ErrCode is
 * InvalidContentId, using the client from the shared "Service" fixture.
 */
using System.ServiceModel;
using Velneto.RetailPlatform.ContentService;
using Xunit;

namespace Tests
{
    [Collection("Service")]
    public class FoundationTests
    {
        readonly ServiceFixture mService;

        public FoundationTests(ServiceFixture service)
        {
            mService = service;
        }

        [Fact]
        public void GetContentInfoWithEmptyIdFaults()
        {
            var fault = Assert.Throws<FaultException<ContentFault>>(() => mService.Client.GetContentInfo("", "en_US"));
            Assert.Equal(ErrorCode.InvalidContentId, fault.Detail.ErrCode);
        }
    }
}
