/*
 * Declares a COM interface through which .NET code drives an external appointments table object.
 * The interface keeps no state of its own: every member call is forwarded to that object by its
 * dispatch ID. Strings cross the boundary as BSTRs and untyped values as VARIANTs, and the bool
 * results of the query methods come straight from the object.
 */
using System;
using System.Runtime.InteropServices;


namespace BridaTix
{
    #region IAppointmentsTbl

    /// <summary>
    /// With ComImport and TypeIdentifier, the runtime matches this interface to others by its GUID,
    /// so the GUID must stay exactly as it is.
    /// </summary>
    [ComImport]
    [Guid("36A4CE36-0063-4A41-AF93-E7ECAC68446D")]
    [TypeIdentifier]
    public interface IAppointmentsTbl
    {
        [DispId(1)]
        bool Select( [In] int lMaxRowCount = 0 );

        [DispId(3)]
        bool GetNext();

        [DispId(9)]
        bool SetMinValue( [In] [MarshalAs(UnmanagedType.BStr)] string FieldName, [In] [MarshalAs(UnmanagedType.Struct)] object MinValue, [In] bool bInclusive );

        [DispId(10)]
        bool SetMaxValue( [In] [MarshalAs(UnmanagedType.BStr)] string FieldName, [In] [MarshalAs(UnmanagedType.Struct)] object MaxValue, [In] bool bInclusive );

        string Owner_Id
        {
            [DispId(103)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(103)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        string Client_Id
        {
            [DispId(107)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(107)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        int Contact_Number
        {
            [DispId(108)]
            get;
            [DispId(108)]
            [param: In]
            set;
        }

        string Master_Id
        {
            [DispId(134)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(134)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        int Master_Number
        {
            [DispId(135)]
            get;
            [DispId(135)]
            [param: In]
            set;
        }

        int Entity_Type
        {
            [DispId(136)]
            get;
            [DispId(136)]
            [param: In]
            set;
        }
    }

    #endregion IAppointmentsTbl

}
