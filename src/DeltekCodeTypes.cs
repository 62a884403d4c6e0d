#region Using Statements 
using System; 
 using Newtonsoft.Json; 
 using Newtonsoft.Json.Linq; 
#endregion 

namespace ConnectorDeltek
{
	/// <summary>
	/// Field names as the Deltek API spells them for filters. Contact and employee email use the
	/// same name, Email.
	/// </summary>
	public static class FilterFields
	{
		public const string CLIENT_NAME = "Name";
		public const string CLIENT_ID = "ClientID";
		public const string CONTACT_EMAIL = "Email";
		public const string CONTACT_ID = "ContactID";
		public const string EMPLOYEE_EMAIL = "Email";
		public const string EMPLOYEE_ID = "Employee";
		public const string PROJECT_NUMBER = "WBSNumber";
	}
}
 namespace ConnectorDeltek
{
	/// <summary>
	/// Names of the source fields this connector exposes for mapping. Several are short shared
	/// words such as Title, Phone, Type and Stage, so each is unique only within its own entity
	/// group.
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
		public const string CONTACT_EXTERNAL_PHONE = "Phone";
		public const string CONTACT_PREFERRED_NAME = "Preferred Name";
		public const string CONTACT_COMPANY = "Company";

		/// <summary>
		/// Company fields are split into primary, billing and payment variants of address, email
		/// and phone.
		/// </summary>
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
		/// Projects are shown to users as jobs, so their IDs and names use "Job" labels.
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
