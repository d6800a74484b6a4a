/*
 * Runs a Windows service that owns a CGigeHandler and answers one-line text commands on a loopback
 * TCP port. Construction starts a worker thread that builds the handler and calls its Initialize.
 * The worker then waits for OnStart or a quit signal before starting a background listener thread,
 * which refuses each connection or hands it to its own handler thread. The listener and the
 * service callbacks share static state: the handler, the listener thread, and a manual-reset event
 * whose set state tells the listener loop to end. Stop, shutdown, pause and power events tear that
 * state down through Cleanup or OnPause, and resume paths rebuild it through Init followed by
 * setting the started event.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Net;
using System.Net.Sockets;

using Microsoft.Win32;

using System.Windows.Forms;

namespace NorveRen
{
    public partial class NorveRenWinService : ServiceBase
    {
        public bool m_DebugMode;
        private System.Windows.Forms.Timer timer1;
        /// <summary>
        /// Created on the worker thread in NorveRenWinServiceThread and replaced each time Init
        /// runs again; the listener, Cleanup, OnPause, OnContinue and OnPowerEvent all use it.
        /// </summary>
        private static CGigeHandler m_GigeHandler;

        private static Thread m_CommandThread;
        /// <summary>
        /// Manual-reset, so once set it stays set: the listener loop checks it every 100 ms and
        /// exits when it is signaled, and it must be Reset before a new listener thread starts.
        /// </summary>
        private static ManualResetEvent m_TcpListenerEvent;

        /// <summary>
        /// Worker thread started by Init; Cleanup joins it and aborts it if it has not ended within
        /// 5 s.
        /// </summary>
        private Thread m_hThread;
        /// <summary>
        /// Auto-reset events keep a Set that arrives before the worker's WaitAny, so OnStart or a
        /// power resume can signal while Initialize is still running and the listener still starts
        /// afterwards.
        /// </summary>
        private AutoResetEvent m_StartedEvent;
        private AutoResetEvent m_QuitEvent;
        /// <summary>
        /// Bitmask of power statuses seen since construction; each case in OnPowerEvent ORs in a
        /// bit, and statuses without a case set 0x8000.
        /// </summary>
        private long m_PowerEventsReceived;

        public NorveRenWinService(bool DebugMode)
        {
            try
            {
                InitializeComponent();
                m_DebugMode = DebugMode;
                m_PowerEventsReceived = 0;
                // Init starts the worker thread immediately, so handler setup begins before the
                // service control manager calls OnStart.
                Init();
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("NorveRen", e.ToString(), EventLogEntryType.Error);
            }
        }

        public void Init()
        {
            try
            {
                m_StartedEvent = new AutoResetEvent(false);
                m_QuitEvent = new AutoResetEvent(false);
                // New events are created on each call, so a Set left over from an earlier run
                // cannot release the new worker.
                m_hThread = new Thread(new ParameterizedThreadStart(NorveRenWinServiceThread));
                m_hThread.Start(this);
            }
            catch (Exception e)
            {
                System.Diagnostics.EventLog.WriteEntry("NorveRen", e.ToString(), System.Diagnostics.EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// The thread ends after starting the listener or on quit and does no further work, so once
        /// it is past WaitAny, Cleanup's Join returns at once.
        /// </summary>
        public static void NorveRenWinServiceThread(object Obj)
        {
            NorveRenWinService service = (NorveRenWinService)Obj;
            try
            {
                int res = -1;

                WaitHandle[] waitHandles = new WaitHandle[2];
                waitHandles[0] = service.m_StartedEvent;
                waitHandles[1] = service.m_QuitEvent;

                m_TcpListenerEvent = new ManualResetEvent(false);

                m_GigeHandler = new CGigeHandler();

                m_CommandThread = new Thread(new ThreadStart(service.ListenTcp));
                m_CommandThread.IsBackground = true;

                // Initialize runs before the wait, so a quit requested during a long Initialize is
                // only seen after it returns; Cleanup waits up to 5 s and then aborts this thread.
                m_GigeHandler.Initialize();

                // WaitAny returns the index of the signaled handle: 0 means m_StartedEvent was set
                // by OnStart or a resume, 1 means Cleanup set m_QuitEvent and the listener is
                // never started.
                res = WaitHandle.WaitAny(waitHandles);
                if (res != 0)
                {
                    return;
                }
                else
                {
                    // Clears any stop signal left from an earlier pause or stop, so DoListen does
                    // not exit on its first wait.
                    m_TcpListenerEvent.Reset();
                    m_CommandThread.Start();
                }
            }
            catch (System.Threading.ThreadInterruptedException exception)
            {
                EventLog.WriteEntry("NorveRen", exception.ToString(), EventLogEntryType.Error);
            }
            catch (Exception exception)
            {
                EventLog.WriteEntry("NorveRen", exception.ToString(), EventLogEntryType.Error);
            }
        }



        /// <summary>
        /// Returns true only when a service with a matching name exists and reports Running; no
        /// match, a stopped service or any exception yields false. Only the installed name is
        /// lowercased, so the argument matches only when written in lower case, e.g.
        /// "norverenwinservice".
        /// </summary>
        public static Boolean IsServiceRunning(string ServiceName)
        {
            bool running = false;
            try
            {
                ServiceController[] services = ServiceController.GetServices();
                for (int i = 0; i < services.Length; i++)
                {
                    if (services[i].ServiceName.ToLower() == ServiceName)
                    {
                        // A second controller is opened by the given name to read the current
                        // status.
                        if (new ServiceController(ServiceName).Status != ServiceControllerStatus.Running)
                        {
                            break;
                        }
                        running = true;
                        break;
                    }
                }
            }
            catch (Exception exception)
            {
                EventLog.WriteEntry("NorveRen", exception.ToString(), EventLogEntryType.Error);
            }
            return running;
        }


        public void ListenTcp()
        {
            try
            {
                DoListen();
            }
            catch (ThreadInterruptedException exception)
            {
                EventLog.WriteEntry("NorveRen", exception.ToString(), EventLogEntryType.Error);
            }
            catch (Exception exception)
            {
                EventLog.WriteEntry("NorveRen", exception.ToString(), EventLogEntryType.Error);
            }
        }


        /// <summary>
        /// Polls Pending instead of blocking in AcceptTcpClient so the loop can watch
        /// m_TcpListenerEvent; with no client waiting, a stop request is noticed within about 100
        /// ms.
        /// </summary>
        public void DoListen()
        {
            TcpListener tcpListener = null;
            bool listening = false;


            bool bResult = false;
            Thread reqHandlingThread = null;
            TcpClient connectionClient = null;

            // Bound to the loopback address only, so only processes on this machine can connect;
            // the port is fixed at 13000.
            tcpListener = new TcpListener(IPAddress.Parse("127.0.0.1"), 13000);
            try
            {
                tcpListener.Start();
                listening = true;
                while (true)
                {
                    if (tcpListener.Pending())
                    {
                        connectionClient = tcpListener.AcceptTcpClient();
                        // Connections that arrive before the handler reports its application
                        // allocated are closed at once without any reply.
                        if (m_GigeHandler.IsMilAppAllocated())
                        {

                            if (Environment.UserInteractive)
                            {
                                Console.WriteLine(" ");
                                Console.WriteLine("Client accepted");
                            }


                            // Each accepted client is served on its own thread, so a slow client
                            // does not hold up accepting others; the listener neither tracks nor
                            // joins these threads.
                            reqHandlingThread = new Thread(new ParameterizedThreadStart(this.HandleConnection));
                            reqHandlingThread.Start(connectionClient);

                            if (Environment.UserInteractive)
                            {
                                Console.WriteLine(" ");
                                Console.WriteLine("Started handler thread");
                            }

                        }
                        else
                        {
                            if (Environment.UserInteractive)
                            {
                                Console.WriteLine("Client refused, service has not yet complete MappAlloc().");
                            }
                            connectionClient.Close();
                        }
                    }
                    else
                    {
                        // bResult changes only here, so after an accept it keeps its last value,
                        // which is false because a true value ends the loop.
                        bResult = m_TcpListenerEvent.WaitOne(100);
                    }
                    if (bResult == true)
                    {
                        if (Environment.UserInteractive)
                        {
                            Console.WriteLine("DoListen() exiting.");
                        }
                        break;
                    }
                }

            }
            catch (ThreadInterruptedException exception)
            {
                if ((tcpListener != null) && listening)
                {
                    tcpListener.Stop();
                    listening = false;
                }
                EventLog.WriteEntry("NorveRen", exception.ToString(), EventLogEntryType.Error);
                // Rethrown for ListenTcp to log as well. The listener is stopped here and listening
                // cleared, so the finally block does not stop it twice.
                throw exception;
            }
            finally
            {
                // Runs on normal exit and for exceptions other than ThreadInterruptedException,
                // which then propagate to ListenTcp to be logged.
                if ((tcpListener != null) && listening)
                {
                    tcpListener.Stop();
                }
            }
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // Only signals the worker; listening begins once Initialize has returned, so
                // OnStart itself returns without waiting for it.
                m_StartedEvent.Set();
                if (Environment.UserInteractive)
                {
                    Console.WriteLine("Leaving OnStart..");
                }
            }
            catch (Exception exception)
            {
                EventLog.WriteEntry("NorveRen", exception.ToString(), EventLogEntryType.Error);
            }
        }

        protected override void OnStop()
        {
            try
            {
                Cleanup();
            }
            catch (Exception exception)
            {
                EventLog.WriteEntry("NorveRen", exception.ToString(), EventLogEntryType.Error);
            }
        }


        /// <summary>
        /// Stops work in order: the worker thread first, so it cannot start a listener afterwards,
        /// then the listener, then the handler's timer, and finally it waits on the handler's sync
        /// point before Destroy.
        /// </summary>
        protected void Cleanup()
        {
            int nLoopCount;
            try
            {
                nLoopCount = 0;
                if (Environment.UserInteractive)
                {
                    Console.WriteLine("Closing..");
                }
                m_QuitEvent.Set();
                // Gives the worker up to 5 s to leave, for example if it is still inside
                // Initialize; after that it is aborted and the reference dropped.
                if (!m_hThread.Join(5000))
                {
                    m_hThread.Abort();
                    m_hThread = null;
                }
                if (m_CommandThread != null)
                {
 
                    // Setting the event makes DoListen leave its loop within about 100 ms; the
                    // thread is aborted if it has not ended after 5 s.
                    m_TcpListenerEvent.Set();

                    if (!m_CommandThread.Join(5000))
                    {
                        m_CommandThread.Abort();
                    }
                    m_CommandThread = null;
                }
                m_GigeHandler.StopTimer();

                // Sync with main worker thread.
                while (Interlocked.CompareExchange(ref m_GigeHandler.syncPoint, -1, 0) != 0)
                {
                    // CompareExchange writes -1 only when syncPoint is 0, so the loop ends as soon
                    // as it reads 0 and marks it -1 in the same step; with 1 ms sleeps and a cap
                    // of 5000 tries it gives up after at least about 5 s and destroys the handler
                    // anyway.
                    Thread.Sleep(1);
                    nLoopCount++;
                    if (nLoopCount >= 5000)
                    {
                        break;
                    }

                }

                m_GigeHandler.Destroy();
                if (Environment.UserInteractive)
                {
                    Console.WriteLine("Done!");
                }
            }
            catch (Exception exception)
            {
                EventLog.WriteEntry("NorveRen", exception.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Returns true for every status, including after an exception, so a suspend query is never
        /// refused here.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            bool bOnPowerEvent = true;
            try
            {

                switch (powerStatus)
                {
                    // The timer is stopped when a suspend is queried and restarted if that suspend
                    // is then cancelled.
                    case PowerBroadcastStatus.QuerySuspend:
                        m_PowerEventsReceived = m_PowerEventsReceived | 0x0002;
                        m_GigeHandler.StopTimer();
                        bOnPowerEvent = true;
                        return bOnPowerEvent;

                    case PowerBroadcastStatus.QuerySuspendFailed:
                        m_PowerEventsReceived = m_PowerEventsReceived | 0x0004;
                        m_GigeHandler.StartTimer();
                        return bOnPowerEvent;

                    // A confirmed suspend tears everything down through Cleanup, as a stop does.
                    case PowerBroadcastStatus.Suspend:
                        m_PowerEventsReceived = m_PowerEventsReceived | 0x0008;
                        this.Cleanup();
                        return bOnPowerEvent;

                    // ResumeCritical follows a suspend that services were not told about, so
                    // Cleanup runs first and Init then rebuilds the worker; setting m_StartedEvent
                    // right after Init lets the new worker start the listener once Initialize
                    // returns.
                    case PowerBroadcastStatus.ResumeCritical:
                        m_PowerEventsReceived = m_PowerEventsReceived | 0x0100;
                        this.Cleanup();
                        this.Init();
                        m_StartedEvent.Set();
                        return bOnPowerEvent;

                    // Unlike ResumeCritical, no Cleanup runs before Init here; the Suspend case
                    // runs it when that notice arrives.
                    case PowerBroadcastStatus.ResumeSuspend:
                        m_PowerEventsReceived = m_PowerEventsReceived | 0x0001;
                        this.Init();
                        m_StartedEvent.Set();
                        return bOnPowerEvent;

                    case PowerBroadcastStatus.BatteryLow:
                        m_PowerEventsReceived = m_PowerEventsReceived | 0x0004;
                        return bOnPowerEvent;

                    case PowerBroadcastStatus.PowerStatusChange:
                        m_PowerEventsReceived = m_PowerEventsReceived | 0x0040;
                        return bOnPowerEvent;

                    case PowerBroadcastStatus.OemEvent:
                        m_PowerEventsReceived = m_PowerEventsReceived | 0x0020;
                        return bOnPowerEvent;

                    case PowerBroadcastStatus.ResumeAutomatic:
                        m_PowerEventsReceived = m_PowerEventsReceived | 0x0080;
                        return bOnPowerEvent;
                }
                // Reached only for statuses that have no case above.
                m_PowerEventsReceived = m_PowerEventsReceived | 0x8000;
            }
            catch (Exception exception)
            {
                EventLog.WriteEntry("NorveRen", exception.ToString(), EventLogEntryType.Error);
            }

            return bOnPowerEvent;
        }

        protected override void OnShutdown()
        {
            try
            {
                // Shutdown reuses the stop path, so it runs the same Cleanup.
                OnStop();
                base.OnShutdown();
            }
            catch (Exception exception)
            {
                EventLog.WriteEntry("NorveRen", exception.ToString(), EventLogEntryType.Error);
            }
        }

        protected override void OnPause()
        {
            try
            {
                // Pausing stops the timer and the listener but keeps the handler alive; the
                // listener event stays set until OnContinue resets it.
                m_GigeHandler.StopTimer();

                m_TcpListenerEvent.Set();
                if (!m_CommandThread.Join(5000))
                {
                    m_CommandThread.Abort();
                }
                m_CommandThread = null;
            }
            catch (Exception exception)
            {
                EventLog.WriteEntry("NorveRen", exception.ToString(), EventLogEntryType.Error);
            }
        }

        protected override void OnContinue()
        {
            try
            {
                // The reset has to come before the new thread starts, otherwise DoListen would see
                // the stop signal still set and return on its first wait.
                m_TcpListenerEvent.Reset();
                if (m_CommandThread == null)
                {
                    m_CommandThread = new Thread(new ThreadStart(this.ListenTcp));
                    m_CommandThread.IsBackground = true;
                    m_CommandThread.Start();
                }
                m_GigeHandler.StartTimer();
            }
            catch (Exception exception)
            {
                EventLog.WriteEntry("NorveRen", exception.ToString(), EventLogEntryType.Error);
            }
        }


        public static void Main()
        {
            // Run blocks for the life of the service; by the time it is entered, the constructor
            // has already started the worker thread.
            Run(new NorveRenWinService(false));
        }

        // Answers one client request line, then closes the connection:
        //    Discover 1|0, CameraLost BoardType SystemNum MacHigh MacLow, AddEvent NAME, RemoveEvent NAME.
        public void HandleConnection(object Obj)
        {
            TcpClient client = (TcpClient)Obj;
            try
            {
                NetworkStream stream = client.GetStream();
                // Reads a single ASCII line; a client that closes without sending one yields null,
                // which is treated as an empty request and answered with ERROR.
                string line = new System.IO.StreamReader(stream, System.Text.Encoding.ASCII).ReadLine() ?? "";
                // Empty entries are dropped, so repeated spaces between words are accepted;
                // command words are matched case-sensitively, so "discover 1" gets ERROR, as do
                // "Discover 2" and "AddEvent A B".
                string[] request = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                CGigeHandler handler = CGigeHandler.GetInstance();
                string reply = null;
                enBoardType boardType;
                int systemNum;
                uint macHigh, macLow;

                if (Environment.UserInteractive)
                {
                    Console.WriteLine("Request: " + line);
                }

                if (request.Length == 2 && request[0] == "Discover" && (request[1] == "1" || request[1] == "0"))
                {
                    reply = handler.Discover(request[1] == "1");
                }
                else if (request.Length == 5 && request[0] == "CameraLost"
                    && Enum.TryParse(request[1], out boardType) && Enum.IsDefined(typeof(enBoardType), boardType)
                    && int.TryParse(request[2], out systemNum) && uint.TryParse(request[3], out macHigh) && uint.TryParse(request[4], out macLow))
                {
                    // Enum.TryParse also accepts numeric text and values with no name in
                    // enBoardType, which IsDefined then rejects; the system number and both MAC
                    // halves must be plain decimal, and any failed parse falls through to ERROR.
                    handler.CameraLost(boardType, systemNum, macHigh, macLow);
                    reply = "OK";
                }
                else if (request.Length == 2 && request[0] == "AddEvent")
                {
                    handler.AddEvent(request[1]);
                    reply = "OK";
                }
                else if (request.Length == 2 && request[0] == "RemoveEvent")
                {
                    handler.RemoveEvent(request[1]);
                    reply = "OK";
                }

                // A null reply is sent as ERROR, whether it comes from an unknown or malformed
                // request or from Discover returning null; every reply ends with a newline.
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes((reply ?? "ERROR") + "\n");
                stream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception exception)
            {
                EventLog.WriteEntry("NorveRen", exception.ToString(), EventLogEntryType.Error);
            }
            finally
            {
                client.Close();
            }
        }

        /// <summary>
        /// These flags make the service control manager deliver pause, continue and power
        /// notifications to OnPause, OnContinue and OnPowerEvent.
        /// </summary>
        private void InitializeComponent()
        {
            this.CanPauseAndContinue = true;
            this.CanHandlePowerEvent = true;
            this.ServiceName = "NorveRenWinService";
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                }
                finally
                {
                    // The base call sits in a finally block, which on .NET Framework a thread
                    // abort cannot interrupt.
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
