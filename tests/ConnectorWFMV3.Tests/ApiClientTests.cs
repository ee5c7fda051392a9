/*
 * Checks that WFMApiClient.ParseXml reads malformed response text, keeping bare ampersands and
 * mailto tags as literal text while still decoding entity and character references.
 */
using Xunit;

namespace ConnectorWFMV3.Tests
{
    public class ApiClientTests
    {
        [Fact]
        public void ParseXmlEscapesBareAmpersandsAndMailtoSequencesButKeepsCharacterReferences()
        {
            var xml = WFMApiClient.ParseXml("<Response><Name>Smith &amp; Sons & Co</Name><Title>O&#39;Brien &#x2013; Lot 5</Title><Comment>Email:a@b.example<mailto:a@b.example></Comment></Response>");

            Assert.Equal("Smith & Sons & Co", xml.Root.Element("Name").Value);
            Assert.Equal("O'Brien \u2013 Lot 5", xml.Root.Element("Title").Value);
            // The mailto tag comes back as text, not as a child element.
            Assert.Equal("Email:a@b.example<mailto:a@b.example>", xml.Root.Element("Comment").Value);
        }
    }
}
