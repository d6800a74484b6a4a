using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Threading;
using System.Timers;
using System.IO;

//----------------------------------------------------------
// Customize the service parameters using the
//    service's registry entries found in section
//    [HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\NorveRen\Parameters]
//----------------------------------------------------------

//****************************************
// Application parameters class
//****************************************
class ServiceParameters
{
   public int DiscoveryPeriod;
   public int LinkStatusChangeDiscoveryPeriodBoost;
   public int LinkStatusChangeDiscoveryPeriod;
   public int LinkStatusChangeDiscoveryCount;
   public int DiscoveryDelayAfterBootUp;
   public int UseLinkStatusChangeEvents;
};


//******************************************************************************
// 
// CGigeHandler class
// 
// This class is a wrapper to all native MIL GigE Discover application calls.
//******************************************************************************
partial class CGigeHandler
{
   private static CGigeHandler m_Instance = null;

   public int syncPoint = 0;
   private bool m_IsInitialized;

   unsafe CGigeExplorer* m_Explorer;

   // Working objects declared statically to minimize garbage collector calls.
   static System.Timers.Timer m_DiscoveryTimer;
   private int m_DeviceAttachCounter;

   // Xml content with last discover info.
   private string m_XmlContent;

   // Service parameters
   private readonly ServiceParameters m_ServiceParameters;

   // OS UpTime
   private System.TimeSpan m_OsUpTime;

   // Detecting network connection
   private System.Management.ManagementEventWatcher m_StatusMediaConnectWatcher;
   private System.Management.ManagementEventWatcher m_StatusMediaDisconnectWatcher;

   // Event names collection
   private readonly List<string> m_EventNames;

   //******************************************************************************
   // 
   // 
   // wrapper to MIL GigE Discover API
   //
   // Notes:
   //    This function is called by the service to discover all available MIL Cameras.
   //    It writes a resume listing the discovered devices to MIL_XML_REPOSITORY/Matrox/mtxgevinfo.xml.
   //    Additionally, it returns the content of this file.
   //
   // Parameters:
   //    ClearList (i) : tell if the system must be re-created.
   //
   // Returned value:
   //    The camera data written to the file, or null on error.
   //******************************************************************************
   unsafe public string Discover([MarshalAs(UnmanagedType.U1)] bool ClearList)
   {
      string data = null;
      try
      {
         // LockExplorer is always paired with UnlockExplorer in the finally block, so the explorer
         // is unlocked even when the discovery throws.
         Module1.LockExplorer(m_Explorer);

         // When ClearList is true the explorer is reset and debug mode is turned on; otherwise
         // only streaming is enabled, and the existing list is kept.
         if (ClearList)
         {
            Module1.ResetExplorer(m_Explorer);
            Module1.SetDebugMode(m_Explorer, true);
         }
         else
         {
            Module1.SetStreamEnabled(m_Explorer, true);
         }

         data = GetCameraData();

         // If GetCameraData returns null, String.Copy throws, the catch logs it, and the cached
         // XML keeps its previous content.
         m_XmlContent = String.Copy(data);

      }
      catch (Exception e)
      {
         EventLog.WriteEntry("NorveRen", e.ToString(), EventLogEntryType.Error);
      }

      finally
      {
         Module1.UnlockExplorer(m_Explorer);

         lock (this)
         {
            string homeDirectory = Environment.GetEnvironmentVariable("MIL_XML_REPOSITORY");
            string path = homeDirectory + @"\Matrox" + @"\mtxgevinfo.xml";
            // path is never null here, since string concatenation turns a missing
            // MIL_XML_REPOSITORY into an empty prefix; only data decides whether the file is
            // written.
            if ((path != null) && (data != null))
            {
               // Any existing file is deleted first, and a new file is written with the whole
               // camera list, so the file never holds two lists.
               try
               {
                  if (File.Exists(path))
                  {
                     File.Delete(path);
                  }

                  // Create the new file
                  using (StreamWriter sw = new StreamWriter(path))
                  {
                     sw.Write(data);
                  }
               }
               catch (Exception e)
               {
                  EventLog.WriteEntry("NorveRen", e.ToString(), EventLogEntryType.Error);
               }
            }
         }

         // Clients are signalled once the file is rewritten, so a client that wakes at once reads
         // the new list.
         SetEvents();
      }

      return data;
   }

