/*
 * Each test starts with an empty registry key, no XML and cameras A and B, and runs Initialize,
 * whose first discovery writes the XML; Dispose stops the timer and destroys the handler.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// CGigeHandler as the service's worker thread joins it, over the MIL stand-in.
public class HandlerTests : IDisposable
{
   readonly CGigeHandler handler;

   public HandlerTests()
   {
      Env.Setup(Env.A, Env.B);
      handler = new CGigeHandler();
      handler.Initialize();
   }

   public void Dispose()
   {
      handler.StopTimer();
      handler.Destroy();
   }

   static double Interval()
   {
      // m_DiscoveryTimer is a non-public static field, so it is read with a null target.
      return ((System.Timers.Timer)typeof(CGigeHandler).GetField("m_DiscoveryTimer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Interval;
   }

   [Fact]
   public void DiscoveryWritesTheCamerasAndKeepsOrClearsTheList()
   {
      string xml = Env.Xml();
      Assert.Contains("MacAddress=\"00-1A-2B-3C-4D-5E\" IpAddress=\"192.168.10.21\"", xml);
      Assert.Contains("SystemNum=\"0\" MacAddress=\"00-1A-2B-3C-4D-5F\"", xml);

      Env.Cameras(Env.B);
      // Scanning only adds cameras, so A, gone from the camera list, is still reported until a
      // discovery with true rebuilds the list.
      Assert.Contains("00-1A-2B-3C-4D-5E", handler.Discover(false));
      xml = handler.Discover(true);
      Assert.DoesNotContain("00-1A-2B-3C-4D-5E", xml);
      Assert.Contains("00-1A-2B-3C-4D-5F", xml);
      Assert.Equal(xml, Env.Xml());
   }

   [Fact]
   public void CameraLostDropsOnlyTheCameraItNames()
   {
      Env.Cameras(Env.A, Env.B, Env.C);
      handler.Discover(true);
      Env.Cameras(Env.C);

      // 0x1A and 0x2B3C4D5E name A on system 0 and remove it; the second call gives B's MAC with
      // system 1, but B is listed on system 0, so nothing matches and B stays.
      handler.CameraLost(enBoardType.GigeVision, 0, 0x1A, 0x2B3C4D5E);
      handler.CameraLost(enBoardType.GigeVision, 1, 0x1A, 0x2B3C4D5F);

      string xml = Env.Xml();
      Assert.DoesNotContain("00-1A-2B-3C-4D-5E", xml);
      Assert.Contains("00-1A-2B-3C-4D-5F", xml);
      Assert.Contains("SystemNum=\"1\" MacAddress=\"00-1A-2B-3C-4D-60\"", xml);
   }

   [Fact]
   public void UpdateParametersWritesDefaultsAndKeepsSetValues()
   {
      RegistryKey key = Registry.LocalMachine.OpenSubKey(Env.ParametersKey, true);
      // Initialize wrote the defaults into the empty key; the registry holds seconds and the timer
      // milliseconds, so 30 becomes 30000.
      Assert.Equal(30, key.GetValue("DiscoveryPeriod"));
      Assert.Equal(6, key.GetValue("LinkChangeDiscoveryCount"));
      Assert.Equal(30000, Interval());

      Registry.LocalMachine.DeleteSubKeyTree(Env.ParametersKey);
      Registry.LocalMachine.CreateSubKey(Env.ParametersKey).SetValue("DiscoveryPeriod", 12);
      // Only DiscoveryPeriod is set, so the update keeps 12 and writes defaults for the missing
      // values.
      handler.UpdateParameters(true);

      key = Registry.LocalMachine.OpenSubKey(Env.ParametersKey);
      Assert.Equal(12, key.GetValue("DiscoveryPeriod"));
      Assert.Equal(5, key.GetValue("LinkChangeDiscoveryPeriod"));
      Assert.Equal(12000, Interval());
   }

   [Fact]
   public void LinkChangesBoostTheTimerOrDiscoverAtOnce()
   {
      handler.OnLanStatusChange(true);
      // Link up switches to the 5 s link-change period for six ticks: five keep it and the sixth
      // restores the 30 s period.
      Assert.Equal(5000, Interval());
      for (int i = 0; i < 5; i++)
         handler.DiscoveryTimerProc();
      Assert.Equal(5000, Interval());
      handler.DiscoveryTimerProc();
      Assert.Equal(30000, Interval());

      Env.Cameras(Env.A, Env.B, Env.D);
      // With -1 the tick returns before discovering, so D stays out of the file; a link-down event
      // then discovers at once.
      handler.syncPoint = -1;
      handler.DiscoveryTimerProc();
      Assert.DoesNotContain("00-1A-2B-3C-4D-61", Env.Xml());

      handler.syncPoint = 0;
      handler.OnLanStatusChange(false);
      Assert.Contains("00-1A-2B-3C-4D-61", Env.Xml());
   }

   [Fact]
   public void DiscoverySetsClientEventsAndDropsMissingOnes()
   {
      using (EventWaitHandle client = new EventWaitHandle(false, EventResetMode.ManualReset, "NorveRenTestClient"))
      {
         handler.AddEvent("NorveRenTestClient");
         handler.AddEvent("NorveRenTestMissing");
         handler.Discover(false);
         Assert.True(client.WaitOne(0));

         // The file is written under the handler's lock: while the test holds it, no client wakes.
         client.Reset();
         Env.Cameras(Env.A, Env.B, Env.D);
         Thread discovery = new Thread(() => handler.Discover(false));
         // The handler locks on itself while writing and signalling, so holding that lock stalls
         // the discovery thread and the client stays unsignalled until the lock is released.
         lock (handler)
         {
            discovery.Start();
            Assert.False(client.WaitOne(1000));
         }
         Assert.True(client.WaitOne(5000));
         Assert.Contains("00-1A-2B-3C-4D-61", Env.Xml());
         discovery.Join();

         using (EventWaitHandle missing = new EventWaitHandle(false, EventResetMode.ManualReset, "NorveRenTestMissing"))
         {
            handler.Discover(false);
            // Creating the event later does not get it set, so the name was dropped when no such
            // event existed at the earlier discovery.
            Assert.False(missing.WaitOne(0));
         }
      }
   }

   [Fact]
   public void DestroyDeletesTheCameraFile()
   {
      Assert.True(File.Exists(Env.XmlFile));
      handler.Destroy();
      Assert.False(File.Exists(Env.XmlFile));
   }

   [Fact]
   public void ParseCIMDateTimeReadsWmiDates()
   {
      // +060 is 60 minutes ahead of UTC, so 10:15:30 at that offset is 09:15:30 UTC.
      Assert.Equal(new DateTime(2026, 12, 13, 9, 15, 30, DateTimeKind.Utc).ToLocalTime(), CGigeHandler.ParseCIMDateTime("20261213101530.000000+060"));
      Assert.Equal(DateTime.MinValue, CGigeHandler.ParseCIMDateTime("2026-12-13"));
   }
}
