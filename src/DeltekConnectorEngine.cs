/*
 * Pulls employees, external contacts, firms and projects from a paged REST API through APIService
 * and turns them into import-model contacts, companies and projects in ImportModel. MyExtractData
 * opens the service, loads the mapped custom-field definitions, then runs either a full import or
 * a test-mode import built from per-field filter values. The entity lists are dictionaries keyed
 * by the source record Id, so import order matters. Employees come first so that supervisors,
 * owners and project roles can be resolved. Contacts come before firms so each firm can pick up
 * its staff, and projects come last. References held in custom fields are queued and resolved only
 * after every list is loaded.
 */
using Contracts.Data;
using Contracts.Data.ImportModel;
using SynergyServerScripting.Connectors;
using System;
using System.Collections.Generic;
using System.Linq;
using Attribute = Contracts.Data.ImportModel.Attribute;
using DeltekProject = ConnectorDeltek.Project;
using ImportProject = Contracts.Data.ImportModel.Project;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace ConnectorDeltek
{
    /// <summary>
    /// Engine state lives in instance fields and only grows during a run, so one instance is meant
    /// to serve a single extraction.
    /// </summary>
    public class DeltekConnectorEngine : BaseConnectorEngine
    {
        /// <summary>
        /// Custom-field values that point at another employee, contact or firm. They are queued by
        /// GetAttributesFromCustomFields and resolved by LoadEntityCustomFields once all lookup
        /// dictionaries are filled.
        /// </summary>
        private readonly List<EntityCustomField> _entity_custom_fields = new List<EntityCustomField>();
        /// <summary>
        /// The employee, contact, company and project dictionaries below are all keyed by the Id
        /// the API returns, which is also what projects and custom fields use to refer to them.
        /// </summary>
        private Dictionary<string, Company> _companies = new Dictionary<string, Company>();
        private Dictionary<string, Contact> _employees = new Dictionary<string, Contact>();
        private Dictionary<string, Contact> _external_contacts = new Dictionary<string, Contact>();
        private Dictionary<string, ImportProject> _projects = new Dictionary<string, ImportProject>();

        /// <summary>
        /// Client Id mapped to the (contact Id, Contact) pairs read for that client. It is filled
        /// by ImportExternalContacts and read by ImportCompanies, so staff only reach a firm if its
        /// contacts were imported before it.
        /// </summary>
        private Dictionary<string, List<(string, Contact)>> _company_staff = new Dictionary<string, List<(string, Contact)>>();
        
        /// <summary>
        /// The next three dictionaries hold only the records that a project refers to, filled while
        /// projects are read. PerformFullImport uses them when the associated-only option is on.
        /// </summary>
        private Dictionary<string, Contact> _associated_employees = new Dictionary<string, Contact>();
        private Dictionary<string, Contact> _associated_external_contacts = new Dictionary<string, Contact>();
        private Dictionary<string, Company> _associated_companies = new Dictionary<string, Company>();        

        /// <summary>
        /// Firm names already accepted in this run. A later firm whose name matches exactly is
        /// logged and not added.
        /// </summary>
        private List<string> _company_blacklist = new List<string>();
        /// <summary>
        /// Mapped custom-field definitions per source entity type. A type has no entry when its
        /// target entity is excluded, and an empty list when none of its custom fields are mapped.
        /// </summary>
        private Dictionary<MappingHelper.DeltekEntityType, List<CustomFieldItem>> _custom_fields = new Dictionary<MappingHelper.DeltekEntityType, List<CustomFieldItem>>();
        /// <summary>
        /// Holds the last-run timestamp as a string under a single key, read and written through
        /// LastUpdatedDateTime.
        /// </summary>
        private Dictionary<string, string> _server_settings = new Dictionary<string, string>();

        protected readonly ModelRoot ImportModel;

        /// <summary>
        /// The three filter sets are only filled from test-mode settings and only drive
        /// PerformManualImport.
        /// </summary>
        private HashSet<string> _company_name_filters = new HashSet<string>();
        private HashSet<string> _contact_email_filters = new HashSet<string>();
        private HashSet<string> _project_number_filters = new HashSet<string>();

        /// <summary>
        /// Find-only placeholder for the run-as user. It is created in LoadAccessSettings and
        /// flagged in ApplyTestModeFiltering, so that method relies on the settings having been
        /// loaded first.
        /// </summary>
        private Contact _admin_user;

        public DeltekConnectorEngine(ConnectorInfo connector_instance, ILogger logger, ConnectorRunType connector_run_type, List<ConnectorManualModeSetting> manual_mode_settings = null, List<ConnectorMappingExclusion> mapping_exclusions = null)
            : base(connector_instance, logger, connector_run_type, manual_mode_settings, mapping_exclusions)
        {
            ImportModel = new ModelRoot();
            // Seeding the key lets the LastUpdatedDateTime getter index it without a missing-key
            // exception. The empty value reads back as DateTime.MinValue, meaning no earlier run.
            _server_settings.Add("DeltekLastUpdatedDate", "");
        }

        public DeltekConnectorEngine(ConnectorInfo connector_instance, ILogger logger, ConnectorRunType connector_run_type) :
            this(connector_instance, logger, connector_run_type, null, null)
        { }

        #region Override Methods

        protected override int EngineRevision => 9;

        public override Dictionary<string, string> RequiredServerSettings { get => _server_settings; set => _server_settings = value; }

        /// <summary>
        /// Reads the test-mode filters, opens the service, loads custom-field definitions and runs
        /// one of the two import paths. It returns the same ModelRoot instance the imports filled.
        /// </summary>
        public override ModelRoot MyExtractData()
        {
            // Each set is empty when no matching manual-mode setting exists, so a manual run with
            // no filters imports nothing apart from lookups.
            _company_name_filters = GetTestModeSettingValues("Client Name");
            _contact_email_filters = GetTestModeSettingValues("Contact Email");
            _project_number_filters = GetTestModeSettingValues("Job Number");

            // The using block disposes the service when the method returns or throws.
            using (APIService service = LoadAccessSettings())
            {

                // This must run before any Import* call, because each of them reads _custom_fields
                // to decide whether to build custom attributes.
                LoadCustomFields(service);

                if (_connector_run_type != ConnectorRunType.Manual)
                {
                    // The timestamp is taken before the import starts, so a project changed
                    // during the run is fetched again next time.
                    var import_started = DateTime.UtcNow;
                    PerformFullImport(service);
                    // Only reached when PerformFullImport returns normally. A failed run keeps the
                    // previous timestamp, and manual runs never change it.
                    LastUpdatedDateTime = import_started;
                }
                else
                {
                    PerformManualImport(service);
                }

                return ImportModel;
            }
        }

        /// <summary>
        /// Imports in dependency order: employees, then contacts, then firms, then projects, then
        /// deferred custom-field references. It then copies either every record or only
        /// project-linked ones into ImportModel.
        /// </summary>
        public void PerformFullImport(APIService service)
        {
            ImportEmployeeContacts(service);
            ImportExternalContacts(service);
            ImportCompanies(service);
            ImportProjects(service);            
            // Run after all four imports so that employee, contact and firm references in custom
            // fields can find their targets, whatever order the records arrived in.
            LoadEntityCustomFields();
            // Projects are always copied, whichever contact and company option is set.
            foreach (var p in _projects)
            {
                ImportModel.Projects.Add(p.Value);
            }

            //Setting out of the UI was returning "0" and "1" instead of 0 and 1
            var only_associated_with_projects = _connector_instance.configuration.FirstOrDefault(c => c.name == "Only import Companies/Contacts associated with imported jobs")?.value == "1";
            // A missing setting yields null, which is not "1", so by default every employee,
            // contact and company is exported.
            if (!only_associated_with_projects)
            {
                foreach (var e in _employees)
                {
                    ImportModel.Contacts.Add(e.Value);
                }

                foreach (var e in _external_contacts)
                {
                    ImportModel.Contacts.Add(e.Value);
                }

                foreach (var c in _companies)
                {
                    ImportModel.Companies.Add(c.Value);
                }
            }
            else
            {
                // The associated sets hold employees named as project manager, principal or
                // supervisor, plus the client and billing-client firms, their staff contacts and
                // billing contacts. Anything referenced only through custom fields is not
                // included.
                foreach (var e in _associated_employees)
                {
                    ImportModel.Contacts.Add(e.Value);
                }

                foreach (var e in _associated_external_contacts)
                {
                    ImportModel.Contacts.Add(e.Value);
                }

                foreach (var c in _associated_companies)
                {
                    ImportModel.Companies.Add(c.Value);
                }
            }
        }

        /// <summary>
        /// Test-mode import driven by the filter sets. Contacts are fetched by email, firms by
        /// name, then the firms those contacts belong to, then contacts of the named firms, then
        /// projects by number. Everything collected is copied to the model.
        /// </summary>
        public void PerformManualImport(APIService service)
        {
            _logger.LogMessage("Import contacts started", LogLevel.Info);

            // Each email is looked up among both employees and external contacts, since the
            // address may belong to either.
            foreach (var email in _contact_email_filters)
            {
                ImportEmployeeContacts(service, "Email", email);
                ImportExternalContacts(service, "Email", email);
            }
            _logger.LogMessage("Import contacts finished", LogLevel.Info);

            _logger.LogMessage("Import companies started", LogLevel.Info);
            foreach (var name in _company_name_filters)
            {
                ImportCompanies(service, "Name", name);
            }
            _logger.LogMessage("Import companies finished", LogLevel.Info);

            _logger.LogMessage("Import associated companies started", LogLevel.Info);
            // Client Ids referenced by contacts read so far that are not yet in _companies. For
            // example, a contact with ClientId C7 found by email causes firm C7 to be fetched by
            // ClientID.
            var additional_companies = _company_staff.Keys.Where(k => !_companies.ContainsKey(k)).ToHashSet();
            foreach (var client_id in additional_companies)
            {
                ImportCompanies(service, "ClientID", client_id);
            }
            _logger.LogMessage("Import associated companies finished", LogLevel.Info);

            // Only firms whose name equals a name filter, ignoring case, get all their contacts
            // fetched. Firms pulled in through the ClientID step above are left out unless their
            // name also matches.
            var companies_to_import_contacts_for = _companies.Where(c => _company_name_filters.Any(f => f.Equals(c.Value.Name, StringComparison.OrdinalIgnoreCase))).ToHashSet();
            _logger.LogMessage("Import associated contacts started", LogLevel.Info);
            foreach (var c in companies_to_import_contacts_for)
            {
                // Contacts already read by email are skipped inside ImportExternalContacts, so
                // this step only adds new contacts of the firm.
                ImportExternalContacts(service, "ClientID", c.Key);
            }
            _logger.LogMessage("Import associated contacts finished", LogLevel.Info);

            _logger.LogMessage("Import projects started", LogLevel.Info);
            foreach (var number in _project_number_filters)
            {
                // GenerateProjectFilter combines each number with the active-only, date and custom
                // filters, so a number can still return nothing if those exclude it.
                ImportProjects(service, "WBSNumber", number);
            }
            _logger.LogMessage("Import projects finished", LogLevel.Info);
            // Same resolution step as in the full import. References to records outside the
            // filtered sets resolve to nothing.
            LoadEntityCustomFields();

            // No associated-only choice here: every record gathered by the filters and the
            // on-demand lookups in ImportProjects goes into the model.
            foreach (var e in _employees)
            {
                ImportModel.Contacts.Add(e.Value);
            }

            foreach (var e in _external_contacts)
            {
                ImportModel.Contacts.Add(e.Value);
            }

            foreach (var c in _companies)
            {
                ImportModel.Companies.Add(c.Value);
            }

            foreach (var p in _projects)
            {
                ImportModel.Projects.Add(p.Value);
            }
        }

        /// <summary>
        /// Builds the service, which validates the configuration, then logs the configured cultures
        /// and checks the token. Any failure surfaces as an exception to the caller.
        /// </summary>
        protected override void MyConnectionTest()
        {
            using (var service = LoadAccessSettings())
            {
                service.LogConfiguredCultures();
                service.CheckToken();
            }
        }

        /// <summary>
        /// Lists the available custom fields for mapping setup. Employee and contact fields both
        /// map to the Contact entity type.
        /// </summary>
        protected override List<ConnectorCustomField> MyExtractPreLoadAttributes()
        {
            using (APIService service = LoadAccessSettings())
            {
                var extracted_attributes = new List<ConnectorCustomField>();
                _logger.LogMessage("Extract pre load attributes started", LogLevel.Trace);

                // Each entity type has its own try block, so a failure fetching one type is logged
                // and the fields of the other types are still returned.
                try
                {
                    var project_fields = service.GetCustomFields(MappingHelper.DeltekEntityType.Project);
                    var converted_project_fields = project_fields.Select(x => new ConnectorCustomField(ConnectorMappingEntityType.Project, x.DisplayName, x.SystemName, MappingHelper.GetAttributeTypes(x.Type)));
                    extracted_attributes.AddRange(converted_project_fields);
                }
                catch (Exception ex)
                {
                    _logger.LogMessage("Error gathering Project Custom Fields:- " + ex.Message, LogLevel.Error);
                }

                try
                {
                    var contact_fields = service.GetCustomFields(MappingHelper.DeltekEntityType.Employee);
                    var converted_contact_fields = contact_fields.Select(x => new ConnectorCustomField(ConnectorMappingEntityType.Contact, x.DisplayName, x.SystemName, MappingHelper.GetAttributeTypes(x.Type)));
                    extracted_attributes.AddRange(converted_contact_fields);
                }
                catch (Exception ex)
                {
                    _logger.LogMessage("Error gathering Contact Custom Fields:- " + ex.Message, LogLevel.Error);
                }

                try
                {
                    var external_contact_fields = service.GetCustomFields(MappingHelper.DeltekEntityType.Contact);
                    var converted_contact_fields = external_contact_fields.Select(x => new ConnectorCustomField(ConnectorMappingEntityType.Contact, x.DisplayName, x.SystemName, MappingHelper.GetAttributeTypes(x.Type)));
                    extracted_attributes.AddRange(converted_contact_fields);
                }
                catch (Exception ex)
                {
                    _logger.LogMessage("Error gathering Contact Custom Fields:- " + ex.Message, LogLevel.Error);
                }

                try
                {
                    var company_fields = service.GetCustomFields(MappingHelper.DeltekEntityType.Company);
                    var converted_company_fields = company_fields.Select(x => new ConnectorCustomField(ConnectorMappingEntityType.Company, x.DisplayName, x.SystemName, MappingHelper.GetAttributeTypes(x.Type)));
                    extracted_attributes.AddRange(converted_company_fields);
                }
                catch (Exception ex)
                {
                    _logger.LogMessage("Error gathering Company Custom Fields:- " + ex.Message, LogLevel.Error);
                }

                return extracted_attributes;
            }
        }

        /// <summary>
        /// Fixed licence identifier for this connector; the engine always reports that a licence is
        /// required.
        /// </summary>
        public override ConnectorLicenseDetail GetLicenseDetail()
        {
            return new ConnectorLicenseDetail
            {
                ConnectorLicenseId = new Guid("AD2502C5-A8FF-40EC-ABCE-A89D9320A075"),
                RequiresLicense = true
            };
        }

        #endregion

        #region Membership Methods that are unique to Deltek

        /// <summary>
        /// Time of the last successful full import, stored as text in _server_settings.
        /// </summary>
        public DateTime LastUpdatedDateTime
        {
            get
            {
                var date = DateTime.MinValue;
                var date_string = _server_settings["DeltekLastUpdatedDate"];
                if (!string.IsNullOrWhiteSpace(date_string))
                {
                    // On an unparseable string TryParse sets date to its default, which is
                    // DateTime.MinValue, so an unreadable value acts like no previous run.
                    DateTime.TryParse(date_string, out date);
                }
                return date;
            }
            // The "G" pattern uses the current culture and drops fractional seconds. The stored
            // UTC clock time reads back with an unspecified Kind, and GenerateProjectFilter
            // compares it with UTC values.
            set => _server_settings["DeltekLastUpdatedDate"] = value.ToString("G");
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Builds the APIService from the connector configuration. It checks required fields, the
        /// URL placeholder and the culture format, and throws with a logged message on the first
        /// failure. It also creates _admin_user from the run-as user Id as a side effect.
        /// </summary>
        private APIService LoadAccessSettings()
        {
            var base_url = string.Empty;
            var authDetails = new AuthDetails();

            _logger.LogMessage("Load Access settings started", LogLevel.Trace);

            // Find-only import mode, so the run-as user is matched to an existing record rather
            // than created.
            _admin_user = new Contact { ImportMode = ImportMode.FindOnlyUsingMatchingRules };
            _admin_user.IdentifyByEntityID(_connector_instance.run_as_user_id);

            foreach (var c in _connector_instance.configuration)
            {
                if (c != null)
                {
                    // Only configuration entries that are present are checked, so a required field
                    // with no entry at all passes this test.
                    if (Settings.RequiredFields.Contains(c.name) && string.IsNullOrEmpty(c.value))
                    {
                        var message = $"The required configuration field [{c.name}] has not been filled. Connector will not run.";
                        _logger.LogMessage(message, LogLevel.Error);
                        throw new Exception(message);
                    }

                    // Names not listed here are ignored by this method; other settings are read
                    // later by name.
                    switch (c.name)
                    {
                        case "Consumer Key":
                            authDetails.ClientId = c.value;
                            break;
                        case "Consumer Secret":
                            authDetails.ClientSecret = c.value;
                            break;
                        case "Base URL":
                            base_url = c.value;
                            break;
                        case "Database":
                            authDetails.Database = c.value;
                            break;
                        case "Deltek Username":
                            authDetails.Username = c.value;
                            break;
                        case "Deltek Password":
                            authDetails.Password = c.value;
                            break;
                        case "Language/Culture":
                            authDetails.Culture = c.value;
                            break;
                    }
                }
            }

            // The unedited placeholder URL is rejected before any request is made.
            if (base_url.Equals("https://{domain}.deltekfirst.com/{domain}/api"))
            {
                var message = $"Domain has not been configured for the Deltek Connector's base url configuration";
                _logger.LogMessage(message, LogLevel.Error);
                throw new Exception(message);
            }

            if (!string.IsNullOrWhiteSpace(base_url) && base_url.EndsWith("/") && base_url.Length > 1)
            {
                base_url = base_url.Substring(0, base_url.Length - 1);
            }

            // A null culture is matched as an empty string so Regex.Match has input. An empty
            // culture passes, while "en-AU" passes and "en_AU" or "en" throw.
            var match = Regex.Match(authDetails.Culture ?? "", "^[a-zA-Z]{2}-[a-zA-Z]{2}$");
            if (!string.IsNullOrWhiteSpace(authDetails.Culture) && !match.Success)
            {
                var message = $"Culture must be in the format 'xx-XX' (e.g. en-AU, en-GB etc.)";
                _logger.LogMessage(message, LogLevel.Error);
                throw new Exception(message);
            }

            _logger.LogMessage("Load Access settings finished", LogLevel.Trace);
            // If there was no Base URL entry, base_url is still empty here and the Uri constructor
            // throws UriFormatException.
            return new APIService(authDetails, new Uri(base_url), _logger);
        }

        /// <summary>
        /// Resolves each queued reference by looking up its stored Id in the dictionary for its
        /// field type. When the Id is found, an attribute named after the field's display name is
        /// added to the owning entity. Ids that were never imported are skipped silently.
        /// </summary>
        private void LoadEntityCustomFields()
        {
            foreach (var entity_field in _entity_custom_fields)
            {
                switch (entity_field.Item.Type)
                {
                    case MappingHelper.FieldType.Employee:
                        if (_employees.TryGetValue(entity_field.Id, out var employee))
                        {
                            entity_field.Entity.Attributes.Add(CreateAttrib(entity_field.Item.DisplayName, employee));
                        }
                        break;
                    case MappingHelper.FieldType.Contact:
                        if (_external_contacts.TryGetValue(entity_field.Id, out var contact))
                        {
                            entity_field.Entity.Attributes.Add(CreateAttrib(entity_field.Item.DisplayName, contact));
                        }
                        break;
                    case MappingHelper.FieldType.Firm:
                        if (_companies.TryGetValue(entity_field.Id, out var company))
                        {
                            entity_field.Entity.Attributes.Add(CreateAttrib(entity_field.Item.DisplayName, company));
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Fetches definitions only for entity types that are not excluded. Employee and contact
        /// definitions are both gated by the Contact exclusion because both become Contact records.
        /// </summary>
        private void LoadCustomFields(APIService service)
        {
            #region Custom Fields

            if (!EntityIsExcluded(ConnectorMappingEntityType.Contact))
            {
                _custom_fields[MappingHelper.DeltekEntityType.Employee] = GetMappedCustomFields(MappingHelper.DeltekEntityType.Employee, ConnectorMappingEntityType.Contact, service);
                _custom_fields[MappingHelper.DeltekEntityType.Contact] = GetMappedCustomFields(MappingHelper.DeltekEntityType.Contact, ConnectorMappingEntityType.Contact, service);
            }

            if (!EntityIsExcluded(ConnectorMappingEntityType.Company))
            {
                _custom_fields[MappingHelper.DeltekEntityType.Company] = GetMappedCustomFields(MappingHelper.DeltekEntityType.Company, ConnectorMappingEntityType.Company, service);
            }

            if (!EntityIsExcluded(ConnectorMappingEntityType.Project))
            {
                _custom_fields[MappingHelper.DeltekEntityType.Project] = GetMappedCustomFields(MappingHelper.DeltekEntityType.Project, ConnectorMappingEntityType.Project, service);
            }

            #endregion
        }

        /// <summary>
        /// True when any mapping uses the given source field. The Import* methods use it to skip a
        /// whole entity type whose ID attribute is unmapped.
        /// </summary>
        private bool IsSourceFieldMapped(string source_field)
        {
            return _connector_instance?.mappings != null && _connector_instance.mappings.Any(m => m.source_field == source_field);
        }

        /// <summary>
        /// Returns true only if this entity type has default custom-field mappings and at least one
        /// mapping with a non-null attribute id shares a source field with any default mapping.
        /// Otherwise GetMappedCustomFields returns an empty list without calling the API.
        /// </summary>
        private bool CustomFieldsAreMapped(ConnectorMappingEntityType entity_type)
        {
            if (_connector_instance.custom_field_default_mappings == null)
            {
                return false;
            }

            var default_mappings = _connector_instance.custom_field_default_mappings.Where(m => m.entity_type == entity_type);
            if (!default_mappings.Any())
            {
                return false;
            }

            // Joins mappings to default mappings on source_field; this join does not filter by
            // entity_type.
            var mapped_default_mappings =
                from m in _connector_instance.mappings
                from f in _connector_instance.custom_field_default_mappings
                where m.source_field == f.source_field
                   && m.attributeid != null
                select f;

            return mapped_default_mappings.Any();
        }

        /// <summary>
        /// Turns one record's raw JSON into attributes for the given custom-field definitions.
        /// Blank values are skipped. Checkbox, date, datetime and dropdown values are converted,
        /// and other types pass through as strings. References to firms, contacts or employees are
        /// queued against the entity instead of returned.
        /// </summary>
        private List<Attribute> GetAttributesFromCustomFields(JToken data, List<CustomFieldItem> fields, AttributedImportEntity entity, MappingHelper.DeltekEntityType entity_type, APIService service)
        {
            var attribs = new List<Attribute>();
            foreach (var field in fields)
            {
                var str_val = data[field.SystemName]?.ToString();
                if (string.IsNullOrWhiteSpace(str_val)) { continue; }
                object val;
                switch (field.Type)
                {
                    case MappingHelper.FieldType.Checkbox:
                        // Only "Y" in either case counts as true; "N" or any other non-blank text
                        // becomes false.
                        val = str_val.Equals("y", StringComparison.InvariantCultureIgnoreCase);
                        break;
                    case MappingHelper.FieldType.Date:
                        // Date fields are labelled local and datetime fields UTC, in line with how
                        // the project dates are read.
                        val = MappingHelper.GetDate(str_val, DateTimeKind.Local);
                        break;
                    case MappingHelper.FieldType.Datetime:
                        val = MappingHelper.GetDate(str_val, DateTimeKind.Utc);
                        break;
                    case MappingHelper.FieldType.Dropdown:
                        var dropdowns = service.GetDropdownValues(entity_type, field.SystemName);
                        // The stored code is swapped for its display value. If the list is null or
                        // no code matches, the raw code is kept.
                        val = dropdowns?.FirstOrDefault(x => x.Code.Equals(str_val))?.Value ?? str_val;
                        break;
                    case MappingHelper.FieldType.Firm:
                    case MappingHelper.FieldType.Contact:
                    case MappingHelper.FieldType.Employee:
                        _entity_custom_fields.Add(new EntityCustomField(field, str_val, entity));
                        // continue skips the Add below, because the attribute is created later by
                        // LoadEntityCustomFields once the target is known.
                        continue;
                    default:
                        val = str_val;
                        break;
                }
                attribs.Add(CreateAttrib(field.DisplayName, val));
            }
            return attribs;
        }

        /// <summary>
        /// Returns the source field names of this type's default mappings that are used by some
        /// mapping. They are compared with the custom fields' display names below.
        /// </summary>
        private List<string> GetMappedCustomFieldNames(ConnectorMappingEntityType type)
            => _connector_instance.custom_field_default_mappings
                .Where(x => x.entity_type == type && _connector_instance.mappings.Any(y => y.source_field == x.source_field))
                .Select(x => x.source_field)
                .ToList();

        private List<CustomFieldItem> GetMappedCustomFields(MappingHelper.DeltekEntityType type, ConnectorMappingEntityType synergy_type, APIService service)
        {
            var custom_fields = new List<CustomFieldItem>();

            if (CustomFieldsAreMapped(synergy_type) == false)
            {
                return custom_fields;
            }

            _logger.LogMessage(string.Format("Retrieving {0} custom field mappings", type), LogLevel.Trace);
            var mapped_fields = GetMappedCustomFieldNames(synergy_type);
            // Matching is on DisplayName, so a renamed field in the source system drops out of the
            // mapped set.
            custom_fields = service.GetCustomFields(type).Where(x => mapped_fields.Contains(x.DisplayName)).ToList();
            _logger.LogMessage(string.Format("{0} custom field mappings retrieved.", type), LogLevel.Trace);

            return custom_fields;
        }

        /// <summary>
        /// Copies the staff contacts of one firm into the associated-contact set, so the
        /// associated-only export carries the people of each client a project uses.
        /// </summary>
        private void AddAssociatedCompanyContacts(string client_id)
        {
            if (!_company_staff.TryGetValue(client_id, out var associated_contacts)) { return; }
            foreach (var staff in associated_contacts)
            {
                var id = staff.Item1;
                if (_external_contacts.TryGetValue(id, out var external_contact))
                {
                    _associated_external_contacts[id] = external_contact;
                }
            }
        }

        /// <summary>
        /// Builds the project query string. Filter clauses are numbered from 0 through idx, which
        /// is incremented after each one so clauses never collide. With active-only on and a 7-day
        /// window, the result is wbstype=WBS1 followed by clause 0 for Status = A and clause 1 for
        /// CreateDate later than seven days ago.
        /// </summary>
        private string GenerateProjectFilter(APIService service, string manual_filter_name = null, string manual_filter_value = null)
        {
            // Always filter to WBS1 via the wbstype param (in case WBS2/WBS3 are used in Deltek projects system)
            var filter = "wbstype=WBS1";
            var idx = 0;

            // Only active projects setting
            var active_only = _connector_instance.configuration.FirstOrDefault(c => c.name == "Import active jobs only")?.value == "1";
            if (active_only)
            {
                // The operator value is "=", which produces the doubled "==" in the text.
                filter += $"&filterHash[{idx}][name]=Status&filterHash[{idx}][opp]==&filterHash[{idx}][value]=A";
                idx++;
            }

            if (!string.IsNullOrWhiteSpace(manual_filter_name) && !string.IsNullOrWhiteSpace(manual_filter_value))
            {
                // The manual filter value is escaped and carries no operator clause.
                filter += $"&filterHash[{idx}][name]={manual_filter_name}&filterHash[{idx}][value]={Uri.EscapeDataString(manual_filter_value)}";
                idx++;
            }

            // Only changed projects setting
            var import_lastupdated_only = _connector_instance.configuration.FirstOrDefault(c => c.name == "Only import the jobs created/updated after the last connector run")?.value == "1";
            var import_with_lastupdated_value = _connector_instance.configuration.FirstOrDefault(c => c.name == "Only import jobs created/updated in the last (X) number of days")?.value;
            var import_with_lastupdated_value_num = 0;
            // Throws for non-numeric text, negative numbers and the literal "0". An empty value
            // and positive integers pass; for example "14" sets the count to 14.
            if (!(string.IsNullOrWhiteSpace(import_with_lastupdated_value) || int.TryParse(import_with_lastupdated_value, out import_with_lastupdated_value_num))
                || (import_with_lastupdated_value_num < 0) || (import_with_lastupdated_value?.Trim() == "0"))
            {
                throw new Exception("The input [Only import jobs created/updated in the last (X) number of days] must be set to a valid number greater than zero, or empty");
            }

            DateTime days_filter = DateTime.MinValue;
            DateTime last_import_filter = DateTime.MinValue;

            if(import_with_lastupdated_value_num > 0)
            {
                // For example, a count of 30 filters from thirty days before now in UTC.
                days_filter = DateTime.UtcNow.AddDays(-import_with_lastupdated_value_num);
            }

            if (import_lastupdated_only)
            {
                last_import_filter = LastUpdatedDateTime;
            }

            // The later of the two cut-offs wins. With a 7-day window and a last run two days ago,
            // the last-run time is used because it excludes more.
            var last_updated_filter = DateTime.Compare(days_filter, last_import_filter) > 0 ? days_filter : last_import_filter;

            // Add filter if we actually have a date to filter with
            if (last_updated_filter > DateTime.MinValue)
            {
                // The option picks the modified-date column; otherwise only creation date is
                // compared, so edits to older projects are not caught.
                var column = _connector_instance.configuration.FirstOrDefault(c => c.name == "Include last updated date in date range filter")?.value == "1" ? "ModDate" : "CreateDate";
                filter += $"&filterHash[{idx}][name]={column}&filterHash[{idx}][opp]=>&filterHash[{idx}][value]={last_updated_filter:yyyy-MM-ddTHH:mm:ss}";
                idx++;
            }

            // Add custom filter
            var field_name = _connector_instance.configuration.FirstOrDefault(c => c.name == "Filter field name")?.value;
            var field_value = _connector_instance.configuration.FirstOrDefault(c => c.name == "Filter field value")?.value;
            // The custom clause is added only when a field name is set; its value may be empty.
            if (!string.IsNullOrWhiteSpace(field_name))
            {
                var convert_field_value = _connector_instance.configuration.FirstOrDefault(c => c.name == "Convert filter field dropdown value?")?.value == "1";
                if (convert_field_value)
                {
                    // Names starting with "Cust" are read as user-defined dropdowns whose display
                    // value is looked up for a code. Other names use the code table of that field.
                    if (field_name.StartsWith("Cust", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var dropdowns = service.GetDropdownValues(MappingHelper.DeltekEntityType.Project, field_name);
                        field_value = dropdowns.FirstOrDefault(x => x.Value.Equals(field_value))?.Code ?? field_value;
                    }
                    else
                    {
                        var code_table_dropdowns = service.GetCodeTableValues(field_name);
                        // When nothing matches, FirstOrDefault yields the default pair whose Key
                        // is null, so the typed value is kept.
                        field_value = code_table_dropdowns.FirstOrDefault(x => x.Value.Equals(field_value)).Key ?? field_value;
                    }
                }
                filter += $"&filterHash[{idx}][name]={field_name}&filterHash[{idx}][value]={field_value}";
            }

            return filter;
        }

        private HashSet<string> GetTestModeSettingValues(string setting_name)
            => _manual_mode_settings?
                .Where(s => s != null && s.Name == setting_name && !string.IsNullOrWhiteSpace(s.Value))
                .Select(s => s.Value.Trim())?
                .ToHashSet() ?? new HashSet<string>();

        #endregion

        /// <summary>
        /// Pages through the employee endpoint, optionally filtered by one field. Each named
        /// employee becomes a Contact keyed by Id in _employees. Supervisors not yet read when an
        /// employee arrives are linked after the last page.
        /// </summary>
        private void ImportEmployeeContacts(APIService service, string filter_name = null, string filter_value = null)
        {
            // Employees are imported as Contacts, so a Contact exclusion or an unmapped contact ID
            // attribute stops the whole method.
            if (EntityIsExcluded(ConnectorMappingEntityType.Contact)) { return; }

            if (!IsSourceFieldMapped("Deltek Contact ID"))
            {
                _logger.LogMessage("Import employee contacts skipped. Deltek Contact ID is not mapped.", LogLevel.Info);
                return;
            }

            if (_connector_run_type != ConnectorRunType.Manual) { _logger.LogMessage("Import employee contacts started", LogLevel.Info); }

            // Pairs of (employee Id, supervisor Id) whose supervisor had not been read when the
            // employee was built.
            var deferred_supervisor = new List<(string, string)>();

            var endpoint = "/employee";
            if (!string.IsNullOrWhiteSpace(filter_name) && !string.IsNullOrWhiteSpace(filter_value))
            {
                // Only one filter clause is supported here; both name and value must be non-blank
                // or the endpoint is left unfiltered.
                endpoint += $"?filterHash[0][name]={filter_name}&filterHash[0][value]={Uri.EscapeDataString(filter_value)}";
            }

            int page = 1;
            while (true)
            {
                // Post-increment requests page 1 first. An empty page ends the loop, so the page
                // count never needs to be known.
                var employees = service.GetPagedData<EmployeeContact>(endpoint, page++);
                if (!employees.Any()) { break; }

                foreach (var (employee, data) in employees)
                {
                    // Employees without both names are dropped and never enter _employees, so any
                    // supervisor, owner or project link to them stays unset.
                    if (string.IsNullOrWhiteSpace(employee?.FirstName) || string.IsNullOrWhiteSpace(employee.LastName)) { continue; }
                    Contact person = new Contact();
                    person.FirstName = employee.FirstName;
                    person.LastName = employee.LastName;
                    person.Email = employee.Email;

                    person.Attributes = AttributeList.Create(new Attribute[]
                    {
                        CreateAttrib("Deltek Contact ID", employee.Id),
                        CreateAttrib("Title", employee.Title),
                        CreateAttrib("Employee Mobile Phone", employee.MobilePhone),
                        CreateAttrib("Prefix", employee.Salutation),
                        CreateAttrib("Employee Work Phone", employee.WorkPhone),
                        CreateAttrib("Contact Status", MappingHelper.GetStatusMessage(employee.Status))
                    });

                    if (employee.HireDate.HasValue)
                    {
                        // SpecifyKind only relabels the value as local time; the clock value is
                        // unchanged.
                        var hire_date = DateTime.SpecifyKind(employee.HireDate.Value, DateTimeKind.Local);
                        person.Attributes.Add(CreateAttrib("Employee Hire Date", hire_date));
                    }

                    if (!string.IsNullOrWhiteSpace(employee.SupervisorId))
                    {
                        // The supervisor may come from an earlier page or an earlier call in the
                        // same run; otherwise the link is retried after all pages.
                        if (_employees.TryGetValue(employee.SupervisorId, out var supervisor))
                        {
                            person.Attributes.Add(CreateAttrib("Employee Supervisor", supervisor));
                        }
                        else
                        {
                            deferred_supervisor.Add((employee.Id, employee.SupervisorId));
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(employee.Address1))
                    {
                        var address = new Address
                        {
                            Address1 = employee.Address1,
                            Address2 = employee.Address2,
                            Country = employee.Country,
                            PostCode = employee.ZipCode,
                            State = employee.State,
                            Suburb = employee.City
                        };
                        person.Attributes.Add(CreateAttrib("Contact Address", address));
                    }
                    // Identity comes from the mapped attribute for the source contact ID, with
                    // email added as a further identifier.
                    person.IdentifyByAttribute(ResolveMappedAttrib(person, "Deltek Contact ID"));
                    person.IdentifyByProperty("Email");

                    //Custom fields
                    if (_custom_fields.TryGetValue(MappingHelper.DeltekEntityType.Employee, out var fields) && fields.Any())
                    {
                        var custom_fields = GetAttributesFromCustomFields(data, fields, person, MappingHelper.DeltekEntityType.Employee, service);
                        foreach (var field in custom_fields)
                        {
                            person.Attributes.Add(field);
                        }
                    }

                    _employees.Add(employee.Id, person);
                }
            }

            // A supervisor still absent after all pages leaves the employee without one. This is
            // common in test mode, where only employees matching the filter are read.
            foreach (var supervisor in deferred_supervisor)
            {
                var employeeId = supervisor.Item1;
                var supervisorUserId = supervisor.Item2;

                if (!_employees.TryGetValue(employeeId, out var employee)) { continue; }
                if (!_employees.TryGetValue(supervisorUserId, out var supervisor_employee)) { continue; }

                employee.Attributes.Add(CreateAttrib("Employee Supervisor", supervisor_employee));
            }

            if (_connector_run_type != ConnectorRunType.Manual) { _logger.LogMessage("Import employee contacts finished", LogLevel.Info); }
        }

        /// <summary>
        /// Same guards as employee import. Filter values are escaped for the query string.
        /// </summary>
        private void ImportExternalContacts(APIService service, string filter_name = null, string filter_value = null)
        {
            // Unlike the employee import, a contact whose Id is already loaded is skipped, so
            // repeated calls in a run never add the same contact twice.
            if (EntityIsExcluded(ConnectorMappingEntityType.Contact)) { return; }

            if (!IsSourceFieldMapped("Deltek Contact ID"))
            {
                _logger.LogMessage("Import external contacts skipped. Deltek Contact ID is not mapped.", LogLevel.Info);
                return;
            }

            if (_connector_run_type != ConnectorRunType.Manual) { _logger.LogMessage("Import external contacts started", LogLevel.Info); }
           
            var endpoint = "/contact";
            if (!string.IsNullOrWhiteSpace(filter_name) && !string.IsNullOrWhiteSpace(filter_value))
            {
                endpoint += $"?filterHash[0][name]={filter_name}&filterHash[0][value]={Uri.EscapeDataString(filter_value)}";
            }

            int page = 1;
            while (true)
            {
                // Same paging as the employee import: request page 1 upward until a page comes
                // back empty.
                var contacts = service.GetPagedData<ExternalContact>(endpoint, page++);
                if (!contacts.Any()) { break; }

                foreach (var (contact, data) in contacts)
                {
                    if (string.IsNullOrWhiteSpace(contact?.FirstName) || string.IsNullOrWhiteSpace(contact.LastName)) { continue; }
                    // A test-mode run can read a contact twice, by email and among its company's
                    // contacts; the one already read is kept.
                    if (_external_contacts.ContainsKey(contact.Id)) { continue; }

                    Contact person = new Contact();
                    person.FirstName = contact.FirstName;
                    person.LastName = contact.LastName;
                    person.Email = contact.Email;

                    person.Attributes = AttributeList.Create(new Attribute[]
                    {
                        CreateAttrib("Deltek Contact ID", contact.Id),
                        CreateAttrib("Title", contact.Title),
                        CreateAttrib("Phone", contact.Phone),
                        CreateAttrib("Preferred Name", contact.PreferredName),
                        CreateAttrib("Prefix", contact.Salutation),
                        CreateAttrib("Contact Status", MappingHelper.GetStatusMessage(contact.Status))
                    });

                    if (!string.IsNullOrWhiteSpace(contact.Address1))
                    {
                        var address = new Address
                        {
                            Address1 = contact.Address1,
                            Address2 = contact.Address2,
                            Country = contact.Country,
                            PostCode = contact.ZipCode,
                            State = contact.State,
                            Suburb = contact.City
                        };
                        person.Attributes.Add(CreateAttrib("Contact Address", address));
                    }

                    // Groups the contact under its client Id so the firm built later can list it
                    // as staff and project links can mark it as associated.
                    if (!string.IsNullOrWhiteSpace(contact.ClientId))
                    {
                        if (_company_staff.TryGetValue(contact.ClientId, out var existing_contacts))
                        {
                            existing_contacts.Add((contact.Id, person));
                        }
                        else
                        {
                            _company_staff.Add(contact.ClientId, new List<(string, Contact)>() { (contact.Id, person) });
                        }
                    }

                    // Same identity rule as employees: the mapped contact ID attribute first, then
                    // email.
                    person.IdentifyByAttribute(ResolveMappedAttrib(person, "Deltek Contact ID"));
                    person.IdentifyByProperty("Email");

                    if (_custom_fields.TryGetValue(MappingHelper.DeltekEntityType.Contact, out var fields) && fields.Any())
                    {
                        var custom_fields = GetAttributesFromCustomFields(data, fields, person, MappingHelper.DeltekEntityType.Contact, service);
                        foreach (var field in custom_fields)
                        {
                            person.Attributes.Add(field);
                        }
                    }

                    _external_contacts.Add(contact.Id, person);
                }
            }

            if (_connector_run_type != ConnectorRunType.Manual) { _logger.LogMessage("Import external contacts finished", LogLevel.Info); }
        }

        /// <summary>
        /// Pages through the firm endpoint and builds Company records with status, contact details,
        /// addresses, owner, staff and custom fields. The first firm seen for an Id or a name is
        /// kept.
        /// </summary>
        private void ImportCompanies(APIService service, string filter_name = null, string filter_value = null)
        {
            if (EntityIsExcluded(ConnectorMappingEntityType.Company)) { return; }

            if (!IsSourceFieldMapped("Deltek Company ID"))
            {
                _logger.LogMessage("Import companies skipped. Deltek Company ID is not mapped.", LogLevel.Info);
                return;
            }

            if (_connector_run_type != ConnectorRunType.Manual) { _logger.LogMessage("Import companies started", LogLevel.Info); }
            
            var endpoint = "/firm";
            if (!string.IsNullOrWhiteSpace(filter_name) && !string.IsNullOrWhiteSpace(filter_value))
            {
                endpoint += $"?filterHash[0][name]={filter_name}&filterHash[0][value]={Uri.EscapeDataString(filter_value)}";
            }

            int page = 1;
            while (true)
            {
                var clients = service.GetPagedData<Client>(endpoint, page++);
                if (!clients.Any()) { break; }

                foreach (var (client, data) in clients)
                {
                    // Firms without a name are skipped and so cannot be referenced by projects or
                    // custom fields.
                    if (string.IsNullOrWhiteSpace(client?.Name)) { continue; }
                    // A firm read a second time, e.g. on a later page, keeps its first copy.
                    if (_companies.ContainsKey(client.Id)) { continue; }

                    var mapped_status = MappingHelper.GetStatusMessage(client.Status);

                    // Staff come from contacts already imported. The list is copied here, so
                    // contacts read after this firm are not added to its StaffContacts.
                    _company_staff.TryGetValue(client.Id, out var associated_contacts);
                    Company entity = new Company
                    {
                        Name = client.Name,
                        Active = mapped_status.Equals("Active"),
                        StaffContacts = associated_contacts?.Select(s => s.Item2).ToList() ?? new List<Contact>()
                    };

                    entity.Attributes = AttributeList.Create(new Attribute[]
                    {
                        CreateAttrib("Deltek Company ID", client.Id),
                        CreateAttrib("Company Status", mapped_status),
                        CreateAttrib("Website", client.Website),
                        CreateAttrib("Primary Email", client.PrimaryEmail),
                        CreateAttrib("Billing Email", client.BillingEmail),
                        CreateAttrib("Payment Email", client.PaymentEmail),
                        CreateAttrib("Primary Phone", client.PrimaryPhone),
                        CreateAttrib("Billing Phone", client.BillingPhone),
                        CreateAttrib("Payment Phone", client.PaymentPhone),
                    });

                    // Each of the three addresses is added only when its first line is non-blank,
                    // which keeps empty address attributes out of the record.
                    if (!string.IsNullOrWhiteSpace(client.PrimaryAddress1))
                    {
                        var address = new Address
                        {
                            Address1 = client.PrimaryAddress1, 
                            Address2 = client.PrimaryAddress2, 
                            Country = client.PrimaryCountry, 
                            PostCode = client.PrimaryZip,
                            State = client.PrimaryState,
                            Suburb = client.PrimaryCity
                        };
                        entity.Attributes.Add(CreateAttrib("Primary Address", address));
                    }

                    if (!string.IsNullOrWhiteSpace(client.BillingAddress1))
                    {
                        var address = new Address
                        {
                            Address1 = client.BillingAddress1, 
                            Address2 = client.BillingAddress2, 
                            Country = client.BillingCountry, 
                            PostCode = client.BillingZip,
                            State = client.BillingState,
                            Suburb = client.BillingCity
                        };
                        entity.Attributes.Add(CreateAttrib("Billing Address", address));
                    }

                    if (!string.IsNullOrWhiteSpace(client.PaymentAddress1))
                    {
                        var address = new Address
                        {
                            Address1 = client.PaymentAddress1, 
                            Address2 = client.PaymentAddress2, 
                            Country = client.PaymentCountry, 
                            PostCode = client.PaymentZip,
                            State = client.PaymentState,
                            Suburb = client.PaymentCity
                        };
                        entity.Attributes.Add(CreateAttrib("Payment Address", address));
                    }

                    if (!string.IsNullOrWhiteSpace(client.Owner))
                    {
                        // The owner resolves only against employees already imported; in manual
                        // runs an owner outside the filtered employees is left out.
                        if (_employees.TryGetValue(client.Owner, out var owner))
                        {
                            entity.Attributes.Add(CreateAttrib("Owner", owner));
                        }
                    }

                    // Identity is the mapped company ID attribute, followed by the firm name.
                    entity.IdentifyByAttribute(ResolveMappedAttrib(entity, "Deltek Company ID"));
                    entity.IdentifyByProperty("Name");

                    if (_custom_fields.TryGetValue(MappingHelper.DeltekEntityType.Company, out var fields) && fields.Any())
                    {
                        var custom_fields = GetAttributesFromCustomFields(data, fields, entity, MappingHelper.DeltekEntityType.Company, service);
                        foreach (var field in custom_fields)
                        {
                            entity.Attributes.Add(field);
                        }
                    }

                    // Name comparison is exact and case-sensitive, so "Acme" and "ACME" are both
                    // kept, while a second "Acme" is logged and left out of _companies.
                    if (!_company_blacklist.Contains(client.Name))
                    {
                        _companies.Add(client.Id, entity);
                        _company_blacklist.Add(client.Name);
                    }
                    else
                    {
                        _logger.LogMessage("Duplicate company name found [" + client.Name + "]. Please review", LogLevel.Error);
                        _companies.Remove(client.Id);
                    }
                }
            }

            if (_connector_run_type != ConnectorRunType.Manual) { _logger.LogMessage("Import companies finished", LogLevel.Info); }
        }

        /// <summary>
        /// Pages through WBS1 projects matching GenerateProjectFilter and builds one ImportProject
        /// each. It links employees, firms and contacts already loaded, and in manual runs fetches
        /// missing referenced records by Id when the target field is mapped. Every linked record is
        /// also recorded as associated.
        /// </summary>
        private void ImportProjects(APIService service, string filter_name = null, string filter_value = null)
        {
            if (EntityIsExcluded(ConnectorMappingEntityType.Project)) { return; }

            if (!IsSourceFieldMapped("Deltek Job ID"))
            {
                _logger.LogMessage("Import projects skipped. Deltek Job ID is not mapped.", LogLevel.Info);
                return;
            }

            if (_connector_run_type != ConnectorRunType.Manual) { _logger.LogMessage("Import projects started", LogLevel.Info); }

            // Code-to-label table for project types, fetched once per call and used for the Type
            // attribute.
            var project_types = service.GetCodeTableValues("CFGProjectType");
            var bad_ids = new List<string>();

            // Also throws if the day-count setting is invalid, before any project page is
            // requested.
            var filter = GenerateProjectFilter(service, filter_name, filter_value);
            var job_identifier_column = _connector_instance.configuration.FirstOrDefault(c => c.name == "Job Identifier Field Name")?.value;
            // A blank or missing setting falls back to the "Job Number" attribute as the second
            // identifier.
            if (string.IsNullOrWhiteSpace(job_identifier_column)) { job_identifier_column = "Job Number"; }

            var page = 1;
            while (true)
            {
                var projects = service.GetPagedData<DeltekProject>("/project?" + filter, page++);
                if (!projects.Any()) { break; }

                foreach (var (project, data) in projects)
                {
                    // Projects missing a name or a project number are skipped entirely.
                    if (string.IsNullOrWhiteSpace(project?.Name) || string.IsNullOrWhiteSpace(project.ProjectNumber)) { continue; }

                    ImportProject wbs1 = new ImportProject();
                    wbs1.Name = project.Name;
                    wbs1.Description = project.Memo;
                    // Sub-levels are not read, so every project has an empty child list.
                    wbs1.Projects = new List<ImportProject>();
                    wbs1.Attributes = AttributeList.Create(new Attribute[]
                    {
                        CreateAttrib("Deltek Job ID", project.Id),
                        CreateAttrib("Job Name", project.Name),
                        CreateAttrib("Long Name", project.LongName),
                        CreateAttrib("Job Number", project.ProjectNumber),
                        CreateAttrib("Estimated Completion Date", MappingHelper.GetDate(project.EstimatedCompletionDate, DateTimeKind.Local)),
                        CreateAttrib("Actual Completion Date", MappingHelper.GetDate(project.ActualCompletionDate, DateTimeKind.Local)),
                        CreateAttrib("Start Date", MappingHelper.GetDate(project.StartDate, DateTimeKind.Local)),
                        CreateAttrib("End Date", MappingHelper.GetDate(project.EndDate, DateTimeKind.Local)),
                        CreateAttrib("Job Status", MappingHelper.GetStatusMessage(project.Status)),
                        CreateAttrib("Stage", project.Stage)
                    });

                    if (!string.IsNullOrWhiteSpace(project.Address1))
                    {
                        var address = new Address
                        {
                            Address1 = project.Address1,
                            Address2 = project.Address2,
                            Country = project.Country,
                            PostCode = project.Zip,
                            State = project.State,
                            Suburb = project.City
                        };
                        wbs1.Attributes.Add(CreateAttrib("Job Address", address));
                    }

                    // Each role follows the same pattern. A loaded employee is linked and marked
                    // associated; in a manual run with the role mapped, the employee is fetched by
                    // Id and linked. The fetched one is not added to the associated set, which
                    // only full runs use.
                    if (!string.IsNullOrWhiteSpace(project.ProjectManagerId))
                    {
                        if (_employees.TryGetValue(project.ProjectManagerId, out var project_manager))
                        {
                            wbs1.Attributes.Add(CreateAttrib("Project Manager", project_manager));
                            _associated_employees[project.ProjectManagerId] = project_manager;
                        }
                        else
                        {
                            if (_connector_run_type == ConnectorRunType.Manual && IsSourceFieldMapped("Project Manager"))
                            {
                                // The fetched employee stays in _employees for later projects, so
                                // the same manager is requested only once per run.
                                ImportEmployeeContacts(service, "Employee", project.ProjectManagerId);
                                if (_employees.TryGetValue(project.ProjectManagerId, out var project_manager_emp))
                                {
                                    wbs1.Attributes.Add(CreateAttrib("Project Manager", project_manager_emp));
                                }
                            }
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(project.PrincipalId))
                    {
                        if (_employees.TryGetValue(project.PrincipalId, out var principal))
                        {
                            wbs1.Attributes.Add(CreateAttrib("Principal", principal));
                            _associated_employees[project.PrincipalId] = principal;
                        }
                        else
                        {
                            if (_connector_run_type == ConnectorRunType.Manual && IsSourceFieldMapped("Principal"))
                            {
                                ImportEmployeeContacts(service, "Employee", project.PrincipalId);
                                if (_employees.TryGetValue(project.PrincipalId, out var principal_emp))
                                {
                                    wbs1.Attributes.Add(CreateAttrib("Principal", principal_emp));
                                }
                            }
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(project.SupervisorId))
                    {
                        if (_employees.TryGetValue(project.SupervisorId, out var supervisor))
                        {
                            wbs1.Attributes.Add(CreateAttrib("Supervisor", supervisor));
                            _associated_employees[project.SupervisorId] = supervisor;
                        }
                        else
                        {
                            if (_connector_run_type == ConnectorRunType.Manual && IsSourceFieldMapped("Supervisor"))
                            {
                                ImportEmployeeContacts(service, "Employee", project.SupervisorId);
                                if (_employees.TryGetValue(project.SupervisorId, out var supervisor_emp))
                                {
                                    wbs1.Attributes.Add(CreateAttrib("Supervisor", supervisor_emp));
                                }
                            }
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(project.ClientId))
                    {
                        if (_companies.TryGetValue(project.ClientId, out var client))
                        {
                            wbs1.Attributes.Add(CreateAttrib("Client", client));
                            _associated_companies[project.ClientId] = client;
                            // Also marks the client's staff contacts as associated, so they travel
                            // with the firm in the associated-only export.
                            AddAssociatedCompanyContacts(project.ClientId);
                        }
                        else
                        {
                            if (_connector_run_type == ConnectorRunType.Manual && IsSourceFieldMapped("Client"))
                            {
                                // Fetching by ClientID also applies the name rule, so a firm whose
                                // name is already taken is still not found afterwards.
                                ImportCompanies(service, "ClientID", project.ClientId);
                                if (_companies.TryGetValue(project.ClientId, out var client_comp))
                                {
                                    wbs1.Attributes.Add(CreateAttrib("Client", client_comp));
                                }
                            }
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(project.BillingClientId))
                    {
                        if (_companies.TryGetValue(project.BillingClientId, out var job_billing_client))
                        {
                            wbs1.Attributes.Add(CreateAttrib("Billing Client", job_billing_client));
                            _associated_companies[project.BillingClientId] = job_billing_client;
                            AddAssociatedCompanyContacts(project.BillingClientId);
                        }
                        else
                        {
                            if (_connector_run_type == ConnectorRunType.Manual && IsSourceFieldMapped("Billing Client"))
                            {
                                ImportCompanies(service, "ClientID", project.BillingClientId);
                                if (_companies.TryGetValue(project.BillingClientId, out var job_billing_client_comp))
                                {
                                    wbs1.Attributes.Add(CreateAttrib("Billing Client", job_billing_client_comp));
                                }
                            }
                        }
                    }

                    // This check uses IsNullOrEmpty, so a whitespace-only billing contact Id is
                    // still looked up.
                    if (!string.IsNullOrEmpty(project.BillingContactId))
                    {
                        if (_external_contacts.TryGetValue(project.BillingContactId, out var contact))
                        {
                            wbs1.Attributes.Add(CreateAttrib("Billing Contact", contact));
                            _associated_external_contacts[project.BillingContactId] = contact;
                        }
                        else
                        {
                            if (_connector_run_type == ConnectorRunType.Manual && IsSourceFieldMapped("Billing Contact"))
                            {
                                ImportExternalContacts(service, "ContactID", project.BillingContactId);
                                if (_external_contacts.TryGetValue(project.BillingContactId, out var billing_contact))
                                {
                                    wbs1.Attributes.Add(CreateAttrib("Billing Contact", billing_contact));
                                }
                            }
                        }
                    }

                    // A type code missing from the code table adds no Type attribute.
                    if (project.ProjectType != null && project_types.TryGetValue(project.ProjectType, out var project_type))
                    {
                        wbs1.Attributes.Add(CreateAttrib("Type", project_type));
                    }

                    if (_custom_fields.TryGetValue(MappingHelper.DeltekEntityType.Project, out var fields) && fields.Any())
                    {
                        var custom_fields = GetAttributesFromCustomFields(data, fields, wbs1, MappingHelper.DeltekEntityType.Project, service);
                        foreach (var field in custom_fields)
                        {
                            wbs1.Attributes.Add(field);
                        }
                    }

                    // Two identities are set: the mapped job ID attribute and the configured
                    // identifier column.
                    wbs1.IdentifyByAttribute(ResolveMappedAttrib(wbs1, "Deltek Job ID"));
                    wbs1.IdentifyByAttribute(ResolveMappedAttrib(wbs1, job_identifier_column));

                    // Ids already seen twice are dropped for the rest of the call, so a third copy
                    // does not bring the project back.
                    if (bad_ids.Contains(project.Id))
                    {
                        continue;
                    }

                    try
                    {
                        // Dictionary.Add throws on a repeated key. For example, Id P9 on page 1 is
                        // added; P9 again on page 3 throws, so both copies are removed and P9 is
                        // blocked.
                        _projects.Add(project.Id, wbs1);
                    }
                    catch
                    {
                        //Catching error if we somehow get a project save twice (can happen with pagination)
                        _logger.LogMessage("Duplicate deltek job id found [" + project.Id + "]. Please review", LogLevel.Error);
                        _projects.Remove(project.Id);
                        bad_ids.Add(project.Id);
                    }
                }
            }

            if (_connector_run_type != ConnectorRunType.Manual) { _logger.LogMessage("Import projects finished", LogLevel.Info); }
        }

        /// <summary>
        /// Applies only to manual runs. It flags the run-as user and the model as test mode, then
        /// passes MarkFilterEntityIncluded an identity-match predicate for each company, contact
        /// and project in the model.
        /// </summary>
        protected override void ApplyTestModeFiltering(ModelRoot data)
        {
            // Full runs return here, so the model is left unflagged.
            if (_connector_run_type != ConnectorRunType.Manual) return;

            // keep only the setup admin user who will be associated with the imported data
            _admin_user.IncludedInTestMode = true;

            // mark everything else as excluded from the import
            data.IsTestMode = true;

            foreach (var company in data.Companies)
                MarkFilterEntityIncluded<Company>(data.Companies, c => c.Identity == company.Identity);

            foreach (var contact in data.Contacts)
                MarkFilterEntityIncluded<Contact>(data.Contacts, c => c.Identity == contact.Identity);

            foreach (var project in data.Projects)
                MarkFilterEntityIncluded<ImportProject>(data.Projects, c => c.Identity == project.Identity);
        }
    }
}
