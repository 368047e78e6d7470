/*
 * Declares a COM interface to an external clients table object, with query methods and four
 * read-write column properties, each bound by dispatch ID.
 */
using System;
using System.Runtime.InteropServices;


namespace BridaTix
{
    #region IClients

    [ComImport]
    [Guid("8F4FE6D6-C5FC-493D-B89E-6DB983269DC1")]
    [TypeIdentifier]
    public interface IClients
    {
        [DispId(1)]
        bool Select( [In] int lMaxRowCount = 0 );

        [DispId(3)]
        bool GetNext();

        [DispId(22)]
        bool SelectFromFavoriteList( [In] int lCatId );

        /// <summary>
        /// The getter and setter share ID 100 because IDispatch tells a property get from a put by
        /// its invoke flag, not by its ID.
        /// </summary>
        string Client_Id
        {
            [DispId(100)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(100)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        int Contact_Number
        {
            [DispId(101)]
            get;
            [DispId(101)]
            [param: In]
            set;
        }

        int Data_Machine_Id
        {
            [DispId(130)]
            get;
            [DispId(130)]
            [param: In]
            set;
        }

        int Sequence_Number
        {
            [DispId(131)]
            get;
            [DispId(131)]
            [param: In]
            set;
        }
    }

    #endregion IClients

}
