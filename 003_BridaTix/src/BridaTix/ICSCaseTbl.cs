/*
 * Declares a COM interface to an external case table object, whose query methods and column
 * properties are all forwarded by dispatch ID, with strings marshaled as BSTRs.
 */
using System;
using System.Runtime.InteropServices;


namespace BridaTix
{
    #region ICSCaseTbl

    [ComImport]
    [TypeIdentifier]
    [Guid("D256A98D-56AA-4629-AE97-79B864BD351F")]
    public interface ICSCaseTbl
    {
        [DispId(1)]
        bool Select( [In] int lMaxRowCount = 0 );

        [DispId(3)]
        bool GetNext();

        [DispId(22)]
        bool SelectFromFavoriteList( [In] int lCatId );

        string Case_Id
        {
            [DispId(102)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(102)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Dispatch IDs are scoped to one interface: Client_Id is 103 here but 107 on
        /// IAppointmentsTbl, so a member copied between interfaces must take the target interface's
        /// own ID.
        /// </summary>
        string Client_Id
        {
            [DispId(103)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(103)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        string Contact_Id
        {
            [DispId(121)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(121)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        int Contact_Number
        {
            [DispId(122)]
            get;
            [DispId(122)]
            [param: In]
            set;
        }

        int Data_Machine_Id
        {
            [DispId(123)]
            get;
            [DispId(123)]
            [param: In]
            set;
        }

        int Sequence_Number
        {
            [DispId(124)]
            get;
            [DispId(124)]
            [param: In]
            set;
        }
    }

    #endregion ICSCaseTbl
}