   //******************************************************************************
   // 
   // 
   // wrapper to MIL GigE Lost Camera API
   //
   // Notes:
   //    This function is called by the service to notify the application that the 
   //    camera with the MAC specified as parameter has been disconnected.
   //    The discover file is then rewritten with the updated camera data.
   //
   // Parameters:
   //    BoardType     (i)  : type of board responsible for reporting the loss of the camera.
   //    SystemNum     (i)  : number of the system reporting a lost connection.
   //    CameraMacHigh (i)  : 16 most significant bits of the MAC address of the disconnected camera.
   //    CameraMacLow  (i)  : 32 less significant bits of the MAC address of the disconnected camera.
   //******************************************************************************
   unsafe public void CameraLost(enBoardType BoardType, int SystemNum, UInt32 CameraMacHigh, UInt32 CameraMacLow)
   {
      String data = null;
      try
      {
         if (Environment.UserInteractive)
            Console.WriteLine("About flag CameraLost");

         Module1.LockExplorer(m_Explorer);

         // The lost camera's MAC is passed as two halves: the 16 high bits in CameraMacHigh and
         // the 32 low bits in CameraMacLow.
         Module1.SetLostCamera(m_Explorer, BoardType, SystemNum, CameraMacHigh, CameraMacLow);

         // RemoveLostCamera runs before the camera data is read, and UnlockExplorer still runs
         // afterwards in the finally block.
         Module1.RemoveLostCamera(m_Explorer);

         data = GetCameraData();

         // The cache, the file rewrite and the client signal follow the same order and rules as in
         // Discover.
         m_XmlContent = String.Copy(data);

         if (Environment.UserInteractive)
            Console.WriteLine("Camera lost flagged");
      }
      catch (Exception e)
      {
         EventLog.WriteEntry("NorveRen", e.ToString(), EventLogEntryType.Error);
      }

      finally
      {
         Module1.UnlockExplorer(m_Explorer);

         lock (this)
         {
            string homeDirectory = Environment.GetEnvironmentVariable("MIL_XML_REPOSITORY");
            string path = homeDirectory + @"\Matrox" + @"\mtxgevinfo.xml";
            if ((path != null) && (data != null))
            {
               try
               {
                  if (File.Exists(path))
                  {
                     File.Delete(path);
                  }

                  // Create the new file
                  using (StreamWriter sw = new StreamWriter(path))
                  {
                     sw.Write(data);
                  }
               }
               catch (Exception e)
               {
                  EventLog.WriteEntry("NorveRen", e.ToString(), EventLogEntryType.Error);
               }
            }
         }

         SetEvents();
      }
   }

   //******************************************************************************
   // 
   // 
   // wrapper to MIL GigE IsMilAppAllocated API
   //
   // Returned value:
   //    true if the explorer reports a MIL application, false otherwise or on error.
   //******************************************************************************
   [return: MarshalAs(UnmanagedType.U1)]
   unsafe public bool IsMilAppAllocated()
   {
      bool isMilAppAllocated = false;

      try
      {
         // The field is copied to a local, so the null check and the call see the same pointer
         // even if Destroy clears m_Explorer between them.
         CGigeExplorer* Explorer = m_Explorer;

         if (Explorer != null)
            isMilAppAllocated = Module1.IsExplorerReady(Explorer);
      }
      catch (Exception e)
      {
         EventLog.WriteEntry("NorveRen", e.ToString(), EventLogEntryType.Error);
      }

      return isMilAppAllocated;
   }

   //******************************************************************************
   // 
   // wrapper to MIL GigE Disconnect API
   // Description
   //    This is called on service exit to free up ressource allocated by the MIl Explorer.
   //
   // Notes
   //    GigeDisconnect function call the MIL GigE destructor.
   //******************************************************************************
   unsafe public void Destroy()
   {
      try
      {
         // The WMI watchers are only created when UseLinkStatusChangeEvents is nonzero, so they
         // are only torn down in that case.
         if (m_ServiceParameters.UseLinkStatusChangeEvents != 0)
            DisconnectStatusMediaHandlers();

         if (m_IsInitialized)
         {
            CGigeExplorer* Explorer = m_Explorer;
            if (Explorer != null)
            {
               Module1.GigeDisconnect(Explorer, 1);
            }
         }

         // The flag and the pointer are cleared even when the explorer was never initialized, so a
         // second call skips GigeDisconnect.
         m_IsInitialized = false;

         m_Explorer = null;

         // Delete Parsing xmlfile
         lock (this)
         {
            string homeDirectory = Environment.GetEnvironmentVariable("MIL_XML_REPOSITORY");
            string path = homeDirectory + @"\Matrox" + @"\mtxgevinfo.xml";
            // The camera file is removed on exit, so clients cannot read a list left from a
            // stopped service.
            if (File.Exists(path))
            {
               File.Delete(path);
            }
         }
      }
      catch (Exception e)
      {
         EventLog.WriteEntry("NorveRen", e.ToString(), EventLogEntryType.Error);
      }
   }

