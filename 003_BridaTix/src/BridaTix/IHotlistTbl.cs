/*
 * Declares a COM interface to an external hotlist table object, the broadest in this group.
 * Besides Select and GetNext, it has min and max field bounds, SubFilterStart and SubFilterEnd,
 * and seven read-write columns. As with the others, every call is forwarded by dispatch ID, and
 * strings and untyped values are marshaled as BSTRs and VARIANTs.
 */
using System;
using System.Runtime.InteropServices;


namespace BridaTix
{
    #region IHotlistTbl

    [ComImport]
    [TypeIdentifier]
    [Guid("AF1C231C-A68D-4297-8FF5-44F5F3E8CF58")]
    public interface IHotlistTbl
    {
        [DispId(1)]
        bool Select( [In] int lMaxRowCount = 0 );

        [DispId(3)]
        bool GetNext();

        [DispId(9)]
        bool SetMinValue( [In] [MarshalAs(UnmanagedType.BStr)] string FieldName, [In] [MarshalAs(UnmanagedType.Struct)] object MinValue, [In] bool bInclusive );

        [DispId(10)]
        bool SetMaxValue( [In] [MarshalAs(UnmanagedType.BStr)] string FieldName, [In] [MarshalAs(UnmanagedType.Struct)] object MaxValue, [In] bool bInclusive );

        /// <summary>
        /// Both flags are plain bools passed by value. The interface itself does nothing to pair
        /// this call with SubFilterEnd, so any pairing is left to the COM object and its callers.
        /// </summary>
        [DispId(18)]
        void SubFilterStart( [In] bool bAndConcatenation, [In] bool bNot );

        [DispId(19)]
        void SubFilterEnd();

        string Client_Id
        {
            [DispId(102)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(102)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        int Contact_Number
        {
            [DispId(103)]
            get;
            [DispId(103)]
            [param: In]
            set;
        }

        string Owner_Id
        {
            [DispId(104)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(104)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Completed and Related_To are declared as ints, not bools or enums, so callers pass and
        /// read raw numbers.
        /// </summary>
        int Completed
        {
            [DispId(109)]
            get;
            [DispId(109)]
            [param: In]
            set;
        }

        string Opp_Id
        {
            [DispId(110)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(110)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        int Opp_Number
        {
            [DispId(111)]
            get;
            [DispId(111)]
            [param: In]
            set;
        }

        int Related_To
        {
            [DispId(125)]
            get;
            [DispId(125)]
            [param: In]
            set;
        }
    }

    #endregion IHotlistTbl

}
