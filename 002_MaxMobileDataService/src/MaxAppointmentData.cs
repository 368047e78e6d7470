/*
 * Builds the mobile-client view of one appointment, reading each value once in the constructor and
 * handing it out later by field name through the indexer. When searchingByKey is true, the
 * constructor also looks up the linked address-book entries, the parent case, opportunity or
 * campaign, the users and any scheduled action plan. Each of these is stored as a JsonNode table
 * with "Fields" (column names) and "Data" (rows of strings). GetSelectedLinks builds the same kind
 * of link table from a single key picked on a link screen, and the constructor calls it when
 * sSelectedKey is non-empty. InitFields lists the names a client can ask the indexer for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valraria.Data;
using System.Web;

namespace MaxMobileDataService
{
	/// <summary>
	/// Fills its own fields together with the inherited m_dateTime, m_leadDate, m_alarm,
	/// m_completed, m_owner, m_text, m_priority, m_with, m_parentKey, m_phone, m_email, m_parent
	/// and m_contactKey, all set in the constructor.
	/// </summary>
	class MaxAppointmentData : MaxActivityData
	{
		private string m_key;
		/// <summary>
		/// Start time plus the appointment duration, so it is only as precise as the whole minutes
		/// stored.
		/// </summary>
		private DateTime m_endDate;
		private DateTime m_emailDate;
		private string m_description;
		private string m_recurringInfo;
		private string m_actionPlanInfo;
		private string m_location;
		/// <summary>
		/// Ids of the resources booked on this appointment, while m_resourceList holds every
		/// available resource as [Id, DisplayName] pairs.
		/// </summary>
		private JsonNode m_resources;
		private JsonNode m_resourceList;
		/// <summary>
		/// This and the other flag strings hold "1" when the source value is above zero and "0"
		/// otherwise.
		/// </summary>
		private string m_emailFlag;
		private string m_private;
		private string m_rsvp;
		private JsonNode m_udfValues;
		/// <summary>
		/// The Fields/Data link table built when searching by key; otherwise a JsonNode of "".
		/// </summary>
		private JsonNode m_links;
		/// <summary>
		/// Link table from GetSelectedLinks for sSelectedKey, or a JsonNode of "" when no key was
		/// passed.
		/// </summary>
		private JsonNode m_selectedLinks;
		private JsonNode m_users;
		private string m_groupappt;
		private string m_contactinfo;
		public override bool useFields2()
		{
			return true;
		}

		/// <summary>
		/// Maps the two system UDF type ids handled below to their labels and returns "" for any
		/// other id, so unknown types give an empty Description in the placeholder UDF list the
		/// constructor builds.
		/// </summary>
		public static string GetSystemUdfName(int typeId)
		{
			string retVal = "";
			switch (typeId)
			{
				case (int)SYSTEM_TYPEID_GENERAL.CATEGORIES: 	retVal = "Categories"; break;
				case (int)SYSTEM_TYPEID_GENERAL.PRODUCTS_SERVICES: 	retVal = "Products/Services"; break;
				default: break;
			}

			return retVal;
		}

		/// <summary>
		/// Appends one [Id, DisplayName] row per location to the caller's list and leaves rows
		/// already in the list in place; the list must exist before the call.
		/// </summary>
		internal static void PopulateAppointmentLocations(ref List<JsonNode> LocationList, AppointmentAccess appAccess)
		{
			AppMemberList allLocations = appAccess.GetAllLocations();
			foreach (AppMember location in allLocations)
			{
				List<string> l = new List<string>();
				l.Add(location.Id);
				l.Add(location.DisplayName);
				LocationList.Add(new JsonNode(l));
			}
		}

		/// <summary>
		/// Same row shape as the locations method; the constructor passes a fresh list and turns it
		/// into m_resourceList.
		/// </summary>
		internal static void PopulateAppointmentResources( ref List<JsonNode> ResourceList, AppointmentAccess appAccess)
		{
			AppMemberList allResources = appAccess.GetAllResources();
			foreach (AppMember resource in allResources)
			{
				List<string> l = new List<string>();
				l.Add(resource.Id);
				l.Add(resource.DisplayName);
				ResourceList.Add(new JsonNode(l));
			}
		}

		/// <summary>
		/// Every field is set before the constructor returns. The searchingByKey flag decides
		/// whether the slow lookups (description, links, users, action plan, product UDFs) run, and
		/// it also decides the final m_parentKey.
		/// </summary>
		public MaxAppointmentData(Appointment app, Session userSession, bool searchingByKey, string sSelectedKey, ref AppointmentAccess appAccess, ref UdfAccess sysUdfAccess)
		{
			m_key = app.Key;
			m_dateTime = DateTime.Parse(app.DateTime.Value);
			// Example: a start of 09:00 with DurationMinutes 45 gives an end of 09:45.
			m_endDate = m_dateTime.AddMinutes(app.DurationMinutes.Value);
			if (app.LeadEmailDateTime.Value.Length > 0)
			{
				m_emailDate = DateTime.Parse(app.LeadEmailDateTime.Value);
			}
			else
			{
				// With no stored e-mail time, the e-mail reminder falls 30 minutes before the
				// start, e.g. 08:30 for a 09:00 appointment.
				m_emailDate = m_dateTime.AddMinutes(-30);
			}
			m_alarm = app.Alarm.Value > 0 ? "1" : "0";
			if (app.LeadDateTime.Value.Length > 0)
			{
				m_leadDate = DateTime.Parse(app.LeadDateTime.Value);
			}
			else
			{
				// With no stored lead time, the lead time falls 10 minutes before the start, e.g.
				// 08:50 for 09:00.
				m_leadDate = m_dateTime.AddMinutes(-10);
			}
			m_completed = app.Completed.Value > 0 ? "1" : "0";
			m_owner = app.OwnerId.Value;
			m_text = app.Text.Value;
			m_description = "";
			m_recurringInfo = "";
			m_actionPlanInfo = "";
			m_location = "";
			List<string> ids = new List<string>();
			List<JsonNode> resourceList = new List<JsonNode>();
			m_emailFlag = app.Email.Value > 0 ? "1" : "0";
			m_priority = app.Priority.Value;
			m_private = app.Private.Value > 0 ? "1" : "0";
			m_rsvp = app.Rsvp.Value.ToString();
			m_with = null;
			m_contactinfo = "";			
			m_parentKey = app.ParentKey.Value;
			if ((app.ParentKey.Value.Length == 0) && (app.AbEntryKeys.Count == 1)) //handling for when contact is chosen, but never saved
			{
				m_parentKey = (string)app.AbEntryKeys[0];
			}
			// With several address-book entries there is no single parent, so the key is cleared
			// and With carries a localized note; this is the only place m_with becomes non-null.
			if (app.AbEntryKeys.Count > 1)
			{
				m_parentKey = "";
				m_with = Message.GetMessage(userSession, "Multiple Address Book entries");
			}
			// Keys whose type is "A" are normalized through ToAbEntryKey so they match the form
			// used in link rows.
			if ((m_parentKey.Length > 0) && (GetKeyType(m_parentKey) == "A"))
			{
				m_parentKey = AbEntry.ToAbEntryKey(m_parentKey);
			}
			// These stay empty unless searchingByKey is true, and that emptiness later decides
			// whether m_links and m_users become "" nodes.
			Dictionary<string, JsonNode> links = new Dictionary<string, JsonNode>();
			Dictionary<string, JsonNode> users = new Dictionary<string, JsonNode>();
			if (searchingByKey)
			{
				// The address-book master and login string come from the session; each access
				// object below is created on first use from them and then reused.
				AddressBookMaster masterAb = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
				string sLoginString = (string)userSession["SYS_LoginString"];
				AbEntryAccess abAccess = null;
				CSCaseAccess caseAccess = null;
				OpportunityAccess oppAccess = null;
				CampaignAccess campaignAccess = null;
				// Column names for link rows; every row added to linkdata must carry these eleven
				// values in this order.
				List<string> linkfields = new List<string>();
				linkfields.Add("Master_Id");
				linkfields.Add("Active_Id");
				linkfields.Add("Entity_Type");
				linkfields.Add("Client_Type");
				linkfields.Add("Link_Type");
				linkfields.Add("Name");
				linkfields.Add("FollowUp");
				linkfields.Add("Lead_Status");
				linkfields.Add("Action_Entity_Type");
				linkfields.Add("Action_Client_Type");
				linkfields.Add("Action_Master_Id");
				List<JsonNode> linkdata = new List<JsonNode>();
				List<string> usersfields = new List<string>();
				usersfields.Add("UserID");
				usersfields.Add("DisplayName");
				usersfields.Add("RSVPValue");
				List<JsonNode> usersdata = new List<JsonNode>();
				m_description = appAccess.GetDescription(app.Key);
				// Receives the action plan name; a non-empty value later produces
				// m_actionPlanInfo.
				string loc = "";
				// Each location element may be an AppMember or a plain string; each match
				// overwrites m_location, so with several locations only the last one is kept.
				for (int i = 0; i < app.Locations.Count; i++)
				{
					Object oLocation = app.Locations[i];
					if (oLocation is AppMember)
					{
						AppMember aLocation = (AppMember)oLocation;
						m_location = aLocation.DisplayName;
					}
					else if (oLocation is string)
					{
						String sLocation = (String)oLocation;
						m_location = sLocation;
					}
				}
				for (int i = 0; i < app.Resources.Count; i++)
				{
					AppMember aResource = app.Resources[i];
					ids.Add(aResource.Id);
				}
				// resourceList gets all resources the access object returns, independent of which
				// ones are in ids.
				PopulateAppointmentResources(ref resourceList, appAccess);
				if (app.AbEntryKeys.Count > 0)
				{
					// One ORed key search reads all attached entries in a single ReadList call.
					string[] keys = new string[app.AbEntryKeys.Count];
					for (int i = 0; i < app.AbEntryKeys.Count; i++)
					{
						keys[i] = MxSearchString.MakeKEY((string)app.AbEntryKeys[i]);
					}
					string searchstring = MxSearchString.MakeOR(keys);
					if (abAccess == null)
					{
						abAccess = masterAb.CreateAbEntryAccess(sLoginString);
					}

					abAccess.PopulateFieldLabels = false;
					AbEntryList abEntries = abAccess.ReadList(searchstring, 0);
					// The name gets " - company" for a Contact, and for an Individual only when a
					// company name exists; entries of any other type keep an empty client type.
					foreach (AbEntry abEntry in abEntries)
					{
						string type = "";
						string entryName = FormatUtility.AbNameFirstMiddleLast(abEntry);
						if (abEntry is Contact)
						{
							entryName += " - " + ((Contact)abEntry).CompanyName.Value;
							type = "Contact";
						}
						else if (abEntry is Individual)
						{
							string companyName = ((Individual)abEntry).CompanyName.Value;
							if (companyName.Length > 0)
							{
								entryName += " - " + companyName;
							}
							type = "Individual";
						}
						else if (abEntry is Company)
						{
							type = "Company";
						}
						string leadStatus = abEntry.LeadStatus.Value != 0 ? "1" : "0";
						// Row layout: normalized key, no active id, entity "A", client type, link
						// type "1", display name, no follow-up, lead status, and three empty
						// action columns.
						List<string> linkrow = new List<string>();
						linkrow.Add(AbEntry.ToAbEntryKey(abEntry.Key));
						linkrow.Add("");
						linkrow.Add("A");
						linkrow.Add(type);
						linkrow.Add("1");
						linkrow.Add(entryName);
						linkrow.Add("");
						linkrow.Add(leadStatus);
						linkrow.Add("");
						linkrow.Add("");
						linkrow.Add("");
						linkdata.Add(new JsonNode(linkrow));
					}
				}

				// Uses the raw app.ParentKey, not m_parentKey, so a contact key taken from
				// AbEntryKeys above adds no parent row here; key types other than "C", "O" and "M"
				// leave linkType at 0 and add no row.
				if (app.ParentKey.Value.Length > 0)
				{
					if (abAccess == null)
					{
						abAccess = masterAb.CreateAbEntryAccess(sLoginString);
					}

					abAccess.PopulateFieldLabels = false;
					string parentKey = app.ParentKey.Value;
					string parentKeyType = GetKeyType(parentKey);
					int linkType = 0;
					// Stays "n/a" when the lookup fails or does not return exactly one record.
					string parentEntry = "n/a";
					string activeId = "";
					string followupdate = "";
					switch (parentKeyType)
					{
						case "C":
							{
								if (caseAccess == null)
								{
									caseAccess = masterAb.CreateCSCaseAccess(sLoginString);
								}

								caseAccess.PopulateFieldLabels = false;
								// Any failure while reading or formatting the case is swallowed,
								// and the row is still added below with whatever values were set
								// before the failure.
								try
								{
									CSCaseList list = caseAccess.ReadList(MxSearchString.MakeKEY(parentKey));
									if (list.Count == 1)
									{
										CSCase c = (CSCase)list[0];
										// FormatCaseString also fills activeId, m_contactinfo
										// and followupdate through ref arguments.
										parentEntry = FormatUtility.FormatCaseString(c, userSession, abAccess, ref activeId, ref m_contactinfo, ref followupdate);
										if (app.IsScheduledActionPlanAppointment)//removing followup date for scheduled action plan appointments
										{
											followupdate = "";
										}
									}
								}
								catch
								{
								}
								// Set whatever the lookup returned, so a parent of this type
								// always yields a row.
								linkType = 2;
								break;
							}
						case "O":
							{
								if (oppAccess == null)
								{
									oppAccess = masterAb.CreateOpportunityAccess(sLoginString);
								}

								oppAccess.PopulateFieldLabels = false;
								try
								{
									OpportunityList list = oppAccess.ReadList(MxSearchString.MakeKEY(parentKey));
									if (list.Count == 1)
									{
										Opportunity opp = (Opportunity)list[0];
										// The opportunity formatter takes no follow-up argument,
										// so followupdate stays "" in this branch.
										parentEntry = FormatUtility.FormatOpportunityString(opp, userSession, abAccess, ref activeId, ref m_contactinfo);
										if (app.IsScheduledActionPlanAppointment)//removing followup date for scheduled action plan appointments
										{
											followupdate = "";
										}
									}
								}
								catch
								{
								}
								linkType = 2;
								break;
							}
						case "M":
							{
								if (campaignAccess == null)
								{
									campaignAccess = masterAb.CreateCampaignAccess(sLoginString);
								}

								campaignAccess.PopulateFieldLabels = false;
								// This read is outside any try block, so an exception here leaves
								// the constructor.
								CampaignList list = campaignAccess.ReadList(MxSearchString.MakeKEY(parentKey));
								if (list.Count == 1)
								{
									Campaign campaign = (Campaign)list[0];
									parentEntry = FormatUtility.FormatCampaignString(campaign, userSession, ref followupdate);
								}
								
								linkType = 2;
								break;
							}
						default:
							break;
					}
					if (linkType > 0)
					{
						// Parent row layout: parent key, the active id from the formatter, the key
						// type letter, no client type, link type "2", description, follow-up date,
						// lead status "0", and three empty action columns.
						List<string> linkrow = new List<string>();
						linkrow.Add(parentKey);
						linkrow.Add(activeId);
						linkrow.Add(parentKeyType);
						linkrow.Add("");
						linkrow.Add(linkType.ToString());
						linkrow.Add(parentEntry);
						linkrow.Add(followupdate);
						linkrow.Add("0");
						linkrow.Add("");
						linkrow.Add("");
						linkrow.Add("");
						linkdata.Add(new JsonNode(linkrow));
					}
				}

				// One [UserID, DisplayName, RSVPValue] row per user, in the order of app.Users.
				for (int i = 0; i < app.Users.Count; i++)
				{
					AppMember member = app.Users[i];
					List<string> userrow = new List<string>();
					userrow.Add(member.Id);
					userrow.Add(member.DisplayName);
					userrow.Add(member.DisplayRsvp);
					usersdata.Add(new JsonNode(userrow));
				}

				string actionPlanDisplayText = "";
				if (app.IsScheduledActionPlanAppointment)
				{
					// The action plan row is added only when the plan is found and has a parent
					// key.
					ActionPlanAccess action = masterAb.CreateActionPlanAccess(sLoginString);
					string actionkey = app.GetActionPlanKey();
					action.PopulateFieldLabels = false;
					ActionPlanList l = action.ReadList(actionkey);
					if ((l.Count > 0) && (l[0].ParentKey.Value.Length > 0))
					{
						loc = l[0].Name.Value;
						string entrykey = l[0].ParentKey.Value;
						string entryKeyType = GetKeyType(entrykey);
						string entryClientType = "";
						// Value for the FollowUp column of the action plan row.
						string empty = "";
						// Only parents of type "A" are looked up, to add a display name and client
						// type; other parent types keep an empty client type.
						if (entryKeyType == "A")
						{
							entrykey = AbEntry.ToAbEntryKey(entrykey);
							if (abAccess == null)
							{
								abAccess = masterAb.CreateAbEntryAccess(sLoginString);
							}
							abAccess.PopulateFieldLabels = false;
							AbEntryList abEntries = abAccess.ReadList(MxSearchString.MakeKEY(entrykey), 1);
							if (abEntries.Count > 0)
							{
								AbEntry abEntry = abEntries[0];
								actionPlanDisplayText = FormatUtility.AbNameFirstMiddleLast(abEntry);
								if (abEntry is Contact)
								{
									entryClientType = "Contact";
								}
								else if (abEntry is Individual)
								{
									entryClientType = "Individual";
								}
								else if (abEntry is Company)
								{
									entryClientType = "Company";
								}
							}
						}
						// Action plan row: the plan key, entity "N", link type "3", the plan name,
						// and in the last three columns the parent's key type, client type and
						// key.
						List<string> ent = new List<string>();
						ent.Add(actionkey);
						ent.Add("");
						ent.Add("N");
						ent.Add("");
						ent.Add("3");
						ent.Add(loc);
						ent.Add(empty);
						ent.Add("0");
						ent.Add(entryKeyType);
						ent.Add(entryClientType);
						ent.Add(entrykey);

						linkdata.Add(new JsonNode(ent));
					}
				}
				if (app.IsRecurring.Value > 0)
				{
					// Two localized sentences joined by a CR/LF pair.
					m_recurringInfo = Message.GetMessage(userSession, "This is a recurring appointment.") + "\r\n" + Message.GetMessage(userSession, "Changes made to it will only be applied to this occurrence.");
				}
				if (loc.Length > 0)
				{
					// Example: a plan named "Onboarding" whose parent has no display name gives
					// "Action Plan: Onboarding"; with a name, " - " and that name are appended.
					m_actionPlanInfo = Message.GetMessage(userSession, "Action Plan") + ": " + loc;
					if (!String.IsNullOrEmpty(actionPlanDisplayText))
					{
						m_actionPlanInfo += " - " + actionPlanDisplayText;
					}
				}
				// The only place links and users gain entries, so their counts are above zero
				// exactly when searchingByKey is true.
				links.Add("Fields", new JsonNode(linkfields));
				links.Add("Data", new JsonNode(linkdata));

				users.Add("Fields", new JsonNode(usersfields));
				users.Add("Data", new JsonNode(usersdata));
			}

			if (links.Count > 0)
			{
				m_links = new JsonNode(links);
			}
			else
			{
				m_links = new JsonNode("");
			}

			if (users.Count > 0)
			{
				m_users = new JsonNode(users);
			}
			else
			{
				m_users = new JsonNode("");
			}

			if (sSelectedKey != null && sSelectedKey.Length > 0)
			{
				string selectedContactInfo;
				// Contact info from a case or opportunity parent found above takes precedence; the
				// selected key's info is used only when none was found.
				m_selectedLinks = GetSelectedLinks(userSession, sSelectedKey, out selectedContactInfo); //if a new Link screen has been selected, pass in any changes
				if (m_contactinfo.Length == 0)
				{
					m_contactinfo = selectedContactInfo;
				}
			}
			else
			{
				m_selectedLinks = new JsonNode("");
			}
			// The indexer returns these fields as they are, so Parent, Phone and Email give null
			// rather than a JsonNode.
			m_phone = null;
			m_email = null;
			m_parent = null;
			m_contactKey = null;
			// Together with the next check, m_parentKey keeps the value worked out above only when
			// searchingByKey is false and the appointment is not an action-plan appointment
			// without address-book entries.
			if (app.IsScheduledActionPlanAppointment && !searchingByKey && (app.AbEntryKeys.Count == 0))
			{
				m_parentKey = null; //in this case, app.ParentKey points to the Action Plan, not the contact, so we'd have no way of retrieving this contact's parent anyway
			}
			if (searchingByKey)
			{
				m_parentKey = null;//don't display the parent key for appointments we can enter values for, since those ones aren't scheduled from action plans
			}
			// "1" only when more than one user is attached.
			m_groupappt = app.Users.Count > 1 ? "1" : "0";
			if (searchingByKey)
			{
				m_udfValues = MaxUdf.GetProductsServicesUdfValues(app.Key, userSession, ref sysUdfAccess);
			}
			else
			{
				// Without a key search, one placeholder per SYSTEM_TYPEID_GENERAL value is sent,
				// with its id, its label from GetSystemUdfName and an empty Value.
				List<JsonNode> udfs = new List<JsonNode>();
				foreach (SYSTEM_TYPEID_GENERAL typeID in Enum.GetValues(typeof(SYSTEM_TYPEID_GENERAL)))
				{
					Dictionary<string, JsonNode> udf = new Dictionary<string, JsonNode>();
					udf.Add("Type_Id", new JsonNode(((int)typeID).ToString()));
					udf.Add("Description", new JsonNode(GetSystemUdfName((int)typeID)));
					udf.Add("Value", new JsonNode(""));
					udfs.Add(new JsonNode(udf));
				}
				m_udfValues = new JsonNode(udfs);
			}
			// m_resources stays an empty array when searchingByKey is false, because ids is only
			// filled in that branch.
			m_resources = new JsonNode(ids);
			m_resourceList = new JsonNode(resourceList);
		}
		/// <summary>
		/// String fields are wrapped in a new JsonNode, while node fields are returned as stored;
		/// any name not listed gives a JsonNode of "". Dates are converted with
		/// DateTimeToNumericDateTime.
		/// </summary>
		public override JsonNode this[string fieldName]
		{
			get
			{
				string retVal = null;
				switch (fieldName)
				{
					case "Type": retVal = "A"; break;
					case "Key": retVal = m_key; break;
					case "App_Date": retVal = FormatUtility.DateTimeToNumericDateTime(m_dateTime); break;
					case "Lead_Date": retVal = FormatUtility.DateTimeToNumericDateTime(m_leadDate); break;
					case "End_Date": retVal = FormatUtility.DateTimeToNumericDateTime(m_endDate); break;
					case "Email_Date": retVal = FormatUtility.DateTimeToNumericDateTime(m_emailDate); break;
					case "Location": retVal = m_location; break;
					case "Resources": return m_resources;
					case "ResourceList": return m_resourceList;
					case "Alarm": retVal = m_alarm; break;
					case "EmailFlag": retVal = m_emailFlag; break;
					case "Priority": retVal = m_priority; break;
					case "Private": retVal = m_private; break;
					case "Completed": retVal = m_completed; break;
					case "Rsvp": retVal = m_rsvp; break;
					case "TextCol": retVal = m_text; break;
					case "Description": retVal = m_description; break;
					case "RecurringInfo": retVal = m_recurringInfo; break;
					case "ActionPlanInfo": retVal = m_actionPlanInfo; break;
					case "With": retVal = m_with; break;
					case "Contact_Info": retVal = m_contactinfo; break;
					case "Parent": return m_parent;
					case "Phone": return m_phone;
					case "Email": return m_email;
					case "UdfValues": return m_udfValues;
					case "Links": return m_links;
					case "SelectedLinks": return m_selectedLinks;
					case "Users": return m_users;
					case "GroupAppt": retVal = m_groupappt; break;
					default: retVal = ""; break;
				}
				return new JsonNode(retVal);
			}
		}
		/// <summary>
		/// Each of these 29 names has its own case in the indexer, and the indexer handles no
		/// others. A new field needs an entry in both places.
		/// </summary>
		public static List<string> InitFields() 
		{
			List<string> fields = new List<string>();
			fields.Add("Type");
			fields.Add("Key");
			fields.Add("App_Date");
			fields.Add("Lead_Date");
			fields.Add("Email_Date");
			fields.Add("End_Date");
			fields.Add("Location");
			fields.Add("Resources");
			fields.Add("ResourceList");
			fields.Add("Alarm");
			fields.Add("EmailFlag");
			fields.Add("Priority");
			fields.Add("Private");
			fields.Add("Completed");
			fields.Add("Rsvp");
			fields.Add("TextCol");
			fields.Add("Description");
			fields.Add("RecurringInfo");
			fields.Add("ActionPlanInfo");
			fields.Add("Contact_Info");
			fields.Add("With");
			fields.Add("Phone");
			fields.Add("Email");
			fields.Add("Parent");
			fields.Add("UdfValues");
			fields.Add("Links");
			fields.Add("SelectedLinks");
			fields.Add("Users");
			fields.Add("GroupAppt");
			return fields;
		}

		/// <summary>
		/// Builds a Fields/Data link table for one key, choosing the lookup by the key's type
		/// letter. Types "P" and "T" and "A" only add address-book rows; "C" and "O" add a
		/// descriptive row plus one address-book row; "M" adds only a campaign row. The result
		/// always has both entries, even when no rows are found. sContactInfo is set only in the
		/// "C" and "O" branches.
		/// </summary>
		internal static JsonNode GetSelectedLinks(Session userSession, string sKey, out string sContactInfo)
		{
			AddressBookMaster masterAb = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
			string sLoginString = (string)userSession["SYS_LoginString"];
			AbEntryAccess abAccess = null;
			// Starts empty, so when no branch fills it the final loop adds no rows.
			AbEntryList abEntries = new AbEntryList();
			List<string> linkfields = new List<string>();
			linkfields.Add("Master_Id");
			linkfields.Add("Active_Id");
			linkfields.Add("Entity_Type");
			linkfields.Add("Client_Type");
			linkfields.Add("Link_Type");
			linkfields.Add("Name");
			linkfields.Add("FollowUp");
			linkfields.Add("Lead_Status");
			linkfields.Add("Action_Entity_Type");
			linkfields.Add("Action_Client_Type");
			linkfields.Add("Action_Master_Id");
			List<JsonNode> linkdata = new List<JsonNode>();
			sContactInfo = "";
			if ((sKey != null) && sKey.Length > 0)
			{
				string parentKeyType = GetKeyType(sKey);
				string parentKey = "";
				string followupdate = "";
				string parentEntry = "";

				int linkType = 0;
				if (parentKeyType == "P")
				{
					AppointmentAccess appaccess = masterAb.CreateAppointmentAccess(sLoginString);
					// Reads the selected appointment for the logged-in user, then collects every
					// address-book entry attached to it with one ORed search.
					AppointmentList list = appaccess.ReadListSpecial(sKey, appaccess.GetLoggedInUserKey(), "", "", "", false, 1);
					if (list.Count == 1)
					{
						Appointment a = (Appointment)list[0];
						if (a.AbEntryKeys.Count > 0)
						{
							string[] keys = new string[a.AbEntryKeys.Count];
							for (int i = 0; i < a.AbEntryKeys.Count; i++)
							{
								keys[i] = MxSearchString.MakeKEY((string)a.AbEntryKeys[i]);
							}
							string searchstring = MxSearchString.MakeOR(keys);
							if (abAccess == null)
							{
								abAccess = masterAb.CreateAbEntryAccess(sLoginString);
							}

							abAccess.PopulateFieldLabels = false;
							abEntries = abAccess.ReadList(searchstring, 0);
						}
					}
				}
				else if (parentKeyType == "T")
				{
					TaskAccess taskaccess = masterAb.CreateTaskAccess(sLoginString);
					TaskList list = taskaccess.ReadList(MxSearchString.MakeKEY(sKey));
					if (list.Count == 1)
					{
						Task t = (Task)list[0];
						string contactID = null;
						// The task's contact key is preferred over its parent key; with neither,
						// no entries are read.
						if (t.ParentContactKey.Value.Length > 0)
						{
							contactID = MxSearchString.MakeKEY(t.ParentContactKey.Value);
						}
						else if (t.ParentKey.Value.Length > 0)
						{
							contactID = MxSearchString.MakeKEY(t.ParentKey.Value);
						}
						if (contactID != null)
						{
							if (abAccess == null)
							{
								abAccess = masterAb.CreateAbEntryAccess(sLoginString);
							}

							abAccess.PopulateFieldLabels = false;
							abEntries = abAccess.ReadList(contactID, 0);
						}

					}
				}
				else if (parentKeyType == "C")
				{
					CSCaseAccess access = masterAb.CreateCSCaseAccess(sLoginString);
					access.PopulateFieldLabels = false;
					CSCaseList list = access.ReadList(MxSearchString.MakeKEY(sKey));
					if (list.Count == 1)
					{
						CSCase c = (CSCase)list[0];
						AbEntry parentEntity = null;
						AbEntry contactEntity = null;
						// Searches for the parent and, when present, the contact in one call;
						// parentKey, which goes into the Active_Id column, becomes the contact's
						// key if there is one and the parent's key otherwise.
						string searchKey = MxSearchString.MakeKEY(c.ParentKey);
						if (c.ContactKey.Value.Length > 0)
						{
							searchKey = MxSearchString.MakeOR(searchKey, MxSearchString.MakeKEY(c.ContactKey.Value));
							parentKey = AbEntry.ToAbEntryKey(c.ContactKey.Value);
						}
						else
						{
							parentKey = AbEntry.ToAbEntryKey(c.ParentKey);
						}
						if (abAccess == null)
						{
							abAccess = masterAb.CreateAbEntryAccess(sLoginString);
						}

						abAccess.PopulateFieldLabels = false;
						AbEntryList abEntriesList = abAccess.ReadList(searchKey, 2);
						// Each returned entry is sorted into parent or contact by comparing
						// normalized keys.
						foreach (AbEntry a in abEntriesList)
						{
							string s = AbEntry.ToAbEntryKey(a.Key);
							if (s == AbEntry.ToAbEntryKey(c.ParentKey))
							{
								parentEntity = a;
							}
							else if (s == AbEntry.ToAbEntryKey(c.ContactKey.Value))
							{
								contactEntity = a;
							}
						}
						string parentName = FormatUtility.AbNameFirstMiddleLast(parentEntity);
						string contactName = FormatUtility.AbNameFirstMiddleLast(contactEntity);
						string subject = c.Subject.Value;
						string caseNumber = c.CaseNumber.Value;
						if (c.DeadlineDate.Value.Length > 0)
						{
							followupdate = FormatUtility.DateTimeStringToNumericDateTime(c.DeadlineDate.Value);
						}
						// Without a contact, the info is just the parent name and the parent
						// becomes the address-book row; with one, it is "parent, contact" and the
						// contact becomes the row.
						if (contactEntity == null)
						{
							sContactInfo = parentName;
							abEntries.Add(parentEntity);
						}
						else
						{
							sContactInfo = String.Format("{0}, {1}", parentName, contactName);
							abEntries.Add(contactEntity);
						}
						string caseStr = Message.GetMessage(userSession, "Case");
						string forStr = Message.GetMessage(userSession, "for");
						string regardingStr = Message.GetMessage(userSession, "Regarding");
						// Example shape: "Case 17 for <contact info>; Regarding: <subject>", with
						// the words localized. The follow-up label is appended when a deadline
						// exists, and the date itself goes in the FollowUp column.
						parentEntry = String.Format("{0} {1} {2} {3}; {4}: {5}", caseStr, caseNumber, forStr, sContactInfo, regardingStr, subject);
						if (followupdate.Length > 0)
						{
							parentEntry += "; " + Message.GetMessage(userSession, "Follow-up by") + ": ";
						}
					}
					// Set even when the case is not found, so a row with an empty description is
					// still added.
					linkType = 2;
				}
				else if (parentKeyType == "O")
				{
					OpportunityAccess access = masterAb.CreateOpportunityAccess(sLoginString);
					access.PopulateFieldLabels = false;
					OpportunityList list = access.ReadList(MxSearchString.MakeKEY(sKey));
					if (list.Count == 1)
					{
						Opportunity c = (Opportunity)list[0];
						AbEntry parentEntity = null;
						AbEntry contactEntity = null;
						string searchKey = MxSearchString.MakeKEY(c.ParentKey);
						if (c.ContactKey.Value.Length > 0)
						{
							searchKey = MxSearchString.MakeOR(searchKey, MxSearchString.MakeKEY(c.ContactKey.Value));
							parentKey = AbEntry.ToAbEntryKey(c.ContactKey.Value);
						}
						else
						{
							parentKey = AbEntry.ToAbEntryKey(c.ParentKey);
						}
						if (abAccess == null)
						{
							abAccess = masterAb.CreateAbEntryAccess(sLoginString);
						}

						abAccess.PopulateFieldLabels = false;
						AbEntryList abEntriesList = abAccess.ReadList(searchKey, 2);
						foreach (AbEntry a in abEntriesList)
						{
							string s = AbEntry.ToAbEntryKey(a.Key);
							if (s == AbEntry.ToAbEntryKey(c.ParentKey))
							{
								parentEntity = a;
							}
							else if (s == AbEntry.ToAbEntryKey(c.ContactKey.Value))
							{
								contactEntity = a;
							}
						}
						string parentName = FormatUtility.AbNameFirstMiddleLast(parentEntity);
						string contactName = FormatUtility.AbNameFirstMiddleLast(contactEntity);
						string objective = c.Objective.Value;
						if (contactEntity == null)
						{
							sContactInfo = parentName;
							abEntries.Add(parentEntity);
						}
						else
						{
							sContactInfo = String.Format("{0}, {1}", parentName, contactName);
							abEntries.Add(contactEntity);
						}
						string oppStr = Message.GetMessage(userSession, "Opportunity");
						string forStr = Message.GetMessage(userSession, "for");
						string objectiveStr = Message.GetMessage(userSession, "Objective");
						// Example shape: "Opportunity for <contact info>; Objective: <objective>",
						// with the words localized.
						parentEntry = String.Format("{0} {1} {2}; {3}: {4}", oppStr, forStr, sContactInfo, objectiveStr, objective);
					}
					linkType = 2;
				}
				else if (parentKeyType == "M")
				{
					CampaignAccess access = masterAb.CreateCampaignAccess(sLoginString);
					access.PopulateFieldLabels = false;
					CampaignList list = access.ReadList(MxSearchString.MakeKEY(sKey));
					if (list.Count == 1)
					{
						Campaign c = (Campaign)list[0];
						string name = c.Name.Value;
						if (c.StartDate.Value.Length > 0)
						{
							followupdate = FormatUtility.DateTimeStringToNumericDateTime(c.StartDate.Value);
						}
						// The start date, when present, is carried in the FollowUp column and its
						// label is appended to the description.
						parentEntry = String.Format("Campaign: {0}", name);
						if (followupdate.Length > 0)
						{
							parentEntry += "; " + Message.GetMessage(userSession, "Start date") + ": ";
						}

					}
					linkType = 2;
				}
				else if (parentKeyType == "A")
				{
					if (abAccess == null)
					{
						abAccess = masterAb.CreateAbEntryAccess(sLoginString);
					}

					abAccess.PopulateFieldLabels = false;
					// For type "A", linkType stays 0, so only the address-book row is produced.
					abEntries = abAccess.ReadList(MxSearchString.MakeKEY(sKey));
				}
				if (linkType > 0)
				{
					// Row layout: the selected key as Master_Id, parentKey as Active_Id, the type
					// letter, link type "2", description and follow-up date.
					List<string> linkrow = new List<string>();
					linkrow.Add(sKey);
					linkrow.Add(parentKey);
					linkrow.Add(parentKeyType);
					linkrow.Add("");
					linkrow.Add(linkType.ToString());
					linkrow.Add(parentEntry);
					linkrow.Add(followupdate);
					linkrow.Add("0");
					linkrow.Add("");
					linkrow.Add("");
					linkrow.Add("");
					linkdata.Add(new JsonNode(linkrow));
				}
				// Same row format as the address-book rows in the constructor: the name gets a
				// company suffix for Contact and Individual entries, and link type is "1".
				foreach (AbEntry abEntry in abEntries)
				{
					string type = "";
					parentEntry = FormatUtility.AbNameFirstMiddleLast(abEntry);
					if (abEntry is Contact)
					{
						parentEntry += " - " + ((Contact)abEntry).CompanyName.Value;
						type = "Contact";
					}
					else if (abEntry is Individual)
					{
						string companyName = ((Individual)abEntry).CompanyName.Value;
						if (companyName.Length > 0)
						{
							parentEntry += " - " + companyName;
						}
						type = "Individual";
					}
					else if (abEntry is Company)
					{
						type = "Company";
					}
					string leadStatus = abEntry.LeadStatus.Value != 0 ? "1" : "0";
					List<string> linkrow = new List<string>();
					linkrow.Add(AbEntry.ToAbEntryKey(abEntry.Key));
					linkrow.Add("");
					linkrow.Add("A");
					linkrow.Add(type);
					linkrow.Add("1");
					linkrow.Add(parentEntry);
					linkrow.Add("");
					linkrow.Add(leadStatus);
					linkrow.Add("");
					linkrow.Add("");
					linkrow.Add("");
					linkdata.Add(new JsonNode(linkrow));
				}
			}

			// Both entries are always present, so a client receives a table with no rows rather
			// than "" when nothing is found.
			Dictionary<string, JsonNode> links = new Dictionary<string, JsonNode>();
			links.Add("Fields", new JsonNode(linkfields));
			links.Add("Data", new JsonNode(linkdata));
			return new JsonNode(links);
		}
	}
}