   //******************************************************************************
   //
   //    Wrapper to Instance C# accessor
   //
   //******************************************************************************
   public static CGigeHandler GetInstance()
   {
      // Returns null until m_Instance has been set.
      return m_Instance;
   }

   //******************************************************************************
   // 
   //    Wrapper to Discovery Timer Tick
   //
   //******************************************************************************
   public static void OnTimer(Object source, ElapsedEventArgs e)
   {
      try
      {
         // Timer ticks do no discovery while the explorer reports no MIL application.
         if (m_Instance.IsMilAppAllocated())
            m_Instance.DiscoveryTimerProc();
      }
      catch (Exception exception)
      {
         EventLog.WriteEntry("NorveRen", exception.ToString(), EventLogEntryType.Error);
      }
   }

   //******************************************************************************
   // 
   //    Wrapper to Level Changed event handler
   //
   //******************************************************************************
   public void OnLanStatusChange([MarshalAs(UnmanagedType.U1)] bool StatusDeviceAttached)
   {
      try
      {
         // A link loss triggers a discovery at once; a link gain only speeds up the timer.
         if (!StatusDeviceAttached) //Device Removed
         {
            DiscoveryTimerProc();
         }
         else //Device Inserted
         {
            // With the boost enabled, the timer switches to the short period for
            // LinkStatusChangeDiscoveryCount ticks. With the defaults that is 5000 ms for 6 ticks.
            if (m_ServiceParameters.LinkStatusChangeDiscoveryPeriodBoost != 0)
            {
               m_DeviceAttachCounter = m_ServiceParameters.LinkStatusChangeDiscoveryCount;
               // This interval is already in milliseconds, because UpdateParameters multiplied it
               // by 1000.
               m_DiscoveryTimer.Interval = m_ServiceParameters.LinkStatusChangeDiscoveryPeriod;
            }
         }

         if (Environment.UserInteractive)
            Console.WriteLine("CGigeHandler::OnLanStatusChange {0}", StatusDeviceAttached ? "Connected" : "Disconnected");
      }
      catch (Exception exception)
      {
         EventLog.WriteEntry("NorveRen", exception.ToString(), EventLogEntryType.Error);
      }
   }

   //******************************************************************************
   // 
   //       Check if a given value exists in a given key
   //
   //******************************************************************************
   [return: MarshalAs(UnmanagedType.U1)]
   public bool ValueExists(RegistryKey Key, string ValueName)
   {
      bool Result = false;

      try
      {
         string[] ValueNames = Key.GetValueNames();
         // The loop stops at the first match. Comparison ignores case, as registry value names do.
         for (int i = 0; i < ValueNames.Length && !Result; i++)
         {
            if (String.Compare(ValueNames[i], ValueName, StringComparison.OrdinalIgnoreCase) == 0)
               Result = true;
         }
      }
      catch (Exception e)
      {
         EventLog.WriteEntry("NorveRen", e.ToString(), EventLogEntryType.Error);
      }

      return Result;
   }

