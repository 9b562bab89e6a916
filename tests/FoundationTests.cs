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
        public void ContentJobStatusIsIdle()
        {
            var status = mService.Client.ContentJobStatus();
            Assert.Contains(status, d => d.Name == "InProgress" && !d.BoolVal.Value);
        }

        [Fact]
        public void GetContentInfoWithEmptyIdFaults()
        {
            var fault = Assert.Throws<FaultException<ContentFault>>(() => mService.Client.GetContentInfo("", "en_US"));
            Assert.Equal(ErrorCode.InvalidContentId, fault.Detail.ErrCode);
        }

        [Fact]
        public void BadLanguageFaultsAsNotSupported()
        {
            var fault = Assert.Throws<FaultException<ContentFault>>(() => mService.Client.GetContent(null, "xx_YY", null, 0, 10));
            Assert.Equal(ErrorCode.LanguageNotSupported, fault.Detail.ErrCode);
        }
    }
}
