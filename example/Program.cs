/*
 * Does the loading server's part for one connector run, and prints what the connector gives.
 * Arguments, each one "Name=value":
 *   Name=value            a connector setting (from WFMDescriber.GetDefaultConfig)
 *   server:Name=value     a server custom setting (Custom_WFMAddressMapping, ...)
 *   required:Name=value   a required server setting (WFMAccessToken, WFMTokenExpiry, ...)
 *   manual:Name=value     a manual-mode value (Job Number, Client Name, Staff Email)
 *   run=Scheduled|Manual|Test, exclude=Task (an entity type left out; may repeat)
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts.Data;
using Contracts.Data.ImportModel;
using SynergyServerScripting.Entities;

namespace ConnectorWFMV3.Example
{
    public static class Program
    {
        /// <summary>
        /// Main returns 1 when the connection test, the custom field step, the extract or the
        /// printing throws, and 0 otherwise. Bad arguments throw before the try block, so they end
        /// the program with the exception itself and not with exit code 1.
        /// </summary>
        public static int Main(string[] args)
        {
            var describer = new WFMDescriber();
            // The connector starts from the describer's default settings, and each run gets a new
            // random run-as user ID.
            var connector = new ConnectorInfo { configuration = describer.GetDefaultConfig().ToList(), run_as_user_id = EntityID.NewID() };
            var required_settings = new Dictionary<string, string>();
            var manual_settings = new List<ConnectorManualModeSetting>();
            var exclusions = new List<ConnectorMappingExclusion>();
            // Used when no run= argument is given.
            var run_type = ConnectorRunType.Scheduled;

            foreach (var arg in args)
            {
                // Splitting at the first '=' lets the value contain '='. For example, "manual:Job
                // Number=A=1" gives the name "manual:Job Number" and the value "A=1".
                int split = arg.IndexOf('=');
                if (split < 0)
                    throw new ArgumentException("Expected Name=value: " + arg);
                string name = arg.Substring(0, split);
                string value = arg.Substring(split + 1);
                // The prefixes are checked before "run" and "exclude", and the Substring lengths 7
                // and 9 are the lengths of "server:"/"manual:" and "required:". Repeating a
                // server, required or connector setting overwrites it, but repeating a manual name
                // adds a second entry. Enum.Parse is case-sensitive and throws on an unknown name.
                // Because of the enum aliases, exclude=Task and exclude=TASK give the same value.
                if (name.StartsWith("server:"))
                    Server.Settings[name.Substring(7)] = value;
                else if (name.StartsWith("required:"))
                    required_settings[name.Substring(9)] = value;
                else if (name.StartsWith("manual:"))
                    manual_settings.Add(new ConnectorManualModeSetting { Name = name.Substring(7), Value = value });
                else if (name == "run")
                    run_type = (ConnectorRunType)Enum.Parse(typeof(ConnectorRunType), value);
                else if (name == "exclude")
                    exclusions.Add(new ConnectorMappingExclusion { entity_type = (ConnectorMappingEntityType)Enum.Parse(typeof(ConnectorMappingEntityType), value) });
                else
                    SetConfig(connector, name, value);
            }

            // Each default mapping with a source field gets a newly generated attribute ID, so the
            // engine can create and resolve attributes for it. Mappings without a source field are
            // skipped.
            foreach (var mapping in describer.GetDefaultMappings().Where(m => m.source_field != null))
                connector.mappings.Add(new ConnectorMappingInfo { source_field = mapping.source_field, attributeid = EntityID.NewID() });

            var logger = new ConsoleLogger();
            // The engine keeps this same ConnectorInfo object, so the mappings added in the custom
            // field loop below are still seen by ExtractData.
            var engine = new WFMConnectorEngine(connector, logger, run_type, manual_settings, exclusions);
            // Copied by key after construction, so these values overwrite whatever the engine
            // holds under the same names.
            foreach (var setting in required_settings)
                engine.RequiredServerSettings[setting.Key] = setting.Value;

            try
            {
                Console.WriteLine("== Connection test");
                // If this throws, the catch reports the failure and neither extraction step runs.
                engine.ConnectionTest();
                Console.WriteLine("passed");

                Console.WriteLine("== Custom fields");
                // This must run before ExtractData and before the ModelPrinter is built, so that
                // the extract can fill these fields and the printer can name them.
                foreach (var field in engine.ExtractPreLoadAttributes())
                {
                    Console.WriteLine($"{field.entity_type}: {field.name} [{string.Join(", ", field.valid_attribute_types)}]" + (field.list_values == null ? "" : " options: " + string.Join(" | ", field.list_values)));
                    connector.custom_field_default_mappings.Add(new ConnectorDefaultMapping(field.entity_type, field.source_field, field.name));
                    // Skips source fields that a default mapping already covers, so each field
                    // keeps the attribute ID it was first given.
                    if (!connector.mappings.Any(m => m.source_field == field.source_field))
                        connector.mappings.Add(new ConnectorMappingInfo { source_field = field.source_field, attributeid = EntityID.NewID() });
                }

                Console.WriteLine($"== {run_type} extract");
                // Runs the engine's extraction and then its test-mode filtering.
                var model = engine.ExtractData();
                new ModelPrinter(connector).Print(model);
            }
            catch (Exception ex)
            {
                // Prints only the top exception's message, without inner exceptions or stack
                // trace.
                Console.WriteLine("FAILED: " + ex.Message);
                return 1;
            }
            finally
            {
                // The finally block runs on success and on failure, before return 1. The settings
                // dictionary is therefore shown whichever way the run ends.
                Console.WriteLine("== Server settings afterwards");
                foreach (var setting in engine.RequiredServerSettings)
                    Console.WriteLine($"{setting.Key} = {setting.Value}");
            }
            return 0;
        }

        /// <summary>
        /// Names are compared case-sensitively. The first setting with that name is overwritten. An
        /// unknown name is added with the default type STRING and no description, so it is never
        /// rejected.
        /// </summary>
        static void SetConfig(ConnectorInfo connector, string name, string value)
        {
            var setting = connector.configuration.FirstOrDefault(c => c.name == name);
            if (setting == null)
                connector.configuration.Add(new ConnectorConfigInfo { name = name, value = value });
            else
                setting.value = value;
        }
    }

    class ConsoleLogger : ILogger
    {
        public void LogMessage(string message, LogLevel level)
        {
            Console.WriteLine($"[{level}] {message}");
        }

        public void LogException(string message, Exception ex)
        {
            // Only the exception's message is written; the stack trace is dropped.
            Console.WriteLine($"[EXCEPTION] {message}: {ex.Message}");
        }
    }

    // Writes the model as an indented tree, naming each attribute by its source field
    class ModelPrinter
    {
        /// <summary>
        /// Maps each attribute ID to its source field. It is used to name every attribute that gets
        /// printed.
        /// </summary>
        private readonly Dictionary<EntityID, string> _source_fields;
        /// <summary>
        /// Set at the start of each Print call and read by Line for the included tag.
        /// </summary>
        private bool _test_mode;

        public ModelPrinter(ConnectorInfo connector)
        {
            // This copies the mappings when the printer is built, so mappings added later are
            // unknown to it. A mapping with a null attributeid, or two mappings with the same ID,
            // would make this constructor throw. The mappings Program adds always carry fresh IDs.
            _source_fields = connector.mappings.ToDictionary(m => m.attributeid.Value, m => m.source_field);
        }

        public void Print(ModelRoot model)
        {
            _test_mode = model.IsTestMode;
            Console.WriteLine("Companies:");
            foreach (var company in model.Companies)
            {
                Line(1, "Company " + company.Name, company);
                Attributes(2, company);
                foreach (var contact in company.StaffContacts)
                    Contact(2, contact);
            }
            Console.WriteLine("Contacts:");
            foreach (var contact in model.Contacts)
                Contact(1, contact);
            Console.WriteLine("Projects:");
            foreach (var project in model.Projects)
            {
                Line(1, $"Project {project.Name} ({project.ImportMode})", project);
                Attributes(2, project);
                foreach (var note in project.Notes)
                    Line(2, $"Note {note.CreatedDate:yyyy-MM-dd HH:mm} '{note.Subject}' from {note.From.FirstName} {note.From.LastName}: {note.Body}", note);
                foreach (var task in project.Tasks)
                {
                    Line(2, "Task " + task.Name, task);
                    Attributes(3, task);
                    // A task's associations print one level under the task. The project's own
                    // associations follow at depth 2, after all its tasks.
                    Associations(3, task.Associations);
                }
                Associations(2, project.Associations);
                Folders(2, project.Folders);
            }
            Console.WriteLine("List attributes:");
            foreach (var list in model.Attributes)
                Line(1, $"{list.Name}: {string.Join(", ", list.Items.Select(i => i.DisplayName))}", list);
        }

        /// <summary>
        /// This is fully qualified because SynergyServerScripting.Entities, which is also imported,
        /// has a static class named Contact.
        /// </summary>
        void Contact(int depth, Contracts.Data.ImportModel.Contact contact)
        {
            Line(depth, $"Contact {contact.FirstName} {contact.LastName} <{contact.Email}>", contact);
            Attributes(depth + 1, contact);
        }

        void Associations(int depth, List<Association> associations)
        {
            foreach (var association in associations)
            {
                // Any associated entity that is not a Contact leaves both names blank. These lines
                // are written directly, so they never get the test-mode tag.
                var contact = association.AssociatedEntity as Contracts.Data.ImportModel.Contact;
                Console.WriteLine($"{new string(' ', depth * 2)}{association.Description}: {contact?.FirstName} {contact?.LastName}");
            }
        }

        void Folders(int depth, List<Folder> folders)
        {
            foreach (var folder in folders)
            {
                Line(depth, "Folder " + folder.Name, folder);
                Attributes(depth + 1, folder);
                foreach (var file in folder.Files)
                {
                    // FileInfo.Length reads the file on disk. If nothing exists at ImportPath it
                    // throws FileNotFoundException, which Main reports as FAILED with exit code 1.
                    Line(depth + 1, $"File {file.Name} ({new System.IO.FileInfo(file.ImportPath).Length} bytes at {file.ImportPath})", file);
                    Attributes(depth + 2, file);
                }
                // Subfolders print one level deeper and their files two levels deeper, recursing
                // for as long as folders nest.
                Folders(depth + 1, folder.Folders);
            }
        }

        void Attributes(int depth, AttributedImportEntity entity)
        {
            foreach (var attribute in entity.Attributes)
            {
                var value = attribute.Value;
                var company = value as Company;
                var contact = value as Contracts.Data.ImportModel.Contact;
                // A Company value prints as "-> " plus its name, and a Contact value as "-> " plus
                // its first and last name. Any other value goes through Convert.ToString, which
                // gives an empty string for null.
                string text = company != null ? "-> " + company.Name : contact != null ? $"-> {contact.FirstName} {contact.LastName}" : Convert.ToString(value);
                // An attribute whose ID was not among the mappings when the printer was built
                // throws KeyNotFoundException here.
                Console.WriteLine($"{new string(' ', depth * 2)}{_source_fields[attribute.AttributeID]} = {text}");
            }
        }

        void Line(int depth, string text, ImportEntity entity)
        {
            // Each depth level indents by two spaces, so depth 3 gives six spaces. The included or
            // not-included tag appears only when the model is in test mode.
            Console.WriteLine(new string(' ', depth * 2) + text + (_test_mode ? (entity.IncludedInTestMode ? "  [included]" : "  [not included]") : ""));
        }
    }
}
