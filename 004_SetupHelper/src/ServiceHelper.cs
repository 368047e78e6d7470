/*
 * Stops a configured set of Windows services, together with everything that depends on them, in
 * dependency order, and later restarts the ones it stopped. StopWindowsServices reads a comma list
 * from a setup INI and expands it through ServiceLevel so dependents come before the services they
 * rely on. It then runs StopServices either inline or on a pool thread behind a modal progress
 * form. StopServices records each service it stopped under the StoppedServices section of
 * Program.RunningINIFile. ResumeWindowsServices reads that list back in reverse, so providers
 * start before their dependents, with progress marshaled to the UI thread through the
 * SynchronizationContext held in ServicesUpdatingInfo.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using SetupHelper.Forms;

namespace SetupHelper
{
    class ServiceHelper
    {
        public ServiceHelper()
        { }

        /// <summary>
        /// Runs on the UI thread through synContext.Send, so the form is touched only on its owning
        /// thread.
        /// </summary>
        public static void UpdateProgress(Object stateInfo)
        {
            ProgressInfo info = stateInfo as ProgressInfo;
            info.Form.UpdateProgress(info.Value, info.Message);
        }

        public static void CloseProgressForm(Object stateInfo)
        {
            ProgressInfo info = stateInfo as ProgressInfo;
            info.Form.CloseForm();
        }

        /// <summary>
        /// Expects a ServicesUpdatingInfo whose scList is already in stop order.
        /// </summary>
        public static void StopServices(Object stateInfo)
        {
            ServicesUpdatingInfo info = stateInfo as ServicesUpdatingInfo;

            // Starts from whatever is already stored under this key, so names from an earlier call
            // are kept and new ones are appended.
            string currentSvs = INIHelper.GetProfileString("StoppedServices", info.svsKeyName, Program.RunningINIFile);
            StringBuilder svs = new StringBuilder(currentSvs);

            for (int i = 0; i < info.scList.Count; i++ )
            {
                ServiceController sc = info.scList[i];

                // A timeout is ignored because the name is already recorded. Any other error is
                // logged and the loop moves on, which leaves that service out of the list.
                try
                {
                    // inform progress for "stopping" service action 
                    if (info.progressForm != null)
                    {
                        ProgressInfo pi = new ProgressInfo(i, sc.DisplayName, info.progressForm);
                        // Send blocks the worker until the UI thread has moved the bar to position
                        // i with the service's display name.
                        info.synContext.Send(new SendOrPostCallback(UpdateProgress), pi);
                    }

                    // Only running services are stopped and recorded, so services that were
                    // already stopped are not started later.
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        sc.Stop();
                        // Waits up to 30 seconds. A service that is slow to stop is still
                        // recorded for restart.
                        svs.Append(sc.ServiceName + ",");
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30));
                    }
                }
                catch (System.ServiceProcess.TimeoutException) { }
                catch (Exception e) { Log.LogEntry(String.Format("Stopping {0} failed: {1}", sc.ServiceName, e.Message), EventLogEntryType.Error); }
            }

            // Example: stopping Svc1 then Svc2 after an earlier "Svc0," stores "Svc0,Svc1,Svc2,".
            // Readers split with RemoveEmptyEntries, so the trailing comma yields no empty name.
            INIHelper.WriteProfileString("StoppedServices", info.svsKeyName, svs.ToString(), Program.RunningINIFile);
            Log.LogEntry(String.Format("StoppedServices: {0}", svs.ToString()), EventLogEntryType.Information);

            // inform progress for "stopping" service is done
            if (info.progressForm != null)
            {
                ProgressInfo pi = new ProgressInfo(info.scList.Count, "Done", info.progressForm);
                info.synContext.Send(new SendOrPostCallback(UpdateProgress), pi);
                // Closing the form ends ShowDialog in the caller, which then disposes it.
                info.synContext.Send(new SendOrPostCallback(CloseProgressForm), pi);
            }
        }

        public static void StartServices(Object stateInfo)
        {
            ServicesUpdatingInfo info = stateInfo as ServicesUpdatingInfo;

            StringBuilder sb = new StringBuilder();
            
            for (int i = 0; i < info.scList.Count; i++)
            {
                ServiceController sc = info.scList[i];

                try
                {
                    if (info.progressForm != null)
                    {
                        ProgressInfo pi = new ProgressInfo(i, sc.DisplayName, info.progressForm);
                        info.synContext.Send(new SendOrPostCallback(UpdateProgress), pi);
                    }

                    // Services that are already running are not started again, but they still
                    // appear in the logged list.
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
                    }
                    
                    // Reached only if no exception occurred. Timeouts and other errors are
                    // swallowed without logging, so the logged list holds only successes.
                    sb.Append(sc.ServiceName + ",");
                }
                catch (System.ServiceProcess.TimeoutException) { }
                catch (Exception) { }
            }

            Log.LogEntry(String.Format("StartServices: {0}", sb.ToString()), EventLogEntryType.Information);


            // inform progress for "starting" service is done
            if (info.progressForm != null)
            {
                ProgressInfo pi = new ProgressInfo( info.scList.Count, "Done", info.progressForm);
                info.synContext.Send(new SendOrPostCallback(UpdateProgress), pi);
                info.synContext.Send(new SendOrPostCallback(CloseProgressForm), pi);
            }
        }

        public static void StopWindowsServices(string setupIniFile, string svsSectName, string svsKeyName, bool showProgress)
        {
            Log.LogEntry(string.Format("StopWindowsServices(\"{0}\", \"{1}\", \"{2}\", {3})", setupIniFile, svsSectName, svsKeyName, showProgress));
            
            string iniFilePath = null;
            // A relative INI name is resolved against the directory of the executing assembly, not
            // the current directory.
            if (!Path.IsPathRooted(setupIniFile))
                iniFilePath = string.Format("{0}\\{1}", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), setupIniFile);
            else
                iniFilePath = setupIniFile;

            string svsStr = INIHelper.GetProfileString(svsSectName, svsKeyName, iniFilePath);
            string[] servicesList = svsStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            List<ServiceController> svsCtrlList = new List<ServiceController>();

            //order the services based on the dependency:
            //Level 0: no dependent service; 
            //Level 1: dependent on the services in level 0; 
            //Level 2: dependent on level 1 or level 1 and level 0.

            //Step 1, get all services
            foreach (ServiceController s in ServiceController.GetServices())
            {
                foreach (string svsName in servicesList)
                {
                    if (String.Compare(s.ServiceName, svsName.Trim(), true) == 0)
                    {
                        svsCtrlList.Add(s);
                        break;
                    }
                }
            }

            //Step 2: order the services
            List<ServiceLevel> svsLevelList = new List<ServiceLevel>();
            // Each ServiceLevel recursively wraps the service's dependents, so the tree also
            // covers services not named in the INI.
            foreach (ServiceController sc in svsCtrlList)
                svsLevelList.Add(new ServiceLevel(sc));

            Dictionary<string, ServiceLevel> allSvsDict = new Dictionary<string, ServiceLevel>();
            // Flattens every tree into one dictionary keyed by service name, so a service
            // reachable from several roots is kept once.
            foreach (ServiceLevel svsLevel in svsLevelList)
                ServiceLevel.PopulateServiceLevelDictionary(allSvsDict, svsLevel);

            List<ServiceLevel> orderedSvsLevelList = new List<ServiceLevel>();
            orderedSvsLevelList.AddRange(allSvsDict.Values);
            // Ascending level puts leaf dependents first. Example: if C depends on B and B on A,
            // the levels are C 0, B 1 and A 2, so the stop order is C, B, A.
            orderedSvsLevelList.Sort(ServiceLevel.Compare);

            List<ServiceController> orderedSvsCtrlList = new List<ServiceController>();
            foreach (ServiceLevel svsLevel in orderedSvsLevelList)
                orderedSvsCtrlList.Add(svsLevel.ServiceController);

            //Stopping services
            ServicesUpdatingInfo info = new ServicesUpdatingInfo(orderedSvsCtrlList, "Status", "Stopping services", "");
            info.svsKeyName = svsKeyName;

            if (showProgress)
            {
                // The worker is queued before ShowDialog so the dialog can block this thread while
                // the worker reports through synContext, and CloseProgressForm ends the dialog.
                ThreadPool.QueueUserWorkItem(new WaitCallback(StopServices), info);
                info.progressForm.ShowDialog();
                info.progressForm.Dispose();
            }
            else
            {
                // With no form, StopServices skips every progress call and runs synchronously on
                // this thread.
                info.progressForm = null;
                StopServices(info);
            }
        }

        public static void ResumeWindowsServices(string svsKeyName, bool showProgress)
        {
            Log.LogEntry(string.Format("StoppedServices(\"{0}\", {1})", svsKeyName, showProgress));

            string svsStr = INIHelper.GetProfileString("StoppedServices", svsKeyName, Program.RunningINIFile);

            List<ServiceController> svsCtrlList = new List<ServiceController>();
            if (svsStr != null)
            {
                string[] servicesList = svsStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                // Walks the recorded list backwards: services stopped as C, B, A restart as A, B,
                // C, so each starts after what it depends on.
                for (int i = servicesList.Length - 1; i >= 0; i--)
                {
                    string svsName = servicesList[i];
                    // A name recorded twice is added twice; the second start finds the service
                    // running and does nothing.
                    foreach (ServiceController s in ServiceController.GetServices())
                    {
                        if (String.Compare(svsName, s.ServiceName, true) == 0)
                            svsCtrlList.Add(s);
                    }
                }
            }

            ServicesUpdatingInfo info = new ServicesUpdatingInfo(svsCtrlList, "Status", "Starting services", "");

            if (showProgress)
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(StartServices), info);
                info.progressForm.ShowDialog();
                info.progressForm.Dispose();
            }
            else
            {
                info.progressForm = null;
                StartServices(info);
            }
        }
    }

    /// <summary>
    /// Payload for one UI update: the bar position, its caption and the form to update.
    /// </summary>
    class ProgressInfo
    {
        public FrmProgressBar Form;
        public int Value;
        public string Message;

        public ProgressInfo(int value, string message, FrmProgressBar form)
        {
            Value = value;
            Message = message;
            Form = form;
        }
    }

    /// <summary>
    /// State shared between the calling thread and the worker that stops or starts the services.
    /// </summary>
    class ServicesUpdatingInfo
    {
        public FrmProgressBar progressForm = null;
        public List<ServiceController> scList = null;
        public string svsKeyName = null;
        public SynchronizationContext synContext = null;

        public ServicesUpdatingInfo(List<ServiceController> svsCtrlList, string formText, string title, string subTitle)
        {
            scList = svsCtrlList;
            // The form is given 0 and the service count, matching the index sent for each service
            // and the final Count sent with Done.
            progressForm = new FrmProgressBar(formText, title, subTitle, 0, scList.Count);
            // Captured on the constructing thread, which must be the UI thread that later shows
            // the form, so the worker's Send calls run there.
            synContext = SynchronizationContext.Current;
        }
    }

    /// <summary>
    /// A service's level is one more than the highest level among the services that depend on it,
    /// so a service that nothing depends on is level 0.
    /// </summary>
    class ServiceLevel
    {
        public ServiceController ServiceController;
        public int Level;
        public List<ServiceLevel> DependentServiceLevelList;

        public ServiceLevel(ServiceController svsCtrl)
        {
            DependentServiceLevelList = new List<ServiceLevel>();

            ServiceController = svsCtrl;
            Level = 0;
            // DependentServices lists the services that rely on this one, so building a node
            // recursively builds its whole dependent subtree.
            foreach (ServiceController svsCtrlTmp in svsCtrl.DependentServices)
                DependentServiceLevelList.Add(new ServiceLevel(svsCtrlTmp));

            foreach (ServiceLevel svsLevelTmp in DependentServiceLevelList)
            {
                // Example: dependents at levels 0 and 2 give this service level 3.
                if (Level <= svsLevelTmp.Level)
                    Level = svsLevelTmp.Level + 1;
            }
        }

        public static void PopulateServiceLevelDictionary(Dictionary<string, ServiceLevel> allSvsDict, ServiceLevel svsLevel)
        {
            // The first insertion wins, which also stops the recursion at a service already seen.
            if (!allSvsDict.ContainsKey(svsLevel.ServiceController.ServiceName))
            {
                allSvsDict.Add(svsLevel.ServiceController.ServiceName, svsLevel);

                foreach (ServiceLevel svsLevelTmp in svsLevel.DependentServiceLevelList)
                    PopulateServiceLevelDictionary(allSvsDict, svsLevelTmp);
            }
        }

        /// <summary>
        /// Orders by Level ascending with nulls first. Equal levels compare as 0, and List.Sort
        /// does not keep their original order.
        /// </summary>
        public static int Compare(ServiceLevel x, ServiceLevel y)
        {
            if (x == null && y == null)
                return 0;
            else if (x == null && y != null)
                return -1;
            else if (x != null && y == null)
                return 1;
            else
            {
                if (x.Level == y.Level)
                    return 0;
                else if (x.Level <= y.Level)
                    return -1;
                else
                    return 1;
            }
        }
    }
}
