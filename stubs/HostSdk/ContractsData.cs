// Stand-in for the loading server's SDK (Contracts.Data): the connector settings, mapping and
// logging types that the connector uses, with only the members it calls. No licensing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Contracts.Data
{
    // The describer's upper-case names and the engine's names are two spellings of one kind
    public enum ConnectorMappingEntityType
    {
        CLIENT,
        CONTACT,
        PROJECT,
        TASK,
        FILE,
        FOLDER,
        CONTROL,
        Invoice,
        Client = CLIENT,
        Contact = CONTACT,
        Job = PROJECT,
        Task = TASK
    }

    public enum LogLevel
    {
        INFO,
        WARNING,
        ERROR,
        Info = INFO,
        Error = ERROR
    }

    public interface ILogger
    {
        void LogMessage(string message, LogLevel level);
        void LogException(string message, Exception ex);
    }

    public enum AttributeType
    {
        Text,
        RichText,
        Number,
        Numeric,
        Integer,
        Boolean,
        Date,
        DateTime,
        Address,
        Link,
        SQLite,
        EnumList
    }

    public enum ConnectorRunType
    {
        Scheduled,
        Manual,
        Test
    }

    public enum ConnectorConfigInfoType
    {
        STRING,
        PASSWORD,
        BOOLEAN
    }

    // Identifies an entity or an attribute on the server
    public struct EntityID : IEquatable<EntityID>
    {
        public Guid Value;

        public EntityID(Guid value)
        {
            Value = value;
        }

        public static EntityID NewID()
        {
            return new EntityID(Guid.NewGuid());
        }

        public bool Equals(EntityID other)
        {
            return Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            return obj is EntityID && Equals((EntityID)obj);
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public static bool operator ==(EntityID a, EntityID b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(EntityID a, EntityID b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }

    public class ConnectorConfigInfo
    {
        public string name;
        public string value;
        public ConnectorConfigInfoType type;
        public string description;
    }

    // One source field mapped to a server attribute
    public class ConnectorMappingInfo
    {
        public string source_field;
        public EntityID? attributeid;
    }

    public class ConnectorDefaultMapping
    {
        public ConnectorMappingEntityType entity_type;
        public string source_field;
        public string target_attribute;
        public AttributeType attribute_type;

        public ConnectorDefaultMapping(ConnectorMappingEntityType entity_type, string source_field, string target_attribute, AttributeType attribute_type = AttributeType.Text)
        {
            this.entity_type = entity_type;
            this.source_field = source_field;
            this.target_attribute = target_attribute;
            this.attribute_type = attribute_type;
        }
    }

    public class ConnectorInfo
    {
        public List<ConnectorConfigInfo> configuration = new List<ConnectorConfigInfo>();
        public List<ConnectorMappingInfo> mappings = new List<ConnectorMappingInfo>();
        public List<ConnectorDefaultMapping> custom_field_default_mappings = new List<ConnectorDefaultMapping>();
        public EntityID run_as_user_id;
    }

    public class ConnectorMappingExclusion
    {
        public ConnectorMappingEntityType entity_type;
    }

    public class ConnectorManualModeSetting
    {
        public string Name;
        public ConnectorMappingEntityType Type;
        public string SourceField;
        public string Description;
        public string Value;
    }

    public class ConnectorManualModeSetup
    {
        public bool IsSupported;
        public List<ConnectorManualModeSetting> Settings;
        public List<ConnectorManualModeSetting> Selected;
    }

    public class ConnectorCustomFieldSettings
    {
        public bool IsSupported;
    }

    // A source system field offered to the mapping grid
    public class ConnectorCustomField
    {
        public ConnectorMappingEntityType entity_type;
        public string source_field;
        public string name;
        public List<AttributeType> valid_attribute_types;
        public List<string> list_values;

        public ConnectorCustomField(ConnectorMappingEntityType entity_type, string source_field, string name, List<AttributeType> valid_attribute_types, List<string> list_values)
        {
            this.entity_type = entity_type;
            this.source_field = source_field;
            this.name = name;
            this.valid_attribute_types = valid_attribute_types;
            this.list_values = list_values;
        }
    }

    public class ConnectorLicenseDetail
    {
        public Guid ConnectorLicenseId;
        public bool RequiresLicense;
    }

    public static class XElementExtensions
    {
        // The value at xpath converted to T; null or default when the element is missing or blank
        public static T GetValue<T>(this XElement element, string xpath)
        {
            var found = element.XPathSelectElement(xpath);
            if (found == null)
                return default(T);
            if (typeof(T) == typeof(string))
                return (T)(object)found.Value;
            if (string.IsNullOrWhiteSpace(found.Value))
                return default(T);
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(found.Value.Trim(), type, CultureInfo.InvariantCulture);
        }

        public static T GetEntityFromDict<T>(this XElement element, string xpath, IDictionary<string, T> entities) where T : class
        {
            var key = element.GetValue<string>(xpath);
            T entity;
            if (key == null || !entities.TryGetValue(key, out entity))
                return null;
            return entity;
        }

        // The first entity whose attribute with attribute_id holds the value at xpath
        public static T GetEntityByAttribute<T>(this XElement element, string xpath, IEnumerable<T> entities, EntityID attribute_id) where T : ImportModel.AttributedImportEntity
        {
            var value = element.GetValue<string>(xpath);
            if (value == null)
                return null;
            return entities.FirstOrDefault(e => e.Attributes.Any(a => a.AttributeID == attribute_id && a.Value != null && a.Value.ToString() == value));
        }
    }
}
