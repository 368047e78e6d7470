namespace SetupHelper
{
    public class Helper
    {
        // The local system account that SQL Server's services run under by default
        public static string GetSystemAccountName()
        {
            return @"NT AUTHORITY\SYSTEM";
        }

        public static string GetNetworkServiceAccountName()
        {
            return @"NT AUTHORITY\NETWORK SERVICE";
        }
    }
}
