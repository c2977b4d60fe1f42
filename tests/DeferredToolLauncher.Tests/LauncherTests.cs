/*
 * Tests that run the launcher exe as a separate Mono process and check its exit code, its log and
 * whether the tool it starts actually ran. xUnit builds a new instance for each test, so the
 * constructor creates a fresh folder and Dispose deletes it. Run points TMPDIR at that folder, so
 * the launcher's log lands there and is read back. ToolRan polls for the file made by the copied
 * touch. StartSleep starts a uniquely named copy of sleep for the launcher to wait on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace DeferredToolLauncher.Tests
{
   /// <summary>
   /// Each test runs the real exe under Mono with TMPDIR set to a fresh folder, which holds the log,
   /// a copy of /usr/bin/touch as the tool to start, and the file that the tool makes.
   /// </summary>
   public class LauncherTests : IDisposable
   {
      /// <summary>
      /// Path of the assembly holding ArgumentParser; Run passes it to mono as the program to
      /// execute.
      /// </summary>
      private static readonly string Exe = typeof(ArgumentParser).Assembly.Location;

      /// <summary>
      /// Format "N" gives 32 hex digits with no hyphens, so each test instance gets its own folder
      /// name.
      /// </summary>
      private readonly string temp = Path.Combine(Path.GetTempPath(), "dtl_" + Guid.NewGuid().ToString("N"));

      /// <summary>
      /// Written by Run and read by tests only after a Run call.
      /// </summary>
      private int exitCode;

      public LauncherTests()
      {
         Directory.CreateDirectory(Path.Combine(this.temp, "cwd"));
         // The tool sits directly in temp, so "made" created relative to the tool's own folder is
         // exactly Made, while the launcher itself runs from "cwd".
         File.Copy("/usr/bin/touch", this.Tool);
      }

      private string Tool { get { return Path.Combine(this.temp, "tool"); } }

      private string Made { get { return Path.Combine(this.temp, "made"); } }

      private string Log { get { return Path.Combine(this.temp, "DeferredToolLauncher.log"); } }

      public void Dispose()
      {
         Directory.Delete(this.temp, true);
      }

      /// <summary>Runs the launcher from the folder "cwd", keeps its exit code and returns its log, or null when it wrote none.</summary>
      private string Run(string args)
      {
         ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args)
         {
            UseShellExecute = false,
            WorkingDirectory = Path.Combine(this.temp, "cwd")
         };
         // Mono on Unix takes its temp path from TMPDIR, so the launcher's log goes to this test's
         // folder and not the shared one.
         info.EnvironmentVariables["TMPDIR"] = this.temp;
         using (Process launcher = Process.Start(info))
         {
            // Waiting for exit ensures the log is complete before it is read.
            launcher.WaitForExit();
            this.exitCode = launcher.ExitCode;
         }
         // Null lets a test assert that no log was written at all.
         return File.Exists(this.Log) ? File.ReadAllText(this.Log) : null;
      }

      /// <summary>Process.Start returns before the tool has run, so the file is polled for.</summary>
      private bool ToolRan()
      {
         // At most 20 polls of 100 ms, about 2 seconds; tests expecting no tool run always pay
         // that full wait.
         for (int i = 0; i < 20 && !File.Exists(this.Made); ++i)
         {
            Thread.Sleep(100);
         }
         return File.Exists(this.Made);
      }

      /// <summary>A child of the test, under a file name that no other process has.</summary>
      private Process StartSleep(string seconds)
      {
         // Eight hex characters of a GUID keep the name unique, so waiting by name matches only
         // this child.
         string sleep = Path.Combine(this.temp, "sleep" + Guid.NewGuid().ToString("N").Substring(0, 8));
         File.Copy("/bin/sleep", sleep);
         return Process.Start(new ProcessStartInfo(sleep, seconds) { UseShellExecute = false });
      }

      /// <summary>Mono's ProcessName of a started process is the path it was started from.</summary>
      private static string NameOf(Process process)
      {
         return Path.GetFileName(process.StartInfo.FileName);
      }

      [Theory]
      [InlineData("-w NAME")]
      [InlineData("-i ID")]
      [InlineData("-w ID")]
      public void WaitsForProcessThenStartsToolInItsOwnFolderWithArguments(string wait)
      {
         using (Process sleep = StartSleep("1"))
         {
            // For example, "-w NAME" becomes "-w sleep1a2b3c4d", while "-i ID" and "-w ID" put in
            // the pid, so both options and both forms are covered.
            wait = wait.Replace("NAME", NameOf(sleep)).Replace("ID", sleep.Id.ToString());
            // A 5-second timeout outlasts the 1-second sleep, so the wait ends because the process
            // exits.
            string log = Run("-d " + wait + " -s " + this.Tool + " -c made -t 5");

            Assert.True(sleep.HasExited, log);
            Assert.True(ToolRan(), log);
         }
      }

      [Fact]
      public void TimeoutAbortsLaunch()
      {
         using (Process sleep = StartSleep("30"))
         {
            // A 1-second timeout against a 30-second sleep forces the abort path.
            string log = Run("-d -w " + NameOf(sleep) + " -s " + this.Tool + " -c made -t 1");
            sleep.Kill();

            Assert.Contains("Process did not shut down within timeout. Aborting tool launch.", log);
            Assert.Equal(1, this.exitCode);
            Assert.False(ToolRan());
         }
      }

      [Fact]
      public void ResolvesToolAgainstExeFolderThenByBareNameElseFails()
      {
         string name = "tool" + Guid.NewGuid().ToString("N");
         string besideExe = Path.Combine(Path.GetDirectoryName(Exe), name);
         // This copy sits in the test output folder, outside temp, so the finally block removes
         // it.
         File.Copy(this.Tool, besideExe);
         // A tool of that name in the working folder must not be taken instead.
         File.Copy(this.Tool, Path.Combine(this.temp, "cwd", name));
         try
         {
            // Both the bare name and a path under a nonexistent "nowhere" folder are expected to
            // resolve to the copy beside the exe.
            foreach (string relative in new[] { name, Path.Combine("nowhere", name) })
            {
               // Clearing Made first means each iteration's ToolRan proves that run started the
               // tool.
               File.Delete(this.Made);
               // "none" plus the GUID name is a process name nothing is expected to have, so there
               // is nothing to wait for.
               string log = Run("-d -w none" + name + " -s " + relative + " -c " + this.Made);

               Assert.Contains(" - Filename = '" + besideExe + "'", log);
               Assert.True(ToolRan(), log);
            }

            string failed = Run("-d -w none" + name + " -s missing" + name);
            Assert.Contains("Could not resolve file name", failed);
         }
         finally
         {
            File.Delete(besideExe);
         }
      }

      [Fact]
      public void DebugLogIsAppendedAcrossRunsAndOnlyWithDebug()
      {
         // Without -d no log file appears, yet the exit code is still 1.
         Assert.Null(Run("-w nothing -s missing"));
         Assert.Equal(1, this.exitCode);

         Run("-d -w nothing -s missing");
         string log = Run("-d -w nothing -s missing");

         // Two matches: the two -d runs appended to one file, and the first run added nothing.
         Assert.Equal(2, Regex.Matches(log, "Could not resolve file name").Count);
      }

      [Fact]
      public void HelpIsLoggedAndRequiredOptionsStillChecked()
      {
         string log = Run("-d -h");

         Assert.Contains("Available commands:", log);
         // Help is logged before the missing -w error, so -h does not stop the later checks.
         Assert.True(log.IndexOf("Available commands:") < log.IndexOf("No process to wait for was specified."), log);
      }

      [Fact]
      public void ListLogsEveryRunningProcess()
      {
         using (Process sleep = StartSleep("30"))
         {
            string log = Run("-d -l");
            sleep.Kill();

            Assert.Contains("Process: " + NameOf(sleep) + " ID: " + sleep.Id, log);
         }
      }

      /// <summary>
      /// The last case ends with -t and no value, which is expected to give the logged index error.
      /// </summary>
      [Theory]
      [InlineData("-d -w nothing -s TOOL -c made -x", "Unknown argument: -x")]
      [InlineData("-d -s TOOL -c made", "No process to wait for was specified.")]
      [InlineData("-d -w nothing -c made", "No process to start was specified.")]
      [InlineData("-d -w nothing -s TOOL -c made -t", "The following error occurred: Index was outside the bounds of the array.")]
      public void ArgumentErrorsAreLoggedAndNothingStarts(string args, string error)
      {
         string log = Run(args.Replace("TOOL", this.Tool));

         Assert.Contains(error, log);
         Assert.Equal(1, this.exitCode);
         Assert.False(ToolRan());
      }
   }
}
