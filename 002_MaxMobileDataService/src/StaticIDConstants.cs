namespace MaxMobileDataService
{
  /// <summary>
  /// Bit flags, so values can be combined, e.g. COMPANY | CONTACT = 5.
  /// </summary>
  enum ADDRESS_BOOK_FILTER
  {
    NONE = 0,
    COMPANY = 0X00000001,
    INDIVIDUAL = 0X00000002,
    CONTACT = 0X00000004
  }

  enum FIELD_ID_AB
  {
    eBF_Website = 16,
    eBF_Email1 = 30,
    eBF_Email2 = 32,
    eBF_Email3 = 34,
    eBF_DoNotSolicitBy = 35,
    eBF_TypeOfEntry = 36,
    eBF_LeadStatus = 42,
    eBF_MaxExchDist = 43,
  }

  enum FIELD_ID_CS
  {
    eBF_CS_Category = 327687,
    eBF_CS_Product = 327707,
    eBF_CS_FeeType = 327689,
    eBF_CS_Solution = 327708
  }

  /// <summary>
  /// Type IDs at or above USER are compared against this boundary.
  /// </summary>
  enum SYSTEM_TYPEID_BOUNDARIES
  {
    USER = 58000,
  }

  enum SYSTEM_TYPEID_AB
  {
    EMAIL1 = 58850,
    EMAIL2 = 58852,
    EMAIL3 = 58853,
    WEBSITE = 58851,
    DONOTSOLICIT = 60031,
    CATEGORY = 60030,
    MAXEXCHANGE = 59900,
    LEADSTATUS = 57998,
    CALL = 58854,
    CALLRESULT = 58855,
    CALL_LASTDATE = 58856,
  }

  /// <summary>
  /// The e-mail factors of an address book entry, by their option list IDs.
  /// </summary>
  enum AB_ENTRY_FACTOR_TYPE
  {
    EMAIL1 = SYSTEM_TYPEID_AB.EMAIL1,
    EMAIL2 = SYSTEM_TYPEID_AB.EMAIL2,
    EMAIL3 = SYSTEM_TYPEID_AB.EMAIL3,
  }

  enum SYSTEM_TYPEID_GENERAL
  {
    CATEGORIES = 60025,
    PRODUCTS_SERVICES = 60028
  }

  enum SYSTEM_TYPEID_CONTACT
  {
    SYSTEM_TYPEID_CONTACT_ACTIVITY = 60048,
  }

  enum SYSTEM_TYPEID_CS
  {
    TYPE = 60022,
    REASON = 60023,
    ORIGIN = 60024,
    BILLING_TYPE = 60027,
    QUEUE = 60029,
    STATUS = 60041,
  }

  //OPPORTUNITIES
  enum SYSTEM_TYPEID_OPP
  {
    CONFIDENCE_RATING = 60045,
    SYSTEM_TYPEID_OPP_COMPETITOR = 60046,
    SYSTEM_TYPEID_OPP_LOST_CONTACT = 60047,
    EXPECTED_SAL_PCT = 60049,
    EXPECTED_SAL_DAYS = 60050,
    DAYS_IN_SALE = 60051,
  }

  enum FIELD_ID_OPP
  {
    eBF_OPP_Confidence_Rating = 4,
    eBF_OPP_Product = 7,
    eBF_OPP_Category = 8,
    eBF_OPP_Completion_Reason = 11
  }

  /// <summary>
  /// IDs from 800000 up stay clear of the field ID ranges above.
  /// </summary>
  enum MANDATORY_FIELD_ID
  {
    COMPLETION_REASON = 800000,
    CS_BILLING_TYPE = 800001,
    CS_SOLUTION_NOTE = 800002,
  }
}
