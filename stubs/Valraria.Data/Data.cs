// Stand-in for the maker's CRM data layer (Valraria.Data), which can't be had here: the types and members the data service calls.
// Those the sign-in, address book and client jobs use work for real (here, Store.cs and Entries.cs); the others are declared only
// until their jobs are served.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Valraria.Data
{
    public class AbEntryList : List<AbEntry>
    {
    }
    public enum AbEntryOLID { EMAIL1, EMAIL2, EMAIL3 }
    public class ActionPlan
    {
        public dynamic Name { get; set; }
        public dynamic ParentKey { get; set; }
    }
    public class ActionPlanAccess
    {
        public bool PopulateFieldLabels { get; set; }
        public ActionPlanList ReadList(string actionkey) { throw new NotImplementedException(); }
    }
    public class ActionPlanList : List<ActionPlan>
    {
    }
    public class AddressBookList : List<AddressBook>
    {
    }
    public class AppMember
    {
        public AppMember() { }
        public AppMember(string owner) { }
        public string DisplayName { get; set; }
        public string DisplayRsvp { get; set; }
        public string Id { get; set; }
        public string Key { get; set; }
    }
    public class AppMemberList : List<AppMember>
    {
    }
    public class Appointment
    {
        public Appointment() { }
        public Appointment(string sParentKey) { }
        public List<string> AbEntryKeys { get; set; }
        public dynamic Alarm { get; set; }
        public dynamic Completed { get; set; }
        public dynamic DateTime { get; set; }
        public dynamic DurationMinutes { get; set; }
        public dynamic Email { get; set; }
        public dynamic EndDateTime { get; set; }
        public dynamic IsRecurring { get; set; }
        public bool IsScheduledActionPlanAppointment { get; set; }
        public string Key { get; set; }
        public dynamic LeadDateTime { get; set; }
        public dynamic LeadEmailDateTime { get; set; }
        public dynamic LeadEmailMinutes { get; set; }
        public dynamic LeadMinutes { get; set; }
        public dynamic Locations { get; set; }
        public dynamic OwnerId { get; set; }
        public dynamic ParentKey { get; set; }
        public dynamic Priority { get; set; }
        public dynamic Private { get; set; }
        public dynamic Resources { get; set; }
        public dynamic Rsvp { get; set; }
        public dynamic Text { get; set; }
        public List<AppMember> Users { get; set; }
        public string GetActionPlanKey() { throw new NotImplementedException(); }
    }
    public class AppointmentAccess
    {
        public string LoggingTimeZoneDisplay { get; set; }
        public double LoggingTimeZoneOffset { get; set; }
        public string MostRecentLoggedNote { get; set; }
        public bool PopulateFieldLabels { get; set; }
        public void Delete(string sKey, bool bUseNotification, bool arg2) { throw new NotImplementedException(); }
        public AppMemberList GetAllLocations() { throw new NotImplementedException(); }
        public AppMemberList GetAllResources() { throw new NotImplementedException(); }
        public string GetDescription(object key) { throw new NotImplementedException(); }
        public dynamic GetLoggedInUserKey() { throw new NotImplementedException(); }
        public void Insert(Appointment appointment, string prodKeys, string catKeys, bool bNotify) { throw new NotImplementedException(); }
        public System.Data.DataTable ReadFreeTimeIntervals(System.Collections.ArrayList locationList, string arg1, string arg2) { throw new NotImplementedException(); }
        public AppointmentList ReadListSpecial(object sKey, object arg1, string arg2, string arg3, string arg4, bool arg5, int arg6) { throw new NotImplementedException(); }
        public AppointmentList ReadListSpecial(string searchString, string startDateString, string desiredOwner, System.Collections.ArrayList types, string endDateString, string rangeEndString, bool arg6, bool bShowContactApp, int maxRecords) { throw new NotImplementedException(); }
        public void SetDescription(object key, string sDescription, bool arg2) { throw new NotImplementedException(); }
        public void SetSortedUserList(object arg0) { throw new NotImplementedException(); }
        public void TurnOffAlarm(System.Collections.ArrayList alarmList) { throw new NotImplementedException(); }
        public void Update(Appointment appointment, bool arg1, bool arg2) { throw new NotImplementedException(); }
    }
    public class AppointmentList : List<Appointment>
    {
    }
    public class Campaign
    {
        public dynamic Name { get; set; }
        public dynamic StartDate { get; set; }
    }
    public class CampaignAccess
    {
        public bool PopulateFieldLabels { get; set; }
        public CampaignList ReadList(object arg0) { throw new NotImplementedException(); }
    }
    public class CampaignList : List<Campaign>
    {
    }
    public class ConfigSettingList : List<ConfigSetting>
    {
    }
    public class CSCaseList : List<CSCase>
    {
    }
    public class CurrencyList : List<Currency>
    {
    }
    public class Customization
    {
        public int CustomizationId { get; set; }
        public string LastModifyDate { get; set; }
    }
    public class CustomizationAccess
    {
        // The customizations (Customization elements of the data file)
        public CustomizationList ReadCustomizationList()
        {
            CustomizationList list = new CustomizationList();
            list.AddRange(Store.Elements("Customization").Select(e => new Customization { CustomizationId = int.Parse(e.GetAttribute("Id")), LastModifyDate = e.GetAttribute("LastModifyDate") }));
            return list;
        }

        // A customization's strings (its String elements)
        public CustomizationStringList ReadCustomizationStrList(object customizationId, string application)
        {
            CustomizationStringList list = new CustomizationStringList();
            list.AddRange(Store.Elements("Customization").Where(e => e.GetAttribute("Id") == customizationId.ToString()).SelectMany(e => e.SelectNodes("String").Cast<XmlElement>())
                .Select(e => new CustomizationString { ResourceId = e.GetAttribute("ResourceId"), DefaultValue = e.GetAttribute("Default"), Value = e.GetAttribute("Value"),
                    ResourceType = (CustomizationResType)Enum.Parse(typeof(CustomizationResType), e.GetAttribute("ResourceType")) }));
            return list;
        }
    }
    public class CustomizationList : List<Customization>
    {
    }
    public enum CustomizationResType { maxStringType, deleteMessageType }
    public class CustomizationString
    {
        public string DefaultValue { get; set; }
        public string ResourceId { get; set; }
        public CustomizationResType ResourceType { get; set; }
        public string Value { get; set; }
    }
    public class CustomizationStringList : List<CustomizationString>
    {
    }
    public class DocumentControlOption
    {
        public enum DocumentTypeIDs { DTClient, DTCase, DTOpportunity }
    }
    public class DocumentList : List<Document>
    {
    }
    public class FavoriteListList : List<FavoriteList>
    {
    }
    public class GroupList : List<Group>
    {
    }
    public enum MandatoryDefinition { Required, Optional }
    public class MandatoryFieldDef
    {
        public int Index { get; set; }
        public MandatoryDefinition Value { get; set; }
    }
    public class MandatoryFields
    {
        public List<MandatoryFieldDef> Fields { get; set; }
        public string OwnerName { get; set; }
    }
    public class MandatoryFieldsAccess
    {
        // The mandatory field settings of each kind of record (Mandatory elements: the indexes of its mandatory detail fields)
        public List<MandatoryFields> ReadList()
        {
            return Store.Elements("Mandatory").Select(e => new MandatoryFields { OwnerName = e.GetAttribute("Kind"),
                Fields = e.GetAttribute("Indexes").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(i => new MandatoryFieldDef { Index = int.Parse(i), Value = MandatoryDefinition.Required }).ToList() }).ToList();
        }
    }
    public class MxFieldList : List<MxField>
    {
    }
    public class MxKeyTypeException : Exception
    {
    }
    public enum MxListReadType { FullMxObject }
    public class MxLoginDisabledException : Exception
    {
    }
    public enum MxTableId { Sale }
    public class NoteList : List<Note>
    {
    }
    public class OpportunityList : List<Opportunity>
    {
    }
    public class OptionList : List<Option>
    {
    }
    public enum OptionListID { StatusList = 82030, NextActionList = 82031, StageList = 82032, OPPORTUNITY_CLOSED_COMMENTS = 82033 }
    public class SearchCatalogList : List<SearchCatalog>
    {
    }
    public class Task
    {
        public Task() { }
        public Task(string sParentKey) { }
        public Task(string sParentKey, string contactKey) { }
        public dynamic Alarm { get; set; }
        public dynamic Completed { get; set; }
        public dynamic DateTime { get; set; }
        public bool IsCaseFollowUp { get; set; }
        public string Key { get; set; }
        public dynamic LeadDateTime { get; set; }
        public dynamic LeadMinutes { get; set; }
        public dynamic Owner { get; set; }
        public dynamic ParentContactKey { get; set; }
        public dynamic ParentKey { get; set; }
        public dynamic PersonalActivity { get; set; }
        public dynamic Priority { get; set; }
        public dynamic Text { get; set; }
        public dynamic Timeless { get; set; }
        public void TimelessOverride(bool bTimeless) { throw new NotImplementedException(); }
    }
    public class TaskAccess
    {
        public string LoggingTimeZoneDisplay { get; set; }
        public double LoggingTimeZoneOffset { get; set; }
        public bool PopulateFieldLabels { get; set; }
        public void Delete(string sKey) { throw new NotImplementedException(); }
        public void Insert(Task aTask) { throw new NotImplementedException(); }
        public TaskList ReadList(object arg0) { throw new NotImplementedException(); }
        public TaskList ReadList(object sTaskSearchString, int maxRecords) { throw new NotImplementedException(); }
        public void Update(Task aTask) { throw new NotImplementedException(); }
    }
    public class TaskList : List<Task>
    {
    }
    public enum UdfDataType { TextCheck, Number, Date, String }
    public class UdfDefinitionList : List<UdfDefinition>
    {
    }
    public class UserList : List<User>
    {
    }
}
