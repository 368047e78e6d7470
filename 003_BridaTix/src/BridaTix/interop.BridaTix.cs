/*
 * Declares the .NET side of several COM interfaces so managed code can call table-like COM objects
 * through dispatch ids. Each interface has a row-selection method, in some cases row navigation
 * and write methods, and typed column properties. Strings cross the boundary as BSTRs. The
 * interfaces hold no state of their own: every call goes to the COM object the reference was cast
 * from. The GUIDs and DispIds must match that object's type library exactly, or calls fail at run
 * time.
 */
namespace BridaTix
{
    using global::System;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// ComImport with TypeIdentifier lets the runtime treat this declaration as equivalent to any
    /// other declaration carrying the same GUID, so the GUID must stay unchanged even though only
    /// some members are declared.
    /// </summary>
    [ComImport, Guid("2AC4D061-26ED-4E37-B34A-3F9F8E6B4033"), TypeIdentifier]
    public interface IMECISyncScheduleTbl
    {
        [DispId(1)]
        bool Select([In] int lMaxRowCount = 0);
        [DispId(2)]
        void EndSelect();
        [DispId(3)]
        bool GetNext();
        /// <summary>
        /// A property's getter and setter share one DispId, and COM tells them apart by the
        /// invocation kind: property get versus property put.
        /// </summary>
        int Enabled { [DispId(0x66)] get; [DispId(0x66)] [param: In] set; }
        /// <summary>
        /// The same column name has a different id in other interfaces: MaxUserId is 0x6a here but
        /// 0x6b in IMECISyncSessionTbl, so ids must never be copied from one interface to another.
        /// </summary>
        string MaxUserId { [DispId(0x6a)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x6a)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string ExtType { [DispId(0x6b)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x6b)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string ExtDbName { [DispId(0x6c)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x6c)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string SyncTable { [DispId(0x71)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x71)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string SyncCriteria { [DispId(0x72)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x72)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string SyncCriteriaExt { [DispId(0x73)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x73)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }

    [ComImport, Guid("E0D22992-F33E-4577-9237-8FAE86FE217B"), TypeIdentifier]
    public interface IMECISyncSessionTbl
    {
        [DispId(1)]
        bool Select([In] int lMaxRowCount = 0);
        int SessionId { [DispId(0x67)] get; [DispId(0x67)] [param: In] set; }
        string MaxUserId { [DispId(0x6b)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x6b)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string ExtType { [DispId(0x6c)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x6c)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string ExtDbName { [DispId(0x6d)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x6d)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// 110 is decimal, equal to 0x6e, the id right after ExtDbName's 0x6d.
        /// </summary>
        string LockId { [DispId(110)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(110)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }

    [ComImport, Guid("8E2AAA64-7841-4023-95B5-B43AE0017ECA"), TypeIdentifier]
    public interface IOpportunityTbl
    {
        [DispId(1)]
        bool Select([In] int lMaxRowCount = 0);
        [DispId(3)]
        bool GetNext();
        /// <summary>
        /// Takes a category id instead of a row limit, with DispId 0x16, which is 22.
        /// </summary>
        [DispId(0x16)]
        bool SelectFromFavoriteList([In] int lCatId);
        int Data_Machine_Id { [DispId(0x65)] get; [DispId(0x65)] [param: In] set; }
        int Sequence_Number { [DispId(0x66)] get; [DispId(0x66)] [param: In] set; }
        string Client_Id { [DispId(0x67)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x67)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string Opp_Id { [DispId(0x68)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x68)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string Cont_Client_Id { [DispId(0x80)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x80)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        int Cont_Cont_No { [DispId(0x81)] get; [DispId(0x81)] [param: In] set; }
        int Opp_Number { [DispId(0x88)] get; [DispId(0x88)] [param: In] set; }
    }

    [ComImport, Guid("63DFE574-DFB5-453E-B48A-76A224833B6E"), TypeIdentifier]
    public interface ISysWebSyncStatus
    {
        [DispId(1)]
        bool Select([In] int lMaxRowCount = 0);
        [DispId(3)]
        bool GetNext();
        /// <summary>
        /// Insert and Update take no arguments, so whatever they write can only come from the COM
        /// object's own state, which callers shape through the properties below.
        /// </summary>
        [DispId(4)]
        bool Insert();
        [DispId(5)]
        bool Update();
        [DispId(7)]
        void Clear();
        int SessionId { [DispId(0x65)] get; [DispId(0x65)] [param: In] set; }
        string SyncTable { [DispId(0x66)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x66)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        int Status { [DispId(0x67)] get; [DispId(0x67)] [param: In] set; }
        string Response { [DispId(0x68)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x68)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }

    [ComImport, Guid("5FE54D4B-C94F-4A84-B8CD-1BB42DDCC7F3"), TypeIdentifier]
    public interface ISystem
    {
        /// <summary>
        /// Here Select has DispId 3 rather than 1, as in IUsers, so ids follow each COM type rather
        /// than one shared scheme.
        /// </summary>
        [DispId(3)]
        bool Select([In] int lMaxRowCount = 0);
        /// <summary>
        /// There is only a getter, so managed code cannot assign this property through this
        /// interface.
        /// </summary>
        int Data_Machine_Id { [DispId(100)] get; }
        int Security { [DispId(0x6a)] get; [DispId(0x6a)] [param: In] set; }
    }

    [ComImport, Guid("0CEB01CA-F083-4D72-9F1F-194E0165EE3F"), TypeIdentifier]
    public interface IUDFDefsTbl
    {
        [DispId(1)]
        bool Select([In] int lMaxRowCount = 0);
        [DispId(2)]
        void EndSelect();
        [DispId(7)]
        void Clear();
        int Data_Machine_Id { [DispId(0x65)] get; [DispId(0x65)] [param: In] set; }
        int Sequence_Number { [DispId(0x66)] get; [DispId(0x66)] [param: In] set; }
        int Type_Id { [DispId(0x68)] get; [DispId(0x68)] [param: In] set; }
        int Code_Id { [DispId(0x69)] get; [DispId(0x69)] [param: In] set; }
    }

    [ComImport, Guid("500CDB58-EA2B-11D3-905C-0080C8E65DBE"), TypeIdentifier]
    public interface IUsers
    {
        [DispId(3)]
        bool Select([In] int lMaxRowCount = 0);
        string User_Id { [DispId(100)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(100)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// 0x15d is 349 in decimal.
        /// </summary>
        int Disabled { [DispId(0x15d)] get; [DispId(0x15d)] [param: In] set; }
    }
}
