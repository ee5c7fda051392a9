// Stand-in for the loading server's SDK (Contracts.Data.ImportModel): the import model that a
// connector fills and the server imports. It only holds what the connector sets.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Contracts.Data.ImportModel
{
    public enum ImportMode
    {
        UpdateOrCreate,
        MatchByExternalId,
        UpdateOnly,
        CreateOnly
    }

    public class ImportEntity
    {
        public bool IncludedInTestMode;
        public ImportMode ImportMode;
        public EntityID? EntityID;
        public List<ImportAttribute> IdentifyingAttributes = new List<ImportAttribute>();
        public List<string> IdentifyingProperties = new List<string>();

        public void IdentifyByAttribute(ImportAttribute attribute)
        {
            if (attribute != null)
                IdentifyingAttributes.Add(attribute);
        }

        public void IdentifyByProperty(string property_names)
        {
            IdentifyingProperties.Add(property_names);
        }

        public void IdentifyByEntityID(EntityID id)
        {
            EntityID = id;
        }
    }

    // A value for one server attribute
    public class ImportAttribute
    {
        public EntityID AttributeID;
        public object Value;
    }

    public class AttributeList : List<ImportAttribute>
    {
        // Unmapped fields come in as null and are left out
        public static AttributeList Create(IEnumerable<ImportAttribute> attributes)
        {
            var list = new AttributeList();
            list.AddRange(attributes.Where(a => a != null));
            return list;
        }
    }

    public class AttributedImportEntity : ImportEntity
    {
        public AttributeList Attributes = new AttributeList();
    }

    public class Company : AttributedImportEntity
    {
        public string Name;
        public List<Contact> StaffContacts = new List<Contact>();
    }

    public class Contact : AttributedImportEntity
    {
        public string FirstName;
        public string LastName;
        public string Email;
    }

    public class Address
    {
        public string Address1;
        public string Address2;
        public string Suburb;
        public string State;
        public string Country;
        public string PostCode;

        public override string ToString()
        {
            return string.Join(", ", new[] { Address1, Address2, Suburb, State, PostCode, Country }.Where(p => !string.IsNullOrWhiteSpace(p)));
        }
    }

    public class Association
    {
        public ImportEntity AssociatedEntity;
        public string Description;
    }

    public class ProjectNote : ImportEntity
    {
        public string Subject;
        public string Body;
        public Contact From;
        public string ExternalID;
        public DateTime CreatedDate;
    }

    public class Task : AttributedImportEntity
    {
        public string Name;
        public string Description;
        public string TaskTypeName;
        public Contact CreatedBy;
        public DateTime? StartDate;
        public DateTime? DueDate;
        public List<Association> Associations = new List<Association>();
    }

    public class File : AttributedImportEntity
    {
        public string Name;
        public DateTime CreatedDateUtc;
        public string ImportPath;
        public bool DeleteAfterImport;
    }

    public class Folder : AttributedImportEntity
    {
        public string Name;
        public List<File> Files = new List<File>();
        public List<Folder> Folders = new List<Folder>();
    }

    public class Project : AttributedImportEntity
    {
        public string Name;
        public string Description;
        public List<ProjectNote> Notes = new List<ProjectNote>();
        public List<Task> Tasks = new List<Task>();
        public List<Association> Associations = new List<Association>();
        public List<Folder> Folders = new List<Folder>();
    }

    public class EnumItem : ImportEntity
    {
        public string Value;
        public string DisplayName;
    }

    public class EnumAttributeEntity : ImportEntity
    {
        public string Name;
        public string DisplayName;
        public List<EnumItem> Items = new List<EnumItem>();
    }

    public class ModelRoot
    {
        public bool IsTestMode;
        public List<Company> Companies = new List<Company>();
        public List<Contact> Contacts = new List<Contact>();
        public List<Project> Projects = new List<Project>();
        public List<EnumAttributeEntity> Attributes = new List<EnumAttributeEntity>();
    }
}
