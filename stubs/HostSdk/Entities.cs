// Stand-in for the loading server's SDK (SynergyServerScripting.Entities): the server's custom
// settings and its existing contacts, held in memory and filled by whoever runs the connector.
using System.Collections.Generic;
using Contracts.Data;
using Contracts.Databases;

namespace SynergyServerScripting.Entities
{
    public static class Server
    {
        public static readonly Dictionary<string, string> Settings = new Dictionary<string, string>();

        public static string GetSetting(string name)
        {
            string value;
            return Settings.TryGetValue(name, out value) ? value : null;
        }
    }

    public class AttributeValueInfo
    {
        public object Value;
    }

    public class AttributeInfo
    {
        public EntityID id;
        public AttributeValueInfo value;
    }

    public class ContactInfo
    {
        public EntityID id;
        public List<AttributeInfo> attributes = new List<AttributeInfo>();
    }

    public class ListContactGatherer
    {
        public List<ContactInfo> Contacts = new List<ContactInfo>();
    }

    public static class Databases
    {
        // The server's existing contacts
        public static readonly List<ContactInfo> Contacts = new List<ContactInfo>();

        public static IDatabase Create()
        {
            return new MemoryDatabase();
        }

        class MemoryDatabase : IDatabase
        {
            public void Dispose()
            {
            }
        }
    }

    public static class Contact
    {
        public static void GetAllContactInfo(ListContactGatherer gatherer, IDatabase database)
        {
            gatherer.Contacts.AddRange(Databases.Contacts);
        }
    }
}
