/*
 * Declares the connector's fixed description to the host: a display name, the setting entries with
 * their starting values, default links from source field names to target attribute names per
 * entity type, two embedded logos, a download page and the inputs for single-record manual mode.
 * The nested Settings constants name the entries built in GetDefaultConfig. The SourceFields
 * constants supply the source side of GetDefaultMappings and the job-number manual input.
 * MANUAL_CLIENT_NAME is shared by a manual input and a project mapping target. No member keeps
 * state, and each call builds its result anew.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Contracts.Data;
using SynergyServerScripting.Connectors;

namespace ConnectorWFMV3
{
    /// <summary>
    /// The generic argument ties this description to WFMConnectorEngine. The class holds only
    /// constants, so its methods may be called any number of times and in any order.
    /// </summary>
    public class WFMDescriber : BaseConnectorDescriber<WFMConnectorEngine>
    {
        /// <summary>
        /// Manifest resource names of the embedded logos. Each must match the embedded file's
        /// resource name exactly, because GetManifestResourceStream returns null for a name it
        /// cannot find.
        /// </summary>
        private const string SMALL_LOGO = "ConnectorWFMV3.LogoSmall.png";
        private const string LARGE_LOGO = "ConnectorWFMV3.LogoLarge.png";

        /// <summary>
        /// Names of the three manual-mode inputs built in GetTestModeSetup, one per entity type: a
        /// job, a staff contact and a client.
        /// </summary>
        public const string MANUAL_JOB_NUMBER = "Job Number";
        public const string MANUAL_STAFF_EMAIL = "Staff Email";
        /// <summary>
        /// Also the target attribute of the PROJECT_CLIENT_NAME mapping in GetDefaultMappings, so
        /// renaming this string changes both the manual client input and where a job's client name
        /// is stored.
        /// </summary>
        public const string MANUAL_CLIENT_NAME = "Client Name";

        /// <summary>
        /// Setting names. Each string is both the key and the visible label of an entry built in
        /// GetDefaultConfig, so reads of a setting should go through these constants to stay in
        /// step with the names given there.
        /// </summary>
        public static class Settings
        {
            /// <summary>
            /// Root address of the API. Its starting value in GetDefaultConfig ends with a slash.
            /// </summary>
            public const string BASE_URL = "Base API URL";
            /// <summary>
            /// Address a user is sent to for consent. The token exchange in WFMOAuthService does
            /// not read this setting; it uses its own fixed endpoint or a server override.
            /// </summary>
            public const string AUTHORIZE_URL = "Authorize URL";
            /// <summary>
            /// Client ID and client secret are created as PASSWORD-type entries with empty starting
            /// values, unlike the address settings before them, which carry working defaults.
            /// </summary>
            public const string CLIENT_ID = "Client ID";
            public const string CLIENT_SECRET = "Client Secret";
            /// <summary>
            /// Starts empty. WFMOAuthService.GetTenantId matches a tenant name ignoring case and
            /// otherwise falls back to the first tenant of type WORKFLOWMAX.
            /// </summary>
            public const string ORGANIZATION_NAME = "Organization Name";
            /// <summary>
            /// The help text asks for the redirect address registered for the app. Under OAuth 2.0,
            /// the redirect_uri sent with an authorization code must equal the one used when the
            /// code was issued.
            /// </summary>
            public const string REDIRECT_URI = "Redirect Uri";
            /// <summary>
            /// The bracketed text is part of the name string itself, so the label shows what a No
            /// answer means.
            /// </summary>
            public const string ONLY_MODIFIED_CONTACTS = "Only import modified contacts? [No = All contacts]";
            public const string ONLY_CURRENT_JOBS = "Only import current jobs? [No = All jobs]";

            /// <summary>
            /// A plain string with an empty default. Its help text says jobs in the listed states
            /// are skipped.
            /// </summary>
            public const string EXCLUDED_JOB_STATES = "Excluded Job States";
            /// <summary>
            /// The starting value is instruction text, not a job name. The help text says a job
            /// with the given name is created when it does not exist.
            /// </summary>
            public const string DEFAULT_JOB = "Default Job";
            /// <summary>
            /// Username and password are described as needed only for importing uploaded files.
            /// They are separate from the app credentials used for tokens. The username starts with
            /// instruction text, and the password starts empty as a PASSWORD entry.
            /// </summary>
            public const string USERNAME = "Username";
            public const string PASSWORD = "Password";
            /// <summary>
            /// Both folder settings are paths inside each job. The invoice folder starts with
            /// instruction text, while the documents folder starts empty.
            /// </summary>
            public const string INVOICE_FOLDER = "Invoice Folder";
            public const string DOCUMENTS_FOLDER = "Documents Folder";
            /// <summary>
            /// A boolean entry whose starting value is the text "0", meaning off. When it is on,
            /// the help text says characters not valid in Windows file names are removed from
            /// client names.
            /// </summary>
            public const string SANITISE_CLIENT_NAMES = "Sanitise Client Names";
            /// <summary>
            /// Typed as a string with an empty default, even though it holds a number of months.
            /// Per the help text, a value of 3 limits each job request to a three-month span, which
            /// keeps one large request from timing out.
            /// </summary>
            public const string JOB_CALL_SIZE = "Job Call Size";
            /// <summary>
            /// A boolean entry, off ("0") by default. When it is on, the help text says only jobs
            /// that already exist on the target are updated, and any other job has to come through
            /// manual mode.
            /// </summary>
            public const string UPDATE_EXISTING_JOBS_ONLY = "Update Existing Jobs Only";
            /// <summary>
            /// The help text gives the pattern dd/MM/yyyy hh:mm tt: day first, then month and year,
            /// then a twelve-hour clock with an AM or PM marker.
            /// </summary>
            public const string EARLIEST_NOTE_DATE = "Earliest Note Date";
            /// <summary>
            /// First of the three creation-date filter settings, all with empty starting values.
            /// This one limits syncing to entities created within the last X days.
            /// </summary>
            public const string ENTITIES_CREATED_IN_LAST_X_DAYS = "Only Sync Entities created in the last X days";
            /// <summary>
            /// Inclusive lower bound, per the help text ("on or after"). Unlike the note date, no
            /// input format is stated for it.
            /// </summary>
            public const string EARLIEST_CREATION_DATE = "Earliest creation date";
            /// <summary>
            /// Inclusive upper bound ("on or before"). With both bounds set, an entity created on
            /// either boundary day falls inside the range.
            /// </summary>
            public const string LATEST_CREATION_DATE = "Latest creation date";
        }

        /// <summary>
        /// Source field names. Each one is the second argument of a ConnectorDefaultMapping, and
        /// PROJECT_WORKFLOWMAX_ID is also the field the manual job-number input is matched against.
        /// </summary>
        public static class SourceFields
        {
            #region Client Source Fields

            /// <summary>
            /// Every entity type here carries both a GUID and an ID source field, and each is
            /// mapped to its own attribute: WorkflowMax GUID and WorkflowMax ID.
            /// </summary>
            public const string CLIENT_WORKFLOWMAX_GUID = "Client WorkflowMax GUID";
            public const string CLIENT_WORKFLOWMAX_ID = "Client WorkflowMax ID";
            public const string CLIENT_PHONE = "Client Phone";
            public const string CLIENT_FAX = "Client Fax";
            public const string CLIENT_REFERRAL_SOURCE = "Client Referral Source";
            public const string CLIENT_EXPORT_CODE = "Client Export Code";
            /// <summary>
            /// Mapped as a Boolean attribute, as are CONTACT_PRIMARY and TASK_BILLABLE.
            /// </summary>
            public const string CLIENT_PROSPECT = "Client is a Prospect";
            /// <summary>
            /// Postal and street addresses map to two separate Address-type attributes, Postal
            /// Address and Address.
            /// </summary>
            public const string CLIENT_POSTAL_ADDRESS = "Client Postal Address";
            public const string CLIENT_ADDRESS = "Client Address";
            public const string CLIENT_WEBSITE = "Client Website";
            /// <summary>
            /// Clients, contacts and jobs each have a hyperlink source field, and each maps to a
            /// plain attribute named Hyperlink.
            /// </summary>
            public const string CLIENT_HYPERLINK = "Client Hyperlink";
            /// <summary>
            /// Maps to Email. The manual staff input matches contacts on a source field written
            /// literally as Email, which is not one of these constants.
            /// </summary>
            public const string CLIENT_EMAIL = "Client Email";

            #endregion

            #region Contact Source Fields

            /// <summary>
            /// Contact fields, all mapped under entity type CONTACT.
            /// </summary>
            public const string CONTACT_WORKFLOWMAX_GUID = "Contact WorkflowMax GUID";
            public const string CONTACT_WORKFLOWMAX_ID = "Contact WorkflowMax ID";
            public const string CONTACT_PHONE = "Contact Phone";
            public const string CONTACT_MOBILE = "Contact Mobile";
            /// <summary>
            /// Maps to an attribute named Contact Address, whereas the client's address fields map
            /// to Address and Postal Address.
            /// </summary>
            public const string CONTACT_ADDRESS = "Contact Address";
            public const string CONTACT_POSITION = "Contact Position";
            public const string CONTACT_SALUTATION = "Contact Salutation";
            public const string CONTACT_ADDRESSEE = "Contact Addressee";
            /// <summary>
            /// Mapped as a Boolean attribute named Is Primary.
            /// </summary>
            public const string CONTACT_PRIMARY = "Contact Is Primary";
            public const string CONTACT_HYPERLINK = "Contact Hyperlink";

            #endregion

            #region Project Source Fields

            /// <summary>
            /// The constants say PROJECT, but their strings say Job; all of them are mapped under
            /// entity type PROJECT.
            /// </summary>
            public const string PROJECT_WORKFLOWMAX_GUID = "Job WorkflowMax GUID";
            public const string PROJECT_WORKFLOWMAX_ID = "Job WorkflowMax ID";
            public const string PROJECT_DESCRIPTION = "Job Description";
            public const string PROJECT_TYPE = "Job Type";
            /// <summary>
            /// Mapped as a Link attribute. PROJECT_CLIENT_NAME, by contrast, maps to a plain
            /// attribute named Client Name.
            /// </summary>
            public const string PROJECT_CLIENT = "Job Client";
            public const string PROJECT_CLIENT_ORDER_NUMBER = "Job Client Order Number";
            public const string PROJECT_STATE = "Job State";
            /// <summary>
            /// Start and due dates map to Date-type attributes.
            /// </summary>
            public const string PROJECT_START_DATE = "Job Start Date";
            public const string PROJECT_DUE_DATE = "Job Due Date";
            /// <summary>
            /// Manager, partner and contact map to SQLite-type attributes, and so does
            /// FILE_CREATED_BY.
            /// </summary>
            public const string PROJECT_MANAGER = "Job Manager";
            public const string PROJECT_PARTNER = "Job Partner";
            public const string PROJECT_CONTACT = "Job Contact";
            public const string PROJECT_HYPERLINK = "Job Hyperlink";
            /// <summary>
            /// Its target attribute keeps the Job prefix, so it is also named Job Name.
            /// </summary>
            public const string PROJECT_NAME = "Job Name";
            public const string PROJECT_CLIENT_NAME = "Job Client Name";
            public const string PROJECT_CLIENT_ADDRESS = "Job Client Address";
            /// <summary>
            /// Mapped as a Numeric attribute, whereas the task minute counts use Integer.
            /// </summary>
            public const string PROJECT_BUDGET = "Job Budget";
            #endregion

            #region Task Source Fields

            /// <summary>
            /// Task fields, mapped under entity type TASK.
            /// </summary>
            public const string TASK_WORKFLOWMAX_GUID = "Task WorkflowMax GUID";
            public const string TASK_WORKFLOWMAX_ID = "Task WorkflowMax ID";
            public const string TASK_BILLABLE = "Task Billable";
            /// <summary>
            /// Estimated and actual minutes both map to Integer attributes.
            /// </summary>
            public const string TASK_ESTIMATED_MINS = "Task Estimated Minutes";
            public const string TASK_ACTUAL_MINS = "Task Actual Minutes";


            #endregion

            #region File Source Fields

            /// <summary>
            /// File fields, mapped under entity type FILE. Of these, only the creator field gets a
            /// non-default attribute type (SQLite).
            /// </summary>
            public const string FILE_WORKFLOWMAX_GUID = "File WorkflowMax GUID";
            public const string FILE_WORKFLOWMAX_ID = "File WorkflowMax ID";
            public const string FILE_TITLE = "File Title";
            public const string FILE_DESCRIPTION = "File Description";
            public const string FILE_CREATED_BY = "File Created By";

            #endregion

            #region Folder Source Fields

            /// <summary>
            /// Folders carry only the two identifier fields and no descriptive ones.
            /// </summary>
            public const string FOLDER_WORKFLOWMAX_ID = "Folder WorkflowMax ID";
            public const string FOLDER_WORKFLOWMAX_GUID = "Folder WorkflowMax GUID";

            #endregion
        }

        /// <summary>
        /// Display name of the connector as shown to users.
        /// </summary>
        public override string GetFriendlyName()
        {
            return "WorkflowMax V3 Connector";
        }

        /// <summary>
        /// Builds a fresh list of setting entries. Each entry has a name from Settings, a starting
        /// value, an input type and help text. BOOLEAN entries hold "0" as text for off, and
        /// PASSWORD entries cover the client ID, the client secret and the account password.
        /// Several STRING entries start with instruction text rather than a usable value, so an
        /// untouched entry keeps that text as its value.
        /// </summary>
        public override IList<ConnectorConfigInfo> GetDefaultConfig()
        {
            // The entries after the Filter Sync region marker form the creation-date filter group;
            // the region markers only group source lines and do not change the list.
            return new List<ConnectorConfigInfo>
                       {
                           new ConnectorConfigInfo
                               {
                                   // The two address entries come with working defaults, while the
                                   // app credentials, redirect address and organization name start
                                   // empty.
                                   name = Settings.BASE_URL,
                                   value = "https://api.xero.com/workflowmax/3.0/",
                                   type = ConnectorConfigInfoType.STRING,
                                   description = "The URL of the WorkflowMax APIs."
                               },
                           new ConnectorConfigInfo
                               {
                                   name = Settings.AUTHORIZE_URL,
                                   value = "https://login.xero.com/identity/connect/authorize",
                                   type = ConnectorConfigInfoType.STRING,
                                   description = "The URL to authorize"
                               },
                           new ConnectorConfigInfo
                               {
                                   name = Settings.CLIENT_ID,
                                   value = "",
                                   type = ConnectorConfigInfoType.PASSWORD,
                                   description = "Client ID of OAuth2.0 App (App can be created from https://developer.xero.com/myapps)"
                               },
                           new ConnectorConfigInfo
                           {
                               name = Settings.CLIENT_SECRET,
                               value = "",
                               type = ConnectorConfigInfoType.PASSWORD,
                               description = "Client secret generated for OAuth2.0 App"
                           },
                           new ConnectorConfigInfo
                           {
                               name = Settings.REDIRECT_URI,
                               value = "",
                               type = ConnectorConfigInfoType.STRING,
                               description = "Redirect URI provided when OAuth2.0 App was created"
                           },
                           new ConnectorConfigInfo
                           {
                               name = Settings.ORGANIZATION_NAME,
                               value = "",
                               type = ConnectorConfigInfoType.STRING,
                               description = "Name of WFM organization"
                           },
                           new ConnectorConfigInfo
                               {
                                   name = Settings.USERNAME,
                                   value = "Enter your WorkflowMax username/email",
                                   type = ConnectorConfigInfoType.STRING,
                                   description = "Your WorkflowMax account username. Needed to import files uploaded to WorkflowMax."
                               },

                           new ConnectorConfigInfo
                               {
                                   name = Settings.PASSWORD,
                                   value = "",
                                   type = ConnectorConfigInfoType.PASSWORD,
                                   description = "Your WorkflowMax account password. Needed to import files uploaded to WorkflowMax."
                               },
                           new ConnectorConfigInfo
                               {
                                   name = Settings.EXCLUDED_JOB_STATES,
                                   value = "",
                                   type = ConnectorConfigInfoType.STRING,
                                   description =
                                       "Restricts the connector to skip pulling down jobs that are marked with certain states."
                               },
                           new ConnectorConfigInfo
                               {
                                   name = Settings.SANITISE_CLIENT_NAMES,
                                   value = "0",
                                   type = ConnectorConfigInfoType.BOOLEAN,
                                   description =
                                       "Whether or not to remove characters from client names that are not valid in Windows filenames."
                               },
                           new ConnectorConfigInfo
                               {
                                   name = Settings.DEFAULT_JOB,
                                   value = "Enter the name of a default job to store general data",
                                   type = ConnectorConfigInfoType.STRING,
                                   description =
                                       "The name of a default job to store general data. If the job does not exist, it will be created for you."
                               },
                           new ConnectorConfigInfo
                               {
                                   name = Settings.INVOICE_FOLDER,
                                   value = "Enter the folder path used to store invoices for jobs",
                                   type = ConnectorConfigInfoType.STRING,
                                   description =
                                       "The folder path used to store invoices within each job. If the path does not exist, it will be created for you."
                               },
                           new ConnectorConfigInfo
                               {
                                   name = Settings.DOCUMENTS_FOLDER,
                                   value = "",
                                   type = ConnectorConfigInfoType.STRING,
                                   description =
                                       "The folder path used to store documents within each job. If the path does not exist, it will be created for you."
                               },
                           new ConnectorConfigInfo
                               {
                                   name = Settings.SANITISE_CLIENT_NAMES,
                                   value = "0",
                                   type = ConnectorConfigInfoType.BOOLEAN,
                                   description =
                                       "Whether or not to remove characters from client names that are not valid in Windows filenames."
                               },
                           new ConnectorConfigInfo
                               {
                                   name = Settings.UPDATE_EXISTING_JOBS_ONLY,
                                   value = "0",
                                   type = ConnectorConfigInfoType.BOOLEAN,
                                   description =
                                       "Only updates matching oblazo Synergy Jobs, with all other jobs needing to be added through manual mode."
                               },
                           new ConnectorConfigInfo
                               {
                                   name = Settings.JOB_CALL_SIZE,
                                   value = "",
                                   type = ConnectorConfigInfoType.STRING,
                                   description =
                                       "(Advanced) The maximum number of months for each job call. Can prevent a single large job call from timing out."
                               },
                           new ConnectorConfigInfo
                                {
                                    name = Settings.EARLIEST_NOTE_DATE,
                                    value = "01/01/2000 00:00 AM",
                                    type = ConnectorConfigInfoType.STRING,
                                    description =
                                        "Restricts the connector to only pull down notes created after a certain date. Format is 'dd/MM/yyyy hh:mm tt'. e.g. 01/11/2020 06:30 AM"
                                },

                           #region Filter Sync
                           new ConnectorConfigInfo
                           {
                               name = Settings.ENTITIES_CREATED_IN_LAST_X_DAYS,
                               value = "",
                               type = ConnectorConfigInfoType.STRING,
                               description =
                                   "Restricts the connector to sync entities created in the last (X) number of days only."
                           },
                           new ConnectorConfigInfo
                           {
                               name = Settings.EARLIEST_CREATION_DATE,
                               value = "",
                               type = ConnectorConfigInfoType.STRING,
                               description =
                                   "Restricts the connector to only pull down entities created on or after a certain date."
                           },
                           new ConnectorConfigInfo
                           {
                               name = Settings.LATEST_CREATION_DATE,
                               value = "",
                               type = ConnectorConfigInfoType.STRING,
                               description =
                                   "Restricts the connector to only pull down entities created on or before a certain date."
                           }
                           #endregion
                       };
        }

        /// <summary>
        /// Builds the default link from each source field to a target attribute name, grouped by
        /// entity type. The three-argument form leaves the attribute type to the constructor, while
        /// the four-argument form names one: Boolean, Address, Date, Link, SQLite, Numeric or
        /// Integer. Target names such as WorkflowMax GUID repeat across all six data entity types,
        /// and they stay apart because each mapping also carries its entity type.
        /// </summary>
        public override IList<ConnectorDefaultMapping> GetDefaultMappings()
        {
            // Worked example: SourceFields.CLIENT_PROSPECT ("Client is a Prospect") becomes the
            // Boolean attribute Is a Prospect on CLIENT. The final entry has type CONTROL and null
            // source and target names.
            return new List<ConnectorDefaultMapping>
                       {
                           #region Client Mappings

                           new ConnectorDefaultMapping(ConnectorMappingEntityType.CLIENT, SourceFields.CLIENT_WORKFLOWMAX_GUID, "WorkflowMax GUID"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.CLIENT, SourceFields.CLIENT_WORKFLOWMAX_ID, "WorkflowMax ID"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.CLIENT, SourceFields.CLIENT_PHONE, "Phone"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.CLIENT, SourceFields.CLIENT_FAX, "Fax"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.CLIENT, SourceFields.CLIENT_REFERRAL_SOURCE, "Referral Source"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.CLIENT, SourceFields.CLIENT_EXPORT_CODE, "Export Code"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.CLIENT, SourceFields.CLIENT_PROSPECT, "Is a Prospect", AttributeType.Boolean),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.CLIENT, SourceFields.CLIENT_POSTAL_ADDRESS, "Postal Address", AttributeType.Address),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.CLIENT, SourceFields.CLIENT_ADDRESS, "Address", AttributeType.Address),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.CLIENT, SourceFields.CLIENT_WEBSITE, "Website"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.CLIENT, SourceFields.CLIENT_HYPERLINK, "Hyperlink"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.CLIENT, SourceFields.CLIENT_EMAIL, "Email"),

                           #endregion

                           #region Contact Mappings

                           new ConnectorDefaultMapping(ConnectorMappingEntityType.CONTACT, SourceFields.CONTACT_WORKFLOWMAX_GUID, "WorkflowMax GUID"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.CONTACT, SourceFields.CONTACT_WORKFLOWMAX_ID, "WorkflowMax ID"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.CONTACT, SourceFields.CONTACT_PHONE, "Phone"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.CONTACT, SourceFields.CONTACT_MOBILE, "Mobile"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.CONTACT, SourceFields.CONTACT_ADDRESS, "Contact Address"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.CONTACT, SourceFields.CONTACT_POSITION, "Position"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.CONTACT, SourceFields.CONTACT_SALUTATION, "Salutation"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.CONTACT, SourceFields.CONTACT_ADDRESSEE, "Addressee"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.CONTACT, SourceFields.CONTACT_PRIMARY, "Is Primary", AttributeType.Boolean),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.CONTACT, SourceFields.CONTACT_HYPERLINK, "Hyperlink"),

                           #endregion

                           #region Project Mappings

                           new ConnectorDefaultMapping(ConnectorMappingEntityType.PROJECT, SourceFields.PROJECT_WORKFLOWMAX_GUID, "WorkflowMax GUID"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.PROJECT, SourceFields.PROJECT_WORKFLOWMAX_ID, "WorkflowMax ID"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.PROJECT, SourceFields.PROJECT_DESCRIPTION, "Description"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.PROJECT, SourceFields.PROJECT_TYPE, "Type"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.PROJECT, SourceFields.PROJECT_CLIENT, "Client", AttributeType.Link),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.PROJECT, SourceFields.PROJECT_CLIENT_ORDER_NUMBER, "Client Order Number"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.PROJECT, SourceFields.PROJECT_STATE, "State"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.PROJECT, SourceFields.PROJECT_START_DATE, "Start Date", AttributeType.Date),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.PROJECT, SourceFields.PROJECT_DUE_DATE, "Due Date", AttributeType.Date),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.PROJECT, SourceFields.PROJECT_MANAGER, "Manager", AttributeType.SQLite),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.PROJECT, SourceFields.PROJECT_PARTNER, "Partner", AttributeType.SQLite),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.PROJECT, SourceFields.PROJECT_CONTACT, "Contact", AttributeType.SQLite),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.PROJECT, SourceFields.PROJECT_HYPERLINK, "Hyperlink"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.PROJECT, SourceFields.PROJECT_NAME, "Job Name"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.PROJECT, SourceFields.PROJECT_CLIENT_NAME, MANUAL_CLIENT_NAME),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.PROJECT, SourceFields.PROJECT_CLIENT_ADDRESS, "Client Address", AttributeType.Address),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.PROJECT, SourceFields.PROJECT_BUDGET, "Budget", AttributeType.Numeric),

                           #endregion

                           #region Task Mappings

                           new ConnectorDefaultMapping(ConnectorMappingEntityType.TASK, SourceFields.TASK_WORKFLOWMAX_GUID, "WorkflowMax GUID"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.TASK, SourceFields.TASK_WORKFLOWMAX_ID, "WorkflowMax ID"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.TASK, SourceFields.TASK_BILLABLE, "Billable", AttributeType.Boolean),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.TASK, SourceFields.TASK_ACTUAL_MINS, "Actual Minutes", AttributeType.Integer),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.TASK, SourceFields.TASK_ESTIMATED_MINS, "Estimated Minutes", AttributeType.Integer),

                           #endregion

                           #region File Mappings

                           new ConnectorDefaultMapping(ConnectorMappingEntityType.FILE, SourceFields.FILE_WORKFLOWMAX_GUID, "WorkflowMax GUID"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.FILE, SourceFields.FILE_WORKFLOWMAX_ID, "WorkflowMax ID"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.FILE, SourceFields.FILE_TITLE, "Title"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.FILE, SourceFields.FILE_DESCRIPTION, "Description"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.FILE, SourceFields.FILE_CREATED_BY, "Created By", AttributeType.SQLite),

                           #endregion

                           #region Folder Mappings

                           new ConnectorDefaultMapping(ConnectorMappingEntityType.FOLDER, SourceFields.FOLDER_WORKFLOWMAX_GUID, "WorkflowMax GUID"),
                           new ConnectorDefaultMapping(ConnectorMappingEntityType.FOLDER, SourceFields.FOLDER_WORKFLOWMAX_ID, "WorkflowMax ID"),

                           #endregion

                           new ConnectorDefaultMapping(ConnectorMappingEntityType.CONTROL, null, null)
                       };
        }

        /// <summary>
        /// Reads the small logo from the assembly's embedded resources. Any exception while reading
        /// is logged under the resource name and turned into a null result, so it does not reach
        /// the caller.
        /// </summary>
        public override byte[] GetLogoSmall(ILogger logger)
        {
            try
            {
                // If no resource has this name, GetManifestResourceStream yields null, and that
                // null is what GetResourceImageBytes receives.
                return GetResourceImageBytes(Assembly.GetExecutingAssembly().GetManifestResourceStream(SMALL_LOGO));
            }
            catch (Exception ex)
            {
                // The resource name serves as the log message, so the log shows which logo failed.
                logger.LogException(SMALL_LOGO, ex);
                return null;
            }
        }

        /// <summary>
        /// Same steps as GetLogoSmall, applied to the large logo resource.
        /// </summary>
        public override byte[] GetLogoLarge(ILogger logger)
        {
            try
            {
                return GetResourceImageBytes(Assembly.GetExecutingAssembly().GetManifestResourceStream(LARGE_LOGO));
            }
            catch (Exception ex)
            {
                logger.LogException(LARGE_LOGO, ex);
                return null;
            }
        }

        /// <summary>
        /// Fixed download page address, returned as is.
        /// </summary>
        public override string GetDownloadLink()
        {
            return @"http://www.connectors-download.example/downloads/connectors#wfm";
        }

        /// <summary>
        /// Describes single-record manual mode: three inputs, each tied to an entity type and to
        /// the source field its value is matched against. The Selected list starts empty.
        /// </summary>
        public override ConnectorManualModeSetup GetTestModeSetup()
        {
            return new ConnectorManualModeSetup
                       {
                           IsSupported = true,
                           Settings = new List<ConnectorManualModeSetting>
                                          {
                                              new ConnectorManualModeSetting
                                                  {
                                                      // Matched against PROJECT_WORKFLOWMAX_ID, which is
                                                      // why the help text asks for the full job number
                                                      // including any letters. The staff and client inputs
                                                      // instead use the literal field names Email and
                                                      // Name.
                                                      Name = MANUAL_JOB_NUMBER,
                                                      Type = ConnectorMappingEntityType.PROJECT,
                                                      SourceField = SourceFields.PROJECT_WORKFLOWMAX_ID,
                                                      Description = "Enter the full job number (including any letters) of a single job to import from WorkflowMax"
                                                  },
                                              new ConnectorManualModeSetting
                                                  {
                                                      Name = MANUAL_STAFF_EMAIL,
                                                      Type = ConnectorMappingEntityType.CONTACT,
                                                      SourceField = "Email",
                                                      Description = "Enter the exact email address of a single staff member to import from WorkflowMax"
                                                  },
                                              new ConnectorManualModeSetting
                                                  {
                                                      Name = MANUAL_CLIENT_NAME,
                                                      Type = ConnectorMappingEntityType.CLIENT,
                                                      SourceField = "Name",
                                                      Description = "Enter the exact name of a single client company to import from WorkflowMax"
                                                  }
                                          },
                           Selected = new List<ConnectorManualModeSetting>()
                       };
        }

        /// <summary>
        /// Turns custom fields on and sets no further options.
        /// </summary>
        public override ConnectorCustomFieldSettings GetCustomFieldSettings()
        {
            return new ConnectorCustomFieldSettings
            {
                IsSupported = true
            };
        }

        /// <summary>
        /// Reports that a connection test is offered for this connector.
        /// </summary>
        public override bool ConnectionTestSupported()
        {
            return true;
        }
    }
}
