/*
 * Declares the field-name constants and plain data classes the connector uses for Deltek records.
 * FilterFields holds JSON keys that JsonProperty binds to record properties, so Newtonsoft
 * deserialization such as GetData's ToObject fills those properties from the API's names.
 * SourceFields holds display labels, not JSON keys; none of the record classes binds them.
 * DropdownValue matches custom dropdown entries, and the four record classes hold employee,
 * external contact, firm and project data.
 */
#region Using Statements 
using System; 
 using Newtonsoft.Json; 
 using Newtonsoft.Json.Linq; 
#endregion 

namespace ConnectorDeltek
{
	public static class FilterFields
	{
		/// <summary>
		/// Name and ClientID are a firm's JSON keys; ClientID is also the key on contacts and
		/// projects that point to a firm.
		/// </summary>
		public const string CLIENT_NAME = "Name";
		public const string CLIENT_ID = "ClientID";
		/// <summary>
		/// Has the same value, Email, as EMPLOYEE_EMAIL; the two names differ only by the record
		/// type they serve.
		/// </summary>
		public const string CONTACT_EMAIL = "Email";
		public const string CONTACT_ID = "ContactID";
		public const string EMPLOYEE_EMAIL = "Email";
		/// <summary>
		/// Employee records carry their id under the key Employee rather than an Id key.
		/// </summary>
		public const string EMPLOYEE_ID = "Employee";
		/// <summary>
		/// The project number is read from the WBSNumber key.
		/// </summary>
		public const string PROJECT_NUMBER = "WBSNumber";
	}
}
 namespace ConnectorDeltek
{
	/// <summary>
	/// Labels for values taken from Deltek records; each string is the text shown for a field, not
	/// a key in the API's JSON.
	/// </summary>
	public static class SourceFields
	{
		public const string CONTACT_DELTEK_ID = "Deltek Contact ID";
		public const string CONTACT_ADDRESS = "Contact Address";
		public const string CONTACT_TITLE = "Title";
		public const string CONTACT_PREFIX = "Prefix";
		public const string CONTACT_STATUS = "Contact Status";
		public const string CONTACT_EMPLOYEE_SUPERVISOR = "Employee Supervisor";
		public const string CONTACT_EMPLOYEE_HIRE_DATE = "Employee Hire Date";
		public const string CONTACT_EMPLOYEE_WORK_PHONE = "Employee Work Phone";
		public const string CONTACT_EMPLOYEE_MOBILE_PHONE = "Employee Mobile Phone";
		/// <summary>
		/// Label for ExternalContact.Phone, while employees use the separate work and mobile phone
		/// labels.
		/// </summary>
		public const string CONTACT_EXTERNAL_PHONE = "Phone";
		public const string CONTACT_PREFERRED_NAME = "Preferred Name";
		public const string CONTACT_COMPANY = "Company";

		public const string COMPANY_DELTEK_ID = "Deltek Company ID";
		public const string COMPANY_WEBSITE = "Website";
		public const string COMPANY_OWNER = "Owner";
		public const string COMPANY_STATUS = "Company Status";
		public const string COMPANY_PRIMARY_ADDRESS = "Primary Address";
		public const string COMPANY_BILLING_ADDRESS = "Billing Address";
		public const string COMPANY_PAYMENT_ADDRESS = "Payment Address";
		public const string COMPANY_PRIMARY_EMAIL = "Primary Email";
		public const string COMPANY_BILLING_EMAIL = "Billing Email";
		public const string COMPANY_PAYMENT_EMAIL = "Payment Email";
		public const string COMPANY_PRIMARY_PHONE = "Primary Phone";
		public const string COMPANY_BILLING_PHONE = "Billing Phone";
		public const string COMPANY_PAYMENT_PHONE = "Payment Phone";

		/// <summary>
		/// Projects carry Job labels here, so every PROJECT_ entry with Job in its text refers to
		/// Project data.
		/// </summary>
		public const string PROJECT_DELTEK_ID = "Deltek Job ID";
		public const string PROJECT_NAME = "Job Name";
		public const string PROJECT_LONG_NAME = "Long Name";
		public const string PROJECT_NUMBER = "Job Number";
		public const string PROJECT_STATUS = "Job Status";
		public const string PROJECT_ADDRESS = "Job Address";
		public const string PROJECT_TYPE = "Type";
		public const string PROJECT_START_DATE = "Start Date";
		public const string PROJECT_END_DATE = "End Date";
		public const string PROJECT_STAGE = "Stage";
		public const string PROJECT_ESTIMATED_COMPLETION_DATE = "Estimated Completion Date";
		public const string PROJECT_ACTUAL_COMPLETION_DATE = "Actual Completion Date";
		public const string PROJECT_MANAGER = "Project Manager";
		public const string PROJECT_PRINCIPAL = "Principal";
		public const string PROJECT_SUPERVISOR = "Supervisor";
		public const string PROJECT_CLIENT = "Client";
		public const string PROJECT_BILLING_CLIENT = "Billing Client";
		public const string PROJECT_BILLING_CONTACT = "Billing Contact";
	}
}
namespace ConnectorDeltek
{
	/// <summary>
	/// One entry of a custom dropdown: the code stored on a record and the text shown for it.
	/// </summary>
	public class DropdownValue
	{
		public string Code { get; set; }
		public string Value { get; set; }
	}

