/*
 * Waits for another process to exit, then starts an executable with optional arguments. Main runs
 * ArgumentParser.Parse first, then one of the ProcessWaiter.Wait overloads, then
 * ProcessStarter.StartProcess, and each step runs only if the one before it succeeded. Output is
 * the shared logger and writes only while its static IsDebugMode flag is set, which parsing turns
 * on when it meets -d. Every exception is caught in Main, logged through ExceptionPrinter, and
 * turned into exit code 1.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Text;
using System.Windows.Forms;

namespace DeferredToolLauncher
{
   internal class ArgumentParser
   {
      /// <summary>
      /// A timeout of 10 seconds applies unless -t is given.
      /// </summary>
      public ArgumentParser()
      {
         this.TimeoutS = 10;
      }

      public string CommandLine { get; private set; }

      public string ProcessToStart { get; private set; }

      public string ProcessToWaitFor { get; private set; }
      /// <summary>
      /// Zero counts as "no ID given" when Parse validates its input, so process ID 0 cannot be
      /// waited for.
      /// </summary>
      public int ProcessIdToWaitFor { get; private set; }

      public uint TimeoutS { get; private set; }

      public void Parse(string[] args)
      {
         // IsDebugMode is still false before the loop unless something set it earlier, so this
         // dump is normally discarded.
         Output.WriteLine("Command line arguments: " + args.Aggregate("", (current, arg) => current + arg + " "));



         // Arguments are handled in order, and each option that takes a value skips over it with
         // ++i. An option given as the last argument makes args[i + 1] throw
         // IndexOutOfRangeException, which Main catches like any other error.
         for (int i=0; i<args.Length; ++i)
         {

            switch (args[i])
            {
               case "-help":
               case "-h":
                  // Parsing continues after the help text, so the checks after the loop can still
                  // throw.
                  PrintHelp();
                  break;

               case "-waitProcess":
               case "-w":
                  // A numeric value is read as a process ID and anything else as a name. For
                  // example, "-w 1234" sets ProcessIdToWaitFor to 1234, while "-w myapp" sets
                  // ProcessToWaitFor to "myapp".
                  int id;
                  if (Int32.TryParse(args[i+1], out id))
                  {
                     this.ProcessIdToWaitFor = id;
                  }
                  else
                  {
                     this.ProcessToWaitFor = args[i + 1];
                  }
                  ++i;
                  break;

               case "-waitProcessId":
               case "-i":
                  // Unlike -w, a non-numeric value here throws FormatException.
                  this.ProcessIdToWaitFor = Int32.Parse(args[i + 1]);
                  ++i;
                  break;

               case "-startProcess":
               case "-s":
                  this.ProcessToStart = args[i + 1];
                  ++i;
                  break;

               case "-timeout":
               case "-t":
                  this.TimeoutS = uint.Parse(args[i + 1]);
                  ++i;
                  break;

               case "-debug":
               case "-d":
                  Output.IsDebugMode = true;
                  break;

               case "-list":
               case "-l":
                  // The list goes through Output, so it appears only if -d came earlier in the
                  // arguments.
                  foreach (Process p in Process.GetProcesses())
                  {
                     Output.WriteLine(String.Format("Process: {0} ID: {1}", p.ProcessName, p.Id));
                  }
                  break;

               case "-cmd":
               case "-c":
                  this.CommandLine = args[i + 1];
                  ++i;
                  break;

               default:
                  throw new Exception("Unknown argument: " + args[i]);
            }
         }

         // The arguments are logged again here because -d may have switched logging on during the
         // loop.
         Output.WriteLine("Command line arguments were: " + args.Aggregate("", (current, arg) => current + arg + " "));

         // At least one wait target and a process to start are required. If both a name and an ID
         // are given, both are kept, and Main then prefers the name.
         if (String.IsNullOrEmpty(this.ProcessToWaitFor) && this.ProcessIdToWaitFor == 0)
         {
            throw new Exception("No process to wait for was specified.");
         }

         if (String.IsNullOrEmpty(this.ProcessToStart))
         {
            throw new Exception("No process to start was specified.");
         }

      }

      private static void PrintHelp()
      {
         Output.WriteLine("Available commands:");
         Output.WriteLine(" -h or -help: Shows help.");
         Output.WriteLine(" -w or -waitProcess: The name of the process to wait for.");
         Output.WriteLine(" -s or -startProcess: The file name of the application to start.");
         Output.WriteLine(" -t or -timeout: Timeout when waiting for the process to quit (default is 10s).");
         Output.WriteLine(" -d or -debug: Debug information will be written to TEMP/DeferredToolLauncher.log.");
         Output.WriteLine(" -c or -cmd: Command line for the process to start.");
         Output.WriteLine("");
         Output.WriteLine("Usage example: DeferredToolLauncher.exe -d -w CANoe64 -s notepad -t 15");
      }
   }

   /// <summary>
   /// Output is a static logger with no instance state; IsDebugMode is the only switch.
   /// </summary>
   internal class Output
   {
      public static bool IsDebugMode { get; set; }

      public static void WriteLine(string line)
      {
         if (IsDebugMode)
         {
            string tempFile = Path.Combine(Path.GetTempPath(), "DeferredToolLauncher.log");
            // The log file is opened in append mode and closed for every line, so entries build up
            // across runs and nothing is held open between calls.
            TextWriter tw = new StreamWriter(tempFile, true);
            tw.WriteLine(line);
            tw.Close();
         }
      }
   }

   internal class ExceptionPrinter
   {
      /// <summary>
      /// Only the first inner exception's message is included. The stack trace is that of the outer
      /// exception, and it is left out when empty.
      /// </summary>
      public static string Print(Exception ex)
      {
         StringBuilder sb = new StringBuilder();
         sb.Append(ex.Message);
         if (ex.InnerException != null)
         {
            sb.Append(Environment.NewLine + ex.InnerException.Message);
         }

         if (!String.IsNullOrEmpty(ex.StackTrace))
         {
            sb.Append(Environment.NewLine + ex.StackTrace);
         }

         return sb.ToString();
      }
   }

   internal class ProcessStarter
   {
      /// <summary>
      /// Returns the first path that exists, checked in this order: the given path (relative paths
      /// are taken from the entry assembly's folder), then the bare file name in the folder of
      /// Application.ExecutablePath, then the bare file name in Application.StartupPath. A rooted
      /// path that does not exist still falls through to the bare-name checks.
      /// </summary>
      private static string ResolveFileName(string fileName)
      {
         if (!Path.IsPathRooted(fileName)) //require relative paths to be relative of this exe file. This requirement is to be aligned with the deferred launcher.
         {
            string binPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            fileName = Path.Combine(binPath, fileName);
         }

         if (File.Exists(fileName))
         {
            Output.WriteLine("DEBUG: Found file relatively next to .EXE.");
            return fileName;
         }

         //maybe it is relative to our entry executable path?
         string fileNameWoPath = Path.GetFileName(fileName);
         if (!String.IsNullOrEmpty(fileNameWoPath))
         {
            string assemblyDir = Path.GetDirectoryName(Application.ExecutablePath);
            string abs = Path.Combine(assemblyDir, fileNameWoPath);
            if (File.Exists(abs))
            {
               Output.WriteLine("DEBUG: Found file at '" + abs + "'...");
               return abs;
            }

            //or maybe it is relative to the application's startup path?
            string startupPath = Application.StartupPath;
            abs = Path.Combine(startupPath, fileNameWoPath);
            if (File.Exists(abs))
            {
               Output.WriteLine("DEBUG: Found file at '" + abs + "'...");
               return abs;
            }
         }

         // The message shows the already-combined path, not the raw argument.
         throw new Exception("Could not resolve file name '" + fileName + "'."); // could not find anywhere. :(
      }

      public void StartProcess(string processName, string commandLineArguments)
      {
         string fileName = ResolveFileName(processName);

         // The started program runs with its own folder as working directory, not with this
         // launcher's folder.
         string workingDirectory = Path.GetDirectoryName(fileName);
         
         Output.WriteLine("Starting process with the following parameters:");
         Output.WriteLine(" - Filename = '" + fileName + "'...");
         Output.WriteLine(" - Arguments = '" + commandLineArguments + "'...");
         Output.WriteLine(" - WorkingDirectory = '" + workingDirectory + "'...");


         ProcessStartInfo info = new ProcessStartInfo
         {
            FileName = fileName,
            Arguments = commandLineArguments,
            WorkingDirectory = workingDirectory
         };

         // The returned Process is not kept, and the launcher does not wait for the new program.
         Process.Start(info);

         Output.WriteLine("Process started successfully.");
      }
   }

   internal class ProcessWaiter
   {
      private const int ProcessCheckIntervalMs = 250;

      public bool Wait(string processName, uint timeoutS)
      {
         // The loop counts in milliseconds: the default 10 s gives 10000 / 250 = 40 checks. A
         // timeout of 0 skips the loop and returns false even if the process is already gone.
         for (uint remainingTimeoutMs = timeoutS * 1000; remainingTimeoutMs > 0; remainingTimeoutMs -= ProcessCheckIntervalMs)
         {
            Output.WriteLine("Waiting for process '" + processName + "' to exit...");
            // GetProcessesByName matches the process name without the ".exe" extension.
            Process[] processes = Process.GetProcessesByName(processName);

            if (!processes.Any())
            {
               Output.WriteLine("Process '" + processName + "' was not found. Available processes are:");
               foreach (Process process in Process.GetProcesses())
               {
                  Output.WriteLine(" - Process " + process.Id + ", '" + process.ProcessName + "'");
               }
               // True means no matching process remains; the process list is logged only to help
               // diagnose a wrong name.
               return true;
            }

            Thread.Sleep(ProcessCheckIntervalMs);
         }

         return false;
      }

      public bool Wait(int processId, uint timeoutS)
      {
         // The loop runs for the same number of checks as the name overload.
         for (uint remainingTimeoutMs = timeoutS * 1000; remainingTimeoutMs > 0; remainingTimeoutMs -= ProcessCheckIntervalMs)
         {
            Output.WriteLine("Waiting for process with ID '" + processId + "' to exit...");

            bool processFound = false;
            try
            {
               // GetProcessById throws when no process has that ID. The catch-all below treats any
               // exception as "process gone", and Dispose releases the handle taken for the check.
               Process.GetProcessById(processId).Dispose();
               processFound = true;
            }
            catch {}

            if (!processFound)
            {
               Output.WriteLine("Process with ID '" + processId + "' was not found. Available processes are:");
               foreach (Process process in Process.GetProcesses())
               {
                  Output.WriteLine(" - Process " + process.Id + ", '" + process.ProcessName + "'");
               }
               return true;
            }

            Thread.Sleep(ProcessCheckIntervalMs);
         }

         return false;
      }

   }

   internal static class Program
   {
      /// <summary>
      /// Application is used only for path lookups, and STAThread sets the main thread's COM
      /// apartment.
      /// </summary>
      [STAThread]
      static void Main(string[] args)
      {
         try
         {
            ArgumentParser argumentParser = new ArgumentParser();
            argumentParser.Parse(args);

            Output.WriteLine("Deferred tool launcher was started from path '" + Assembly.GetEntryAssembly().Location + "'.");
            Output.WriteLine("Deferred tool launcher was started with working directory '" + Directory.GetCurrentDirectory() + "'.");

            ProcessWaiter processWaiter = new ProcessWaiter();
            // The ID overload runs only when no name was parsed, so a name given with -w overrides
            // an ID given with -i.
            bool processExited = String.IsNullOrEmpty(argumentParser.ProcessToWaitFor) ? processWaiter.Wait(argumentParser.ProcessIdToWaitFor, argumentParser.TimeoutS) : processWaiter.Wait(argumentParser.ProcessToWaitFor, argumentParser.TimeoutS);
            if (!processExited)
            {
               throw new Exception("Process did not shut down within timeout. Aborting tool launch.");
            }

            ProcessStarter starter = new ProcessStarter();
            starter.StartProcess(argumentParser.ProcessToStart, argumentParser.CommandLine);
         }
         catch (Exception ex)
         {
            Output.WriteLine("The following error occurred: " + ExceptionPrinter.Print(ex));
            // The exit code stays at its default of 0 when every step succeeds.
            Environment.ExitCode = 1;
         }
      }
   }


}
