/*
 * Declares a COM interface to an external letters table object, with Select, EndSelect and Clear
 * and four columns bound by dispatch ID; unlike the other table interfaces, it has no GetNext.
 */
using System;
using System.Runtime.InteropServices;


namespace BridaTix
{
    #region ILetters

    [ComImport]
    [TypeIdentifier]
    [Guid("00C9E291-AADD-4F75-AC1D-F12807A90C27")]
    public interface ILetters
    {
        [DispId(1)]
        bool Select( [In] int lMaxRowCount = 0 );

        [DispId(2)]
        void EndSelect();

        [DispId(6)]
        void Clear();

        int Data_Machine_Id
        {
            [DispId(101)]
            get;
            [DispId(101)]
            [param: In]
            set;
        }

        int Sequence_Number
        {
            [DispId(102)]
            get;
            [DispId(102)]
            [param: In]
            set;
        }

        int Record_Id
        {
            [DispId(114)]
            get;
            [DispId(114)]
            [param: In]
            set;
        }

        /// <summary>
        /// TextCol is marshaled as a VARIANT both ways, so its value arrives as a boxed object
        /// whose runtime type the caller must check before casting.
        /// </summary>
        object TextCol
        {
            [DispId(115)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [DispId(115)]
            [param: In]
            [param: MarshalAs(UnmanagedType.Struct)]
            set;
        }
    }

    #endregion ILetters

}