	/// <summary>
	/// Records as the Deltek API returns them. A field that a filter matches carries the name in
	/// FilterFields, so the filter and the field are one.
	/// </summary>
	public class EmployeeContact
	{
		/// <summary>
		/// Binds the JSON key Employee to Id, so the same key serves as a filter and as the record
		/// id.
		/// </summary>
		[JsonProperty(FilterFields.EMPLOYEE_ID)]
		public string Id { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		[JsonProperty(FilterFields.EMPLOYEE_EMAIL)]
		public string Email { get; set; }
		public string Title { get; set; }
		public string Salutation { get; set; }
		public string Status { get; set; }
		public string WorkPhone { get; set; }
		public string MobilePhone { get; set; }
		/// <summary>
		/// Newtonsoft parses HireDate straight into a nullable DateTime, unlike Project, whose
		/// dates stay as text.
		/// </summary>
		public DateTime? HireDate { get; set; }
		public string SupervisorId { get; set; }
		public string Address1 { get; set; }
		public string Address2 { get; set; }
		public string City { get; set; }
		public string State { get; set; }
		public string ZipCode { get; set; }
		public string Country { get; set; }
	}

	public class ExternalContact
	{
		/// <summary>
		/// Binds the key ContactID to Id.
		/// </summary>
		[JsonProperty(FilterFields.CONTACT_ID)]
		public string Id { get; set; }
		/// <summary>
		/// Uses the same ClientID key as Client.Id, so a contact can be matched to its firm.
		/// </summary>
		[JsonProperty(FilterFields.CLIENT_ID)]
		public string ClientId { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public string PreferredName { get; set; }
		[JsonProperty(FilterFields.CONTACT_EMAIL)]
		public string Email { get; set; }
		public string Title { get; set; }
		public string Salutation { get; set; }
		public string Status { get; set; }
		public string Phone { get; set; }
		public string Address1 { get; set; }
		public string Address2 { get; set; }
		public string City { get; set; }
		public string State { get; set; }
		public string ZipCode { get; set; }
		public string Country { get; set; }
	}

	/// <summary>
	/// A firm. Owner holds the id of the employee who owns it.
	/// </summary>
	public class Client
	{
		/// <summary>
		/// ClientID is the key that contacts and projects also use to point at this firm.
		/// </summary>
		[JsonProperty(FilterFields.CLIENT_ID)]
		public string Id { get; set; }
		[JsonProperty(FilterFields.CLIENT_NAME)]
		public string Name { get; set; }
		public string Status { get; set; }
		public string Website { get; set; }
		public string Owner { get; set; }
		public string PrimaryEmail { get; set; }
		public string PrimaryPhone { get; set; }
		public string PrimaryAddress1 { get; set; }
		public string PrimaryAddress2 { get; set; }
		public string PrimaryCity { get; set; }
		public string PrimaryState { get; set; }
		public string PrimaryZip { get; set; }
		public string PrimaryCountry { get; set; }
		public string BillingEmail { get; set; }
		public string BillingPhone { get; set; }
		public string BillingAddress1 { get; set; }
		public string BillingAddress2 { get; set; }
		public string BillingCity { get; set; }
		public string BillingState { get; set; }
		public string BillingZip { get; set; }
		public string BillingCountry { get; set; }
		public string PaymentEmail { get; set; }
		public string PaymentPhone { get; set; }
		public string PaymentAddress1 { get; set; }
		public string PaymentAddress2 { get; set; }
		public string PaymentCity { get; set; }
		public string PaymentState { get; set; }
		public string PaymentZip { get; set; }
		public string PaymentCountry { get; set; }
	}

	/// <summary>
	/// A project, shown to users as a job. Dates are kept as the API's text and parsed by
	/// MappingHelper.GetDate; the role and client fields hold ids of other records.
	/// </summary>
	public class Project
	{
		/// <summary>
		/// Id has no JsonProperty, so Newtonsoft binds it to a key named Id, matching the name
		/// case-insensitively by default.
		/// </summary>
		public string Id { get; set; }
		[JsonProperty(FilterFields.PROJECT_NUMBER)]
		public string ProjectNumber { get; set; }
		public string Name { get; set; }
		public string LongName { get; set; }
		public string Memo { get; set; }
		public string Status { get; set; }
		public string Stage { get; set; }
		public string ProjectType { get; set; }
		/// <summary>
		/// Text dates; GetDate gives null for blank or unparsable text.
		/// </summary>
		public string StartDate { get; set; }
		public string EndDate { get; set; }
		public string EstimatedCompletionDate { get; set; }
		public string ActualCompletionDate { get; set; }
		public string Address1 { get; set; }
		public string Address2 { get; set; }
		public string City { get; set; }
		public string State { get; set; }
		public string Zip { get; set; }
		public string Country { get; set; }
		public string ProjectManagerId { get; set; }
		public string PrincipalId { get; set; }
		public string SupervisorId { get; set; }
		/// <summary>
		/// Shares the ClientID key with Client.Id, linking the project to its firm.
		/// </summary>
		[JsonProperty(FilterFields.CLIENT_ID)]
		public string ClientId { get; set; }
		public string BillingClientId { get; set; }
		public string BillingContactId { get; set; }
	}
}
