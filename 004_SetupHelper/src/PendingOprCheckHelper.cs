using Microsoft.Win32;

namespace SetupHelper
{
    public class PendingOprCheckHelper
    {
        // check whether there is file to be renamed operation
        // return 0, no file rename
        // return 1, blank name found, but no file rename operation.
        // return 2, file rename found, but no blank name.
        // return 3, both file rename and blank name found
        public static int CheckPendingFileRenameOperations()
        {
            Log.LogEntry("CheckPendingFileRenameOperations()");

            // This opens the key read-only. The Session Manager key is expected to exist, because
            // a null key would throw here.
            RegistryKey sessionManager = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Session Manager", false);

            object objVal = sessionManager.GetValue("PendingFileRenameOperations");

            if (objVal == null)
                return 0;

            bool existBlankName = false;
            bool existRename = false;

            string[] values = (string[])objVal;
            // Integer division drops a trailing unpaired entry. With 5 strings, only pairs (0,1)
            // and (2,3) are checked.
            for (int i = 0; i < values.Length/2; i++)
            {
                if (string.IsNullOrEmpty(values[2 * i + 1]))
                    existBlankName = true;
                else
                    existRename = true;
            }

            if (existBlankName )
            {
                if(existRename)
                    return 3;
            }

            if (existRename)
                return 2;


            // Reached when no pair has a rename. An empty or single-entry array has no pair and
            // returns 0.
            return existBlankName ? 1 : 0;
        }

        /// <summary>
        /// Deletes the pending-operations value and returns its old content so it can be put back
        /// later through SetPendingFileRenameRegistry. Returns null on any failure, including when
        /// the value does not exist.
        /// </summary>
        public static object RemovePendingFileRenameRegistry()
        {
            try
            {
                RegistryKey sessionManager = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Session Manager", true);

                object objVal = sessionManager.GetValue("PendingFileRenameOperations");
                sessionManager.DeleteValue("PendingFileRenameOperations");

                return objVal;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Restores a value saved by RemovePendingFileRenameRegistry. A null input is a no-op, and
        /// failures are swallowed.
        /// </summary>
        public static void SetPendingFileRenameRegistry(object objVal)
        {
            try
            {
                if (objVal != null)
                {
                    RegistryKey sessionManager = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Session Manager", true);
                    sessionManager.SetValue("PendingFileRenameOperations", objVal, RegistryValueKind.MultiString);
                }
            }
            catch
            {
            }
        }
    }
}
