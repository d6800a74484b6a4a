/*
 * Keeps a list of GigE cameras, found through the explorer in Module1, and publishes it as XML.
 * Initialize reads the parameters, may sleep out the boot delay, creates the explorer, runs a
 * first discovery with a reset list and starts the timer. Each tick runs DiscoveryTimerProc, which
 * skips the tick while syncPoint is not 0. Exceptions go to the event log, not to callers.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Threading;
using System.Xml.Linq;

partial class CGigeHandler
{
   public CGigeHandler()
   {
      m_Instance = this;
      m_ServiceParameters = new ServiceParameters();
      m_EventNames = new System.Collections.Generic.List<string>();
      m_DiscoveryTimer = new System.Timers.Timer();
      m_DiscoveryTimer.Elapsed += OnTimer;
   }

   //******************************************************************************
   // 
   //    Read the parameters, wait out the boot delay, create the explorer,
   //    run a first discovery and start the timer.
   //
   //******************************************************************************
   unsafe public void Initialize()
   {
      try
      {
         UpdateParameters(true);

         m_OsUpTime = GetUpTime();
         // The delay counts from boot, not from service start: with DiscoveryDelayAfterBootUp 60
         // and an uptime of 45 s the thread sleeps 15 s; past the delay it does not sleep.
         TimeSpan delay = TimeSpan.FromSeconds(m_ServiceParameters.DiscoveryDelayAfterBootUp) - m_OsUpTime;
         if (delay > TimeSpan.Zero)
            Thread.Sleep(delay);

         m_Explorer = Module1.CreateExplorer();
         // Set only after the explorer exists; an exception in an earlier step leaves it false.
         m_IsInitialized = true;

         if (m_ServiceParameters.UseLinkStatusChangeEvents != 0)
            ConnectStatusMediaHandlers();

         Discover(true);
         StartTimer();

         if (Environment.UserInteractive)
            Console.WriteLine("CGigeHandler initialized");
      }
      catch (Exception e)
      {
         EventLog.WriteEntry("NorveRen", e.ToString(), EventLogEntryType.Error);
      }
   }

   //******************************************************************************
   // 
   //    Discovery on timer ticks and link changes; Cleanup holds syncPoint at -1.
   //
   //******************************************************************************
   public void DiscoveryTimerProc()
   {
      // Moves syncPoint from 0 to 1 or leaves: a tick that finds a discovery running (1) or
      // cleanup's -1 does nothing.
      if (Interlocked.CompareExchange(ref syncPoint, 1, 0) != 0)
         return;
      try
      {
         Discover(false);

         // After a link-up boost the short period lasts m_DeviceAttachCounter ticks.
         if (m_DeviceAttachCounter > 0 && --m_DeviceAttachCounter == 0)
            m_DiscoveryTimer.Interval = m_ServiceParameters.DiscoveryPeriod;
      }
      catch (Exception e)
      {
         EventLog.WriteEntry("NorveRen", e.ToString(), EventLogEntryType.Error);
      }
      finally
      {
         // Goes back to 0 only from 1, so a -1 written meanwhile is kept.
         Interlocked.CompareExchange(ref syncPoint, 0, 1);
      }
   }

   //******************************************************************************
   // 
   //    Scan and return the explorer's camera list as XML, or null on error.
   //
   //******************************************************************************
   unsafe string GetCameraData()
   {
      try
      {
         Module1.ScanExplorer(m_Explorer);

         XElement cameras = new XElement("Cameras");
         for (int i = 0; i < m_Explorer->CameraCount; i++)
         {
            CGigeCamera* camera = &m_Explorer->Cameras[i];
            // MacHigh holds the first two MAC bytes in its low 16 bits and MacLow the other four:
            // MacHigh 0x1A with MacLow 0x2B3C4D5E gives 00-1A-2B-3C-4D-5E.
            byte[] mac = { (byte)(camera->MacHigh >> 8), (byte)camera->MacHigh,
                           (byte)(camera->MacLow >> 24), (byte)(camera->MacLow >> 16), (byte)(camera->MacLow >> 8), (byte)camera->MacLow };
            uint ip = camera->IpAddress;
            // The IP address keeps its first octet in the top byte, so it is written from the
            // highest byte down.
            cameras.Add(new XElement("Camera",
               new XAttribute("BoardType", camera->BoardType),
               new XAttribute("SystemNum", camera->SystemNum),
               new XAttribute("MacAddress", Module1.ConvertPhysAddrToString(new PhysicalAddress(mac))),
               new XAttribute("IpAddress", string.Format("{0}.{1}.{2}.{3}", ip >> 24, (ip >> 16) & 255, (ip >> 8) & 255, ip & 255))));
         }
         return new XDocument(cameras).ToString();
      }
      catch (Exception e)
      {
         EventLog.WriteEntry("NorveRen", e.ToString(), EventLogEntryType.Error);
      }
      // Reached only after an exception, so callers get null rather than a partial list.
      return null;
   }

   //******************************************************************************
   // 
   //    WMI datetime (yyyymmddHHMMSS.mmmmmm+UUU) to a local DateTime;
   //    DateTime.MinValue when it can't be parsed.
   //
   //******************************************************************************
   public static System.ValueType ParseCIMDateTime(string CIMDateTime)
   {
      DateTime datetime;
      int offset;
      // Needs exactly 25 characters: 21 of date and time, then a sign and three digits of minutes
      // ahead of UTC; +060 on 10:15:30 gives 09:15:30 UTC.
      if (CIMDateTime != null && CIMDateTime.Length == 25
          && DateTime.TryParseExact(CIMDateTime.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture, DateTimeStyles.None, out datetime)
          && int.TryParse(CIMDateTime.Substring(21), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out offset))
         return DateTime.SpecifyKind(datetime.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
      // Null, a wrong length or any parse failure ends here; the result is a boxed DateTime either
      // way.
      return DateTime.MinValue;
   }
}
