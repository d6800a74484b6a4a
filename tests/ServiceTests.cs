/*
 * Runs the service in process through a subclass that exposes its protected start, stop, pause,
 * continue and power handlers. It checks the one-line TCP requests, their OK and ERROR replies and
 * when the port answers; the last test starts it under mono-service instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using NorveRen;
using Xunit;

// The service as mono-service drives it, its client port and the MIL stand-in beneath.
public class ServiceTests
{
   class TestService : NorveRenWinService
   {
      public TestService() : base(false) { }
      public void Begin() { OnStart(null); }
      public void Halt() { OnStop(); }
      public void Pause() { OnPause(); }
      public void Continue() { OnContinue(); }
      public void Power(PowerBroadcastStatus status) { OnPowerEvent(status); }
   }

   [Fact]
   public void ClientRequestsOverTcp()
   {
      Env.Setup(Env.A, Env.B);
      TestService service = new TestService();
      service.Begin();
      try
      {
         string xml = Env.Ask("Discover 1");
         Assert.Contains("00-1A-2B-3C-4D-5E", xml);
         Assert.Contains("00-1A-2B-3C-4D-5F", xml);

         Env.Cameras(Env.B);
         // 26 and 725372254 are 0x1A and 0x2B3C4D5E, camera A's MAC halves on system 0.
         Assert.Equal("OK\n", Env.Ask("CameraLost GigeVision 0 26 725372254"));
         Assert.DoesNotContain("00-1A-2B-3C-4D-5E", Env.Xml());
         Assert.Contains("00-1A-2B-3C-4D-5F", Env.Xml());

         using (EventWaitHandle client = new EventWaitHandle(false, EventResetMode.ManualReset, "NorveRenTcpClient"))
         {
            Assert.Equal("OK\n", Env.Ask("AddEvent NorveRenTcpClient"));
            // Each discovery sets the registered events; after RemoveEvent the event is no longer
            // set.
            Env.Ask("Discover 0");
            Assert.True(client.WaitOne(0));
            client.Reset();
            Assert.Equal("OK\n", Env.Ask("RemoveEvent NorveRenTcpClient"));
            Env.Ask("Discover 0");
            Assert.False(client.WaitOne(0));
         }

         // 2 is rejected as a flag, Usb3 is not a board type in enBoardType, and Hello is no
         // command.
         Assert.Equal("ERROR\n", Env.Ask("Discover 2"));
         Assert.Equal("ERROR\n", Env.Ask("CameraLost Usb3 0 26 725372254"));
         Assert.Equal("ERROR\n", Env.Ask("Hello"));
      }
      finally
      {
         // Halting in finally frees the port for the next test; stopping also deletes the XML,
         // which is checked afterwards.
         service.Halt();
      }
      Assert.False(File.Exists(Env.XmlFile));
   }

   [Fact]
   public void PauseContinueSuspendAndResume()
   {
      Env.Setup(Env.A);
      TestService service = new TestService();
      service.Begin();
      try
      {
         Assert.Contains("00-1A-2B-3C-4D-5E", Env.Ask("Discover 0"));
         service.Pause();
         // One try: while paused the port does not answer, so the reply is null without the
         // ten-second wait.
         Assert.Null(Env.Ask("Discover 0", 1));
         service.Continue();
         Assert.Contains("00-1A-2B-3C-4D-5E", Env.Ask("Discover 0"));

         service.Power(PowerBroadcastStatus.Suspend);
         // Suspend deletes the XML and closes the port; resume brings both back.
         Assert.False(File.Exists(Env.XmlFile));
         Assert.Null(Env.Ask("Discover 0", 1));
         service.Power(PowerBroadcastStatus.ResumeSuspend);
         Assert.Contains("00-1A-2B-3C-4D-5E", Env.Ask("Discover 0"));
      }
      finally
      {
         service.Halt();
      }
   }

   [Fact]
   public void MonoServiceStartsAndStopsTheService()
   {
      Env.Setup(Env.A);
      string lockFile = Path.Combine(Env.Dir, "service.lock");
      File.Delete(lockFile);
      // -l: names the lock file, from which the test later reads the service's process id to send
      // kill.
      Process.Start("mono-service", "-l:" + lockFile + " " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorveRen.exe")).WaitForExit();

      Assert.Contains("00-1A-2B-3C-4D-5E", Env.Ask("Discover 1"));

      string pid = File.ReadAllText(lockFile).Trim();
      Process.Start("kill", "-TERM " + pid).WaitForExit();
      // SIGTERM stops the service; the loop waits up to ten seconds for it to delete the XML.
      for (int i = 0; i < 100 && File.Exists(Env.XmlFile); i++)
         Thread.Sleep(100);
      Assert.False(File.Exists(Env.XmlFile));
      Assert.Null(Env.Ask("Discover 1", 1));
   }
}