   //******************************************************************************
   // 
   // Update service paramters
   // Parameters
   //    WriteToTimer: Flag instructing to write immediately to the timer
   ///******************************************************************************
   public int UpdateParameters([MarshalAs(UnmanagedType.U1)] bool WriteToTimer)
   {
      const string TimerServiceCurrentControlSetKey = @"SYSTEM\CurrentControlSet\Services\NorveRen\Parameters";
      const string DiscoveryPeriodValueName = "DiscoveryPeriod";
      const string LinkStatusChangeDiscoveryPeriodBoostValueName = "LinkChangeDiscoveryPeriodBoost";
      const string LinkStatusChangeDiscoveryPeriodValueName = "LinkChangeDiscoveryPeriod";
      const string LinkStatusChangeDiscoveryCountValueName = "LinkChangeDiscoveryCount";
      const string DiscoveryDelayAfterBootUpValueName = "DiscoveryDelayAfterBootUp";
      const string UseLinkStatusChangeEvents = "UseLinkStatusChangeEvents";

      int theError = 0;
      RegistryKey keyServiceParameters = null;
      try
      {
         // CreateSubKey opens the key or creates it if missing, so a first run fills in the
         // defaults below.
         keyServiceParameters = Registry.LocalMachine.CreateSubKey(TimerServiceCurrentControlSetKey, RegistryKeyPermissionCheck.ReadWriteSubTree);

         // Defaults are written only for missing values, so values an administrator has set are
         // kept.
         if (!ValueExists(keyServiceParameters, DiscoveryPeriodValueName))
            keyServiceParameters.SetValue(DiscoveryPeriodValueName, 30);

         // Added to support LinkStatusChange Discovery proc...
         if (!ValueExists(keyServiceParameters, LinkStatusChangeDiscoveryPeriodBoostValueName))
            keyServiceParameters.SetValue(LinkStatusChangeDiscoveryPeriodBoostValueName, 1);
         if (!ValueExists(keyServiceParameters, LinkStatusChangeDiscoveryPeriodValueName))
            keyServiceParameters.SetValue(LinkStatusChangeDiscoveryPeriodValueName, 5);
         if (!ValueExists(keyServiceParameters, LinkStatusChangeDiscoveryCountValueName))
            keyServiceParameters.SetValue(LinkStatusChangeDiscoveryCountValueName, 6);

         if (!ValueExists(keyServiceParameters, DiscoveryDelayAfterBootUpValueName))
            keyServiceParameters.SetValue(DiscoveryDelayAfterBootUpValueName, 0);

         if (!ValueExists(keyServiceParameters, UseLinkStatusChangeEvents))
            keyServiceParameters.SetValue(UseLinkStatusChangeEvents, 1);

         // The cast expects a REG_DWORD; a value stored as a string makes it throw, and the catch
         // then skips every remaining parameter.
         m_ServiceParameters.DiscoveryPeriod = (int)(keyServiceParameters.GetValue(DiscoveryPeriodValueName));
         // convert seconds to milliseconds as required by the Timer interval
         // Int32.MaxValue is kept unscaled, so it stays a very long period instead of overflowing.
         // Example: 30 s becomes 30000 ms. Any value above 2147483 still overflows.
         if (m_ServiceParameters.DiscoveryPeriod != Int32.MaxValue)
            m_ServiceParameters.DiscoveryPeriod *= 1000;

         // Added to support LinkStatusChange Discovery proc...
         m_ServiceParameters.LinkStatusChangeDiscoveryPeriodBoost = (int)keyServiceParameters.GetValue(LinkStatusChangeDiscoveryPeriodBoostValueName);
         // Seconds are turned into milliseconds here too. Example: the default 5 becomes 5000.
         m_ServiceParameters.LinkStatusChangeDiscoveryPeriod = (int)(keyServiceParameters.GetValue(LinkStatusChangeDiscoveryPeriodValueName)) * 1000;
         m_ServiceParameters.LinkStatusChangeDiscoveryCount = (int)keyServiceParameters.GetValue(LinkStatusChangeDiscoveryCountValueName);

         m_ServiceParameters.DiscoveryDelayAfterBootUp = (int)keyServiceParameters.GetValue(DiscoveryDelayAfterBootUpValueName);

         m_ServiceParameters.UseLinkStatusChangeEvents = (int)keyServiceParameters.GetValue(UseLinkStatusChangeEvents);

         // With WriteToTimer false the new period is only stored; a running timer keeps its old
         // interval.
         if (WriteToTimer)
            m_DiscoveryTimer.Interval = m_ServiceParameters.DiscoveryPeriod;
      }
      catch (Exception exception)
      {
         EventLog.WriteEntry("NorveRen", exception.ToString(), EventLogEntryType.Error);
         theError = -1;
      }
      finally
      {
         if (keyServiceParameters != null)
            keyServiceParameters.Close();
      }

      // 0 on success, -1 when a parameter could not be read; the error is in the event log.
      return theError;
   }

