using Xunit;

namespace ConnectorWFMV3.Tests
{
    public class ApiClientTests
    {
        [Fact]
        public void ParseXmlEscapesBareAmpersandsAndMailtoSequences()
        {
            var xml = WFMApiClient.ParseXml("<Response><Name>Smith &amp; Sons & Co</Name><Comment>Email:a@b.example<mailto:a@b.example></Comment></Response>");

            Assert.Equal("Smith & Sons & Co", xml.Root.Element("Name").Value);
            Assert.Equal("Email:a@b.example<mailto:a@b.example>", xml.Root.Element("Comment").Value);
        }
    }
}
