/*
 * Points the MIL layer, the camera XML and the Mono registry at one temporary folder through
 * environment variables, and lets tests set the camera list and query the service's TCP port.
 * Tests run one at a time because they all share this folder, the registry key and the port.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The stand-in's camera file, the camera XML and the registry, in one temporary folder.
static class Env
{
   /// <summary>
   /// Each line is system number, MAC and IP; only C is on system 1.
   /// </summary>
   public const string A = "0 00-1A-2B-3C-4D-5E 192.168.10.21";
   public const string B = "0 00-1A-2B-3C-4D-5F 192.168.10.22";
   public const string C = "1 00-1A-2B-3C-4D-60 192.168.11.23";
   public const string D = "0 00-1A-2B-3C-4D-61 192.168.10.24";
   public const string ParametersKey = @"SYSTEM\CurrentControlSet\Services\NorveRen\Parameters";

   public static readonly string Dir = Path.Combine(Path.GetTempPath(), "norveren-tests");
   public static readonly string XmlFile = Path.Combine(Dir, "Matrox", "mtxgevinfo.xml");

   /// <summary>
   /// Runs before Env is first used, so the variables are set before any handler or service starts.
   /// </summary>
   static Env()
   {
      Directory.CreateDirectory(Path.Combine(Dir, "Matrox"));
      Environment.SetEnvironmentVariable("MILSTUB_CAMERAS", Path.Combine(Dir, "cameras.txt"));
      Environment.SetEnvironmentVariable("MIL_XML_REPOSITORY", Dir);
      Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));
   }

   public static void Cameras(params string[] lines)
   {
      File.WriteAllLines(Path.Combine(Dir, "cameras.txt"), lines);
   }

   // A first run: no settings, no camera XML.
   public static void Setup(params string[] lines)
   {
      Cameras(lines);
      File.Delete(XmlFile);
      // false makes a missing key no error.
      Registry.LocalMachine.DeleteSubKeyTree(ParametersKey, false);
   }

   public static string Xml()
   {
      return File.ReadAllText(XmlFile);
   }

   // Sends one request line to 127.0.0.1:13000 and reads the reply; retries while the port
   // doesn't answer, null when it never does.
   public static string Ask(string request, int tries = 100)
   {
      // 100 tries with 100 ms pauses wait about ten seconds for the port; a single try checks that
      // it is closed.
      for (int i = 0; i < tries; i++)
      {
         try
         {
            using (TcpClient client = new TcpClient("127.0.0.1", 13000))
            {
               client.ReceiveTimeout = 5000;
               byte[] bytes = Encoding.ASCII.GetBytes(request + "\n");
               client.GetStream().Write(bytes, 0, bytes.Length);
               // Reads until the server closes the connection; a read stalled for 5 s throws and
               // is retried.
               return new StreamReader(client.GetStream(), Encoding.ASCII).ReadToEnd();
            }
         }
         catch (Exception)
         {
            Thread.Sleep(100);
         }
      }
      return null;
   }
}
