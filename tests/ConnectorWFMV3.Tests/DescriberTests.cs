/*
 * Checks WFMDescriber on its own, with no server: its default settings must be complete enough to
 * build an engine, its default mappings must be unique and cover each entity's GUID field, manual
 * mode must offer the three filters, and both logos must be PNG data.
 */
using System.Collections.Generic;
using System.Linq;
using Contracts.Data;
using Xunit;

namespace ConnectorWFMV3.Tests
{
    public class DescriberTests
    {
        private readonly WFMDescriber _describer = new WFMDescriber();

        [Fact]
        public void DefaultConfigHoldsEverySettingTheEngineReads()
        {
            var config = _describer.GetDefaultConfig();

            Assert.Equal("https://api.xero.com/workflowmax/3.0/", config.Single(c => c.name == WFMDescriber.Settings.BASE_URL).value);
            // The engine looks these up with First, so a default config must build an engine
            var connector = new ConnectorInfo { configuration = config.ToList() };
            var engine = new WFMConnectorEngine(connector, new ListLogger(), ConnectorRunType.Scheduled);
            // Tests elsewhere write five keys into this dictionary: WFMRequestTokenCode,
            // WFMAccessToken, WFMTokenExpiry, WFMTenantId and WFMRefreshToken.
            Assert.Equal(5, engine.RequiredServerSettings.Count);
        }

        [Fact]
        public void DefaultMappingsCoverEachEntityWithUniqueSourceFields()
        {
            var mappings = _describer.GetDefaultMappings();
            var sources = mappings.Where(m => m.source_field != null).Select(m => m.source_field).ToList();

            // Equal counts mean no source field repeats, which ConnectorRun.Value relies on, since
            // it takes the first mapping with a given source field.
            Assert.Equal(sources.Count, sources.Distinct().Count());
            foreach (var guid_field in new[] { "Client WorkflowMax GUID", "Contact WorkflowMax GUID", "Job WorkflowMax GUID", "Task WorkflowMax GUID", "File WorkflowMax GUID", "Folder WorkflowMax GUID" })
                Assert.Contains(guid_field, sources);
            Assert.Equal(ConnectorMappingEntityType.Job, mappings.Single(m => m.source_field == "Job Client").entity_type);
            Assert.Equal(AttributeType.Link, mappings.Single(m => m.source_field == "Job Client").attribute_type);
            Assert.Equal(AttributeType.Text, mappings.Single(m => m.source_field == "Job Hyperlink").attribute_type);
            // ConnectorRun skips rows like this one, which have neither a source field nor a
            // target attribute.
            Assert.Contains(mappings, m => m.entity_type == ConnectorMappingEntityType.CONTROL && m.source_field == null && m.target_attribute == null);
        }

        [Fact]
        public void ManualModeOffersJobStaffAndClientWithNothingSelected()
        {
            var setup = _describer.GetTestModeSetup();

            Assert.True(setup.IsSupported);
            Assert.Empty(setup.Selected);
            Assert.Equal(new[] { "Job Number", "Staff Email", "Client Name" }, setup.Settings.Select(s => s.Name));
            var job = setup.Settings[0];
            Assert.Equal(ConnectorMappingEntityType.Job, job.Type);
            // The Job Number filter matches on the job's WorkflowMax ID; EngineTests reads J001
            // back from "Job WorkflowMax ID" after a manual run for Job Number=J001.
            Assert.Equal(WFMDescriber.SourceFields.PROJECT_WORKFLOWMAX_ID, job.SourceField);
            Assert.True(_describer.GetCustomFieldSettings().IsSupported);
            Assert.True(_describer.ConnectionTestSupported());
        }

        [Fact]
        public void BothLogosComeBackAsPngBytes()
        {
            var logger = new ListLogger();
            // The eight bytes that open every file under the PNG standard.
            var png_signature = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

            Assert.Equal(png_signature, _describer.GetLogoSmall(logger).Take(8));
            Assert.Equal(png_signature, _describer.GetLogoLarge(logger).Take(8));
            // An empty log shows that neither logo load reported a problem.
            Assert.Empty(logger.Messages);
        }
    }
}