   //******************************************************************************
   // 
   //    Add an event name to the events collection
   //
   //******************************************************************************
   unsafe public void AddEvent(string EventName)
   {
      try
      {
         // The collection is changed between LockExplorer and UnlockExplorer, which makes the same
         // bracket as SetEvents, where the list is enumerated.
         Module1.LockExplorer(m_Explorer);
         m_EventNames.Add(EventName);
      }
      catch (Exception e)
      {
         EventLog.WriteEntry("NorveRen", e.ToString(), EventLogEntryType.Error);
      }

      finally
      {
         Module1.UnlockExplorer(m_Explorer);
      }
   }

   //******************************************************************************
   // 
   //    Remove an event name from the events collection
   //
   //******************************************************************************
   unsafe public void RemoveEvent(string EventName)
   {
      try
      {
         Module1.LockExplorer(m_Explorer);
         m_EventNames.Remove(EventName);
      }
      catch (Exception e)
      {
         EventLog.WriteEntry("NorveRen", e.ToString(), EventLogEntryType.Error);
      }

      finally
      {
         Module1.UnlockExplorer(m_Explorer);
      }
   }

   //******************************************************************************
   // 
   //    Set all events from the events collection
   //
   //******************************************************************************
   unsafe public void SetEvents()
   {
      // eventWaitHandle is declared outside the loop, so after a failed OpenExisting it still
      // holds the previous handle and Close is called on it again.
      EventWaitHandle eventWaitHandle = null;
      try
      {
         Module1.LockExplorer(m_Explorer);

         // Failed names are collected first and removed after the loop, because removing from
         // m_EventNames during foreach would throw.
         List<string> removingEvents = new List<string>();

         foreach (string eventName in m_EventNames)
         {
            try
            {
               // Signal client event
               eventWaitHandle = EventWaitHandle.OpenExisting(eventName, EventWaitHandleRights.Modify);
               // Modify rights are all that Set needs; a name that no longer exists or cannot be
               // opened is dropped from the list.
               eventWaitHandle.Set();
            }
            catch (Exception)
            {
               // Add event name to removing list
               removingEvents.Add(eventName);
            }

            finally
            {
               if (eventWaitHandle != null)
                  eventWaitHandle.Close();
            }
         }

         // Remove events from events collection
         foreach (string removingEvent in removingEvents)
         {
            m_EventNames.Remove(removingEvent);
         }
      }
      catch (Exception e)
      {
         EventLog.WriteEntry("NorveRen", e.ToString(), EventLogEntryType.Error);
      }

      finally
      {
         Module1.UnlockExplorer(m_Explorer);
      }
   }

   //******************************************************************************
   // 
   //    Start the service timer
   //
   //******************************************************************************
   unsafe public void StartTimer()
   {
      try
      {
         m_DiscoveryTimer.Start();
      }
      catch (Exception exception)
      {
         EventLog.WriteEntry("NorveRen", exception.ToString(), EventLogEntryType.Error);
      }
   }

   //******************************************************************************
   // 
   //    Stop the service timer
   //
   //******************************************************************************
   unsafe public void StopTimer()
   {
      try
      {
         m_DiscoveryTimer.Stop();
      }
      catch (Exception exception)
      {
         EventLog.WriteEntry("NorveRen", exception.ToString(), EventLogEntryType.Error);
      }
   }

   //******************************************************************************
   // 
   //    Get system up time
   // Retrieves the hours, minutes, and seconds (up-time) since the machine was last restarted.
   ///******************************************************************************
   public System.TimeSpan GetUpTime()
   {
      System.TimeSpan upTime = new System.TimeSpan();

      try
      {
         using (ManagementClass mc = new ManagementClass("Win32_OperatingSystem"))
         using (ManagementObjectCollection moc = mc.GetInstances())
         {
            // Each instance is copied into the one-slot array before it is read. With
            // Win32_OperatingSystem there is normally one instance, so only index 0 is used.
            ManagementObject[] a = new ManagementObject[1];

            for (int i = 0; i < moc.Count; i++)
            {
               moc.CopyTo(a, i);

               System.ValueType datetime = ParseCIMDateTime(a[0]["LastBootUpTime"].ToString());
               // A DateTime.MinValue or null parse result leaves upTime at zero.
               if ((datetime != null) && ((DateTime)datetime != DateTime.MinValue))
               {
                  upTime = DateTime.Now - (DateTime)datetime;
               }
            }
         }
      }
      catch (Exception exception)
      {
         EventLog.WriteEntry("NorveRen", exception.ToString(), EventLogEntryType.Error);
      }

      return upTime;
   }

