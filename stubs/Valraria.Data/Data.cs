// Stand-in for the maker's CRM data layer (Valraria.Data), which can't be had here: the list types and enumerations the data
// service names; the records and their access classes are in Store.cs, Entries.cs, Notes.cs, Searches.cs, Cases.cs and
// Activities.cs.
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
    public class ActionPlanList : List<ActionPlan>
    {
    }
    public class AddressBookList : List<AddressBook>
    {
    }
    public class AppMemberList : List<AppMember>
    {
    }
    public class AppointmentList : List<Appointment>
    {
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
