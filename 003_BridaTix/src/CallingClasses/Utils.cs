/*
 * Helpers shared by the sync code. A severity-filtered text logger and an XML dump are each
 * switched on by appSettings entries, which are reread on every call. Parsers cover a "[DMID/SN]"
 * sequence id and semicolon-separated name=value criteria strings. None of the helpers keeps state
 * between calls.
 */
using System;

namespace CallingClasses
{
    public class Utils
    {
        /// <summary>
        /// Lower numbers are more severe; LogEvent writes an event only when its number is at most
        /// the configured MaxLogSeverity.
        /// </summary>
        public enum enSEVERITY
        {
            eErrorCritical = 1,
            eError = 2,
            eWarning = 3,
            eInfo = 4,
            eSuccess = 5,
            eTrace = 6,
        }


        /// <summary>
        /// Each name is padded to seven characters so the severity column of the log lines up;
        /// values outside the enum get the ??? placeholder.
        /// </summary>
        private static string SeverityName(enSEVERITY eSeverity )
        {
            switch( eSeverity )
            {
                case enSEVERITY.eErrorCritical: return "!ERROR ";
                case enSEVERITY.eError        : return "ERROR  ";
                case enSEVERITY.eWarning      : return "WARNING";
                case enSEVERITY.eInfo         : return "INFO   ";
                case enSEVERITY.eSuccess      : return "SUCCESS";
                case enSEVERITY.eTrace        : return "TRACE  ";
                default                       : return "???    ";
            }
        }

        /// <summary>
        /// Example: with MaxLogSeverity set to 3, eErrorCritical, eError and eWarning are appended
        /// to the MaxLogFile path, while eInfo, eSuccess and eTrace return early.
        /// </summary>
        public static void LogEvent( string sDeviceId, string sUserId, enSEVERITY eSeverity, string sEventText )
        {
            int nMaxSeverity = 0;

            string sMaxLogSeverity = System.Configuration.ConfigurationManager.AppSettings["MaxLogSeverity"];
            string sLogFile        = System.Configuration.ConfigurationManager.AppSettings["MaxLogFile"];

            if( sMaxLogSeverity == null || sMaxLogSeverity.Trim().Length == 0 || sLogFile == null || sLogFile.Trim().Length == 0 )
                return;

            try
            {
                // On a non-numeric or overflowing setting, nMaxSeverity stays 0, which filters out
                // every defined severity.
                nMaxSeverity = Int32.Parse( sMaxLogSeverity );
            }
            catch( Exception ) { }

            if( (int) eSeverity > nMaxSeverity )
               return;

            try
            {
                // A failed write, such as one to a missing folder or a locked file, is swallowed
                // so it does not reach the caller.
                System.IO.File.AppendAllText( sLogFile, string.Format( "{0}, {1}, DeviceId={2}, UserId={3}: {4}\r\n", DateTime.Now, SeverityName( eSeverity ), sDeviceId, sUserId, sEventText ) );
            }
            catch( Exception ) { }
        }

        public static void DumpXML( string sFileName, string sXml )
        {
            string sDumpXMLPath = System.Configuration.ConfigurationManager.AppSettings["DumpXMLPath"];

            if( sDumpXMLPath == null || sDumpXMLPath.Trim().Length == 0 )
                return;

            // Add '\' to end of path name if it was not supplied
            if( !sDumpXMLPath.EndsWith( "\\" ) )
                sDumpXMLPath += "\\";

            // WriteAllText overwrites any file of the same name, and unlike in LogEvent, its
            // exceptions reach the caller.
            System.IO.File.WriteAllText( sDumpXMLPath + sFileName, sXml );
        }

        public static bool BreakSeqId( string sSeqId, out int nDMID, out int nSN )
        {
            // [DMID/SN]
            nDMID = nSN = 0;

            // Brackets are removed anywhere in the string, and the rest must then split into
            // exactly two parts. Example: "[12/345]" gives nDMID 12, nSN 345 and true, while
            // "[1/2/3]" gives false.
            string sTemp = sSeqId.Replace( "[", "" ).Replace( "]", "" );
            string[] saTemp = sTemp.Split( '/' );

            if( saTemp.Length != 2 )
                return false;

            UInt32 unumber;

            // A value above int.MaxValue falls back to UInt32 and wraps, so "4294967295" becomes
            // -1. Text that fits neither type leaves the part at 0, and a zero in either part
            // makes the method return false.
            if( !int.TryParse( saTemp[0].Trim(), out nDMID ) )
            {
                UInt32.TryParse( saTemp[0].Trim(), out unumber );
                nDMID = (int) unumber; 
            }
            if( !int.TryParse( saTemp[1].Trim(), out nSN ) )
            {
                UInt32.TryParse( saTemp[1].Trim(), out unumber );
                nSN = (int) unumber; 
            }
            
            return ( nDMID != 0 && nSN != 0 );
        }

        public static int GetIntCriteriaValue( string sCriteria, string sValueName )
        {
            int value = 0;

            string[] sCriteriaArray = sCriteria.Split( new char[] { ';' } );

            foreach( string sCriteriaLine in sCriteriaArray )
            {
                string[] sNameValue = sCriteriaLine.Split( new char[] { '=' } );
                // Keys are trimmed and compared without case, but sValueName is not trimmed.
                // Entries with no '=' or more than one, such as "a=b=c", are skipped.
                if( sNameValue.Length != 2 || sNameValue[0].Trim().ToUpper() != sValueName.ToUpper() )
                    continue;
                // The first matching key wins. A value above int.MaxValue wraps through UInt32, so
                // "4000000000" yields -294967296; a missing key or an unparsable value yields 0.
                if( !Int32.TryParse( sNameValue[1].Trim(), out value ) )
                {
                    UInt32 unumber;
                    UInt32.TryParse( sNameValue[1].Trim(), out unumber );
                    value = (int) unumber;
                }
                break;
            }
            return value;
        }

        public static string GetStrCriteriaValue( string sCriteria, string sValueName )
        {
            string[] sCriteriaArray = sCriteria.Split( new char[] { ';' } );

            foreach( string sCriteriaLine in sCriteriaArray )
            {
                string[] sNameValue = sCriteriaLine.Split( new char[] { '=' } );
                if( sNameValue.Length != 2 || sNameValue[0].Trim().ToUpper() != sValueName.ToUpper() )
                    continue;
                return sNameValue[1].Trim();
            }
            return "";
        }

        public static bool GetStrCriteriaValue( string sTSCriteria, out int nMonthOffset, out int nDayOffset )
        {
            nMonthOffset = nDayOffset = 0;

            // Example: "0-1-15T08:00" splits at 'T' into "0-1-15" and "08:00", then at '-' into
            // three parts. Part 0 is ignored, giving nMonthOffset 1 and nDayOffset 15. A negative
            // offset adds another '-' and fails the three-part check.
            string[] sCriteria = sTSCriteria.Split( new char[] { 'T' } );
            if( sCriteria.Length != 2 )
                return false;

            string sTime = sCriteria[0];
            sCriteria = sTime.Split( new char[] { '-' } );
            if( sCriteria.Length != 3 )
                return false;

            // On false, the out values are not rolled back, so nMonthOffset may already hold a
            // parsed value when only the day fails.
            if( !Int32.TryParse( sCriteria[1].Trim(), out nMonthOffset ) || !Int32.TryParse( sCriteria[2].Trim(), out nDayOffset ) )
                return false;

            return true;
        }
    }
}
