// Stand-in for the loading server's SDK (SynergyServerScripting.Connectors): the base classes
// that a connector plug-in derives from. The server itself is not rebuilt; whoever runs the
// connector calls ConnectionTest, ExtractPreLoadAttributes and ExtractData. No licensing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Contracts.Data;
using Contracts.Data.ImportModel;

namespace SynergyServerScripting.Connectors
{
    public abstract class BaseConnectorDescriber<T> where T : BaseConnectorEngine
    {
        public abstract string GetFriendlyName();
        public abstract IList<ConnectorConfigInfo> GetDefaultConfig();
        public abstract IList<ConnectorDefaultMapping> GetDefaultMappings();
        public abstract byte[] GetLogoSmall(ILogger logger);
        public abstract byte[] GetLogoLarge(ILogger logger);
        public abstract string GetDownloadLink();
        public abstract ConnectorManualModeSetup GetTestModeSetup();
        public abstract ConnectorCustomFieldSettings GetCustomFieldSettings();
        public abstract bool ConnectionTestSupported();

        // Reads a resource stream to its end
        protected static byte[] GetResourceImageBytes(Stream stream)
        {
            using (var bytes = new MemoryStream())
            {
                stream.CopyTo(bytes);
                stream.Dispose();
                return bytes.ToArray();
            }
        }
    }

    public abstract class BaseConnectorEngine
    {
        protected ConnectorInfo _connector_instance;
        protected ILogger _logger;
        protected ConnectorRunType _connector_run_type;
        protected List<ConnectorManualModeSetting> _manual_mode_settings;
        protected List<ConnectorMappingExclusion> _mapping_exclusions;

        protected BaseConnectorEngine(ConnectorInfo connector_instance, ILogger logger, ConnectorRunType connector_run_type, List<ConnectorManualModeSetting> manual_mode_settings, List<ConnectorMappingExclusion> mapping_exclusions)
        {
            _connector_instance = connector_instance;
            _logger = logger;
            _connector_run_type = connector_run_type;
            _manual_mode_settings = manual_mode_settings ?? new List<ConnectorManualModeSetting>();
            _mapping_exclusions = mapping_exclusions ?? new List<ConnectorMappingExclusion>();
        }

        protected abstract int EngineRevision { get; }
        public abstract int MinClientRevision { get; }
        public virtual Dictionary<string, string> RequiredServerSettings { get; set; }

        public abstract ModelRoot MyExtractData();
        protected abstract List<ConnectorCustomField> MyExtractPreLoadAttributes();
        protected abstract void MyConnectionTest();

        protected virtual void ApplyTestModeFiltering(ModelRoot data)
        {
        }

        public virtual ConnectorLicenseDetail GetLicenseDetail()
        {
            return new ConnectorLicenseDetail();
        }

        // The server's calls
        public void ConnectionTest()
        {
            MyConnectionTest();
        }

        public List<ConnectorCustomField> ExtractPreLoadAttributes()
        {
            return MyExtractPreLoadAttributes();
        }

        public ModelRoot ExtractData()
        {
            var data = MyExtractData();
            ApplyTestModeFiltering(data);
            return data;
        }

        private EntityID? MappedAttribID(string source_field)
        {
            return _connector_instance.mappings.FirstOrDefault(m => m.source_field == source_field && m.attributeid != null)?.attributeid;
        }

        // Throws when no attribute is mapped to the source field
        protected EntityID ResolveMappedAttribID(string source_field)
        {
            var id = MappedAttribID(source_field);
            if (id == null)
                throw new Exception($"No attribute is mapped to the source field '{source_field}'.");
            return id.Value;
        }

        // Null for an unmapped source field
        protected ImportAttribute CreateAttrib(string source_field, object value)
        {
            var id = MappedAttribID(source_field);
            return id == null ? null : new ImportAttribute { AttributeID = id.Value, Value = value };
        }

        protected ImportAttribute ResolveMappedAttrib(AttributedImportEntity entity, string source_field)
        {
            var id = MappedAttribID(source_field);
            return id == null ? null : entity.Attributes.FirstOrDefault(a => a.AttributeID == id.Value);
        }

        protected bool EntityIsExcluded(ConnectorMappingEntityType entity_type)
        {
            return _mapping_exclusions.Any(e => e.entity_type == entity_type);
        }

        // The manual-mode value of that name, "" when unset
        protected string GetTestModeSetting(string name)
        {
            var setting = _manual_mode_settings.FirstOrDefault(s => s.Name == name);
            return setting == null || setting.Value == null ? "" : setting.Value;
        }

        // Includes the matching entities and the entities that their listed attributes point to
        protected void MarkFilterEntityIncluded<T>(IEnumerable<T> entities, Func<T, bool> filter, List<string> linked_source_fields = null) where T : AttributedImportEntity
        {
            foreach (var entity in entities.Where(filter))
            {
                entity.IncludedInTestMode = true;
                foreach (var source_field in linked_source_fields ?? new List<string>())
                {
                    var linked = ResolveMappedAttrib(entity, source_field)?.Value as ImportEntity;
                    if (linked != null)
                        linked.IncludedInTestMode = true;
                }
            }
        }

        protected Folder CreateFolder(string name, List<Contracts.Data.ImportModel.File> files, AttributeList attributes)
        {
            return new Folder { Name = name, Files = files, Attributes = attributes };
        }
    }
}
