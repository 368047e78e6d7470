/*
 * Declares a COM interface to an external customization object, exposing Select, EndSelect and
 * GetNext plus one string column, Last_Modify_Date, marshaled as a BSTR.
 */
using System;
using System.Runtime.InteropServices;


namespace BridaTix
{
    #region ICustomization

    [ComImport]
    [TypeIdentifier]
    [Guid("21D04736-B6A0-405A-8AE2-3FDBC9F8C850")]
    public interface ICustomization
    {
        [DispId(1)]
        bool Select( [In] int lMaxRowCount = 0 );

        [DispId(2)]
        void EndSelect();

        [DispId(3)]
        bool GetNext();

        string Last_Modify_Date
        {
            [DispId(108)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(108)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }

    #endregion ICustomization

}