   //******************************************************************************
   //
   // Connect to network connect/diconnect Wmi event handlers 
   //
   //******************************************************************************
   void ConnectStatusMediaHandlers()
   {
      try
      {
         // WMI events are only subscribed when the winmgmt service is running; otherwise link
         // changes are seen only through the timer.
         bool serviceStarted = NorveRen.NorveRenWinService.IsServiceRunning("winmgmt");

         // Connect once...
         if (serviceStarted && (m_StatusMediaConnectWatcher == null) && (m_StatusMediaDisconnectWatcher == null))
         {
            ManagementScope scope = new ManagementScope(@"\root\wmi");

            // Connect connection scope
            scope.Connect();

            // Event query definition
            EventQuery connectQuery = new EventQuery(@"Select * from MSNdis_StatusMediaConnect");
            EventQuery disconnectQuery = new EventQuery(@"Select * from MSNdis_StatusMediaDisconnect");

            // Perepare Wmi Event Watchers
            m_StatusMediaConnectWatcher = new ManagementEventWatcher(scope, connectQuery);
            m_StatusMediaConnectWatcher.EventArrived += new EventArrivedEventHandler(StatusMediaConnectHandler);
            m_StatusMediaConnectWatcher.Start();

            m_StatusMediaDisconnectWatcher = new ManagementEventWatcher(scope, disconnectQuery);
            m_StatusMediaDisconnectWatcher.EventArrived += new EventArrivedEventHandler(StatusMediaDisconnectHandler);
            m_StatusMediaDisconnectWatcher.Start();
         }
      }
      catch (Exception e)
      {
         // On any failure both watchers are cleared. This leaves the pair consistent, so a later
         // call can try again.
         m_StatusMediaConnectWatcher = null;
         m_StatusMediaDisconnectWatcher = null;

         EventLog.WriteEntry("NorveRen", e.ToString(), EventLogEntryType.Error);
      }
   }

   //******************************************************************************
   //
   // Disconnect from network connect/diconnect Wmi event handlers 
   //
   //******************************************************************************
   void DisconnectStatusMediaHandlers()
   {
      try
      {
         // Both watchers are stopped only when both exist, since ConnectStatusMediaHandlers sets
         // or clears them as a pair.
         if (m_StatusMediaConnectWatcher != null && m_StatusMediaDisconnectWatcher != null)
         {
            m_StatusMediaConnectWatcher.Stop();
            m_StatusMediaDisconnectWatcher.Stop();

            m_StatusMediaConnectWatcher = null;
            m_StatusMediaDisconnectWatcher = null;
         }
      }
      catch (Exception e)
      {
         EventLog.WriteEntry("NorveRen", e.ToString(), EventLogEntryType.Error);
      }
   }

   //******************************************************************************
   //
   // Network status media connected event handler
   //
   //******************************************************************************
   private void StatusMediaConnectHandler(Object sender, EventArrivedEventArgs arg)
   {
      try
      {
         if (Environment.UserInteractive)
            Console.WriteLine("***** " + "MSNdis_StatusMediaConnect" + " *****");

         // This runs on a WMI event thread, not the timer thread.
         OnLanStatusChange(true);
      }
      catch (Exception e)
      {
         EventLog.WriteEntry("NorveRen", e.ToString(), EventLogEntryType.Error);
      }
   }

   //******************************************************************************
   //
   // Network status media disconnected event handler
   //
   //******************************************************************************
   private void StatusMediaDisconnectHandler(Object sender, EventArrivedEventArgs arg)
   {
      try
      {
         if (Environment.UserInteractive)
            Console.WriteLine("***** " + "MSNdis_StatusMediaDisconnect" + " *****");

         OnLanStatusChange(false);
      }
      catch (Exception e)
      {
         EventLog.WriteEntry("NorveRen", e.ToString(), EventLogEntryType.Error);
      }
   }
}
