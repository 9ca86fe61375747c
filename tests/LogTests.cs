/*
 * Exercises the static Log end to end: each test calls an Init variant with a fresh folder name,
 * writes entries, then reads the log file back to check level tags, file naming, error counters,
 * console echo, delay and setup failure. The constructor resets the shared settings and counters
 * before every test, because all tests see the same static state. Tests that swap Console.Out or
 * PATH put them back in finally blocks so later tests run unchanged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using VetLogger;
using Xunit;

namespace VetLogger.Tests
{
    // Log is static: all its tests stay in this one class, so that they never run in parallel.
    public class LogTests
    {
        // The test host has no entry assembly, so the program name is the last folder of the
        // base directory, the test project's output folder.
        private const string Program = "net48";

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test and clears
        /// what the previous one changed, such as the 300 ms WaitTime or a raised error count.
        /// </summary>
        public LogTests()
        {
            Log.IsDebug = false;
            Log.WriteToConsole = false;
            Log.WaitTime = -1;
            Log.ResetErr();
        }

        private static string FreshName()
        {
            // The "N" format gives 32 hex digits without hyphens, so each test writes to its own
            // log folder.
            return "VetLoggerTest" + Guid.NewGuid().ToString("N");
        }

        private static string ReadLog()
        {
            // FileShare.ReadWrite lets the read succeed even while the file is still open for
            // writing elsewhere.
            using (var stream = new FileStream(Log.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void Init_NamesTheLogAfterTheProgramAndWritesEntries()
        {
            string name = FreshName();
            Log.Init(name, 7);
            // Program name plus id 7 gives "net487", so both the log and mutex names carry the id.
            Assert.EndsWith(Path.Combine("SelvaRel", name), Log.LogDirectory);
            Assert.Equal(Program + "7.log", Log.LogName);
            Assert.Equal(Program + "7.mutex", Log.MutexName);
            Assert.Equal(Path.Combine(Log.LogDirectory, Log.LogName), Log.LogPath);
            Log.Trace("first entry");
            // Trace entries appear tagged "INFO " with a trailing space.
            Assert.Contains("INFO  first entry", ReadLog());

            // A third argument replaces "SelvaRel" as the parent folder, and a null id leaves the
            // names unnumbered.
            Log.InitLog(name, null, "OtherCompany");
            Assert.EndsWith(Path.Combine("OtherCompany", name), Log.LogDirectory);
            Assert.Equal(Program + ".log", Log.LogName);
            Log.Trace("second entry");
            Assert.Contains("INFO  second entry", ReadLog());
        }

        [Fact]
        public void InitWithDate_StartsADatedLogAndKeepsTheMutexNameUndated()
        {
            Log.InitWithDate(FreshName(), 3);
            // The dated name adds an underscore, eight digits, a hyphen and six digits after the
            // id, while the mutex name below stays "net483".
            Assert.Matches("^" + Program + @"3_\d{8}-\d{6}\.log$", Log.LogName);
            Assert.Equal(Program + "3.mutex", Log.MutexName);
            Log.Trace("dated entry");
            Assert.Contains("dated entry", ReadLog());
        }

        [Fact]
        public void Debug_WritesOnlyWhileIsDebug()
        {
            Log.Init(FreshName());
            Log.Debug("hidden entry");
            Log.IsDebug = true;
            Log.Debug("shown entry");
            string log = ReadLog();
            Assert.DoesNotContain("hidden entry", log);
            Assert.Contains("DEBUG shown entry", log);
        }

        [Fact]
        public void Info_WithExceptionInItsText_IsLoggedAsAnError()
        {
            Log.Init(FreshName());
            Log.Info("plain entry");
            Assert.Equal(0, Log.ErrLogCount);
            // Any Info text containing "Exception" is tagged ERROR and counted in ErrLogCount.
            Log.Info("NullReferenceException in step 2");
            Assert.Equal(1, Log.ErrLogCount);
            // The logged text holds both the outer and the inner exception with their type names.
            Log.Error(new InvalidOperationException("outer fault", new ArgumentException("inner fault")));
            Assert.Equal(2, Log.ErrLogCount);
            string log = ReadLog();
            Assert.Contains("INFO  plain entry", log);
            Assert.Contains("ERROR NullReferenceException in step 2", log);
            Assert.Contains("ERROR System.InvalidOperationException: outer fault", log);
            Assert.Contains("System.ArgumentException: inner fault", log);
        }

        [Fact]
        public void Counters_AreWrittenByWriteErrStatsAndClearedByResetErr()
        {
            Log.Init(FreshName());
            Assert.False(Log.HasErr);
            // Setting ErrMsgCount alone is enough to make HasErr true.
            Log.ErrMsgCount = 2;
            Assert.True(Log.HasErr);
            Log.Error("counted error");
            Log.WriteErrStats();
            // The stats line is tagged DEBUG yet appears even though the constructor set IsDebug
            // to false.
            Assert.Contains("DEBUG => Msg: 2 / Log: 1", ReadLog());
            Log.ResetErr();
            Assert.False(Log.HasErr);
            Log.Error("logged error");
            Assert.True(Log.HasErr);
        }

        [Fact]
        public void WriteToConsole_EchoesEntriesAndWaitTimeDelaysThem()
        {
            Log.Init(FreshName());
            var console = new StringWriter();
            TextWriter original = Console.Out;
            Console.SetOut(console);
            try
            {
                Log.Trace("quiet entry");
                Log.WriteToConsole = true;
                Log.Trace("echoed entry");
                Log.WaitTime = 300;
                var watch = Stopwatch.StartNew();
                Log.Trace("slow entry");
                // The bound is 250 rather than 300 to leave slack for timer granularity.
                Assert.True(watch.ElapsedMilliseconds >= 250, "took " + watch.ElapsedMilliseconds + " ms");
            }
            finally
            {
                Console.SetOut(original);
            }
            Assert.DoesNotContain("quiet entry", console.ToString());
            Assert.Contains("echoed entry", console.ToString());
        }

        [Fact]
        public void OpenLogFile_HandsTheLogPathToNotepad()
        {
            Log.Init(FreshName());
            string dir = Path.Combine(Path.GetTempPath(), FreshName());
            Directory.CreateDirectory(dir);
            string opened = Path.Combine(dir, "opened");
            string notepad = Path.Combine(dir, "notepad");
            // The script writes its first argument to a .tmp file and renames it, so the polling
            // loop never reads a half-written file.
            File.WriteAllText(notepad, "#!/bin/sh\nprintf '%s' \"$1\" > \"" + opened + ".tmp\" && mv \"" + opened + ".tmp\" \"" + opened + "\"\n");
            Process.Start("chmod", "+x \"" + notepad + "\"").WaitForExit();
            string originalPath = Environment.GetEnvironmentVariable("PATH");
            // Prepending the temp folder makes the launched "notepad" resolve to the script above.
            Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + originalPath);
            try
            {
                Log.OpenLogFile();
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", originalPath);
            }
            // Polls for up to 100 × 100 ms, about ten seconds, since the launched process finishes
            // on its own schedule.
            for (int i = 0; i < 100 && !File.Exists(opened); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(Log.LogPath, File.ReadAllText(opened));
        }

        [Fact]
        public void FailedSetup_WritesTheExceptionToTheTempFolderAndKeepsTheLog()
        {
            Log.Init(FreshName());
            string before = Log.LogPath;
            string tempLog = Path.Combine(Path.GetTempPath(), "VetLogger.log");
            // Deleting first ensures the assertion sees only what this failed setup writes.
            File.Delete(tempLog);
            // The null character makes the folder path invalid, so setup throws ArgumentException
            // and the earlier log path is kept.
            Log.InitLog(FreshName(), null, "Bad\0Company");
            Assert.Equal(before, Log.LogPath);
            Assert.Contains("ArgumentException", File.ReadAllText(tempLog));
        }
    }
}
