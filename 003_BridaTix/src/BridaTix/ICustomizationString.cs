/*
 * Declares a COM interface to an external customization-string table object. It has query methods,
 * a SetMinValue filter and three string columns, all bound by dispatch ID.
 */
using System;
using System.Runtime.InteropServices;


namespace BridaTix
{
    #region ICustomizationString

    [ComImport]
    [TypeIdentifier]
    [Guid("8BFD5F5E-93DF-4204-897F-2AE1573B8999")]
    public interface ICustomizationString
    {
        [DispId(1)]
        bool Select( [In] int lMaxRowCount = 0 );

        [DispId(2)]
        void EndSelect();

        [DispId(3)]
        bool GetNext();

        /// <summary>
        /// Only a lower bound is declared here; unlike IAppointmentsTbl, this interface has no
        /// SetMaxValue member at ID 10.
        /// </summary>
        [DispId(9)]
        bool SetMinValue( [In] [MarshalAs(UnmanagedType.BStr)] string FieldName, [In] [MarshalAs(UnmanagedType.Struct)] object MinValue, [In] bool bInclusive );

        string Customization_Type
        {
            [DispId(104)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(104)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        string Resource_Id
        {
            [DispId(106)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(106)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// ID 108 is also Last_Modify_Date on ICustomization; a dispatch ID has meaning only within
        /// its own interface.
        /// </summary>
        string Value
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

    #endregion ICustomizationString

}
