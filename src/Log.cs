/*
 * A static wrapper around log4net. The static constructor sets up the log before it fetches the
 * logger: it picks a log directory and a file name, stores the full path in the global context
 * property "LogPath", and then loads logging.config from the program's directory. Each write
 * method passes text to that logger, may pause, and may also print it to the console. The two
 * Error overloads increase a shared error counter, which callers check through HasErr and clear
 * with ResetErr. A later Init call works out the directory, file name and mutex name again and
 * reconfigures log4net.
 */
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;

namespace VetLogger
{
    public static class Log
    {
        private static readonly ILog Logger;
        private static bool isRcMode = false;
        private static bool isDebug = false;
        private static bool isTest = false;
        private static int waitTime = -1;

        private static string path;
        private static string logName;
        private static string mutexName;

        public static int ErrMsgCount { get; set; }
        /// <summary>
        /// Both Error overloads increase this counter, and Info does too when it forwards to Error.
        /// </summary>
        public static int ErrLogCount { get; set; }

        public static bool HasErr
        {
            get
            {
                return ErrMsgCount > 0 || ErrLogCount > 0;
            }
        }

        public static void ResetErr()
        {
            ErrMsgCount = 0;
            ErrLogCount = 0;
        }

        public static bool WriteToConsole { get; set; } = false;

        /// <summary>
        /// Init runs first, so the "LogPath" property exists before the configuration is loaded.
        /// The defaults are the name "Vetera" and the company "SelvaRel".
        /// </summary>
        static Log()
        {
            Init("Vetera");
            // Initialize the logger
            Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }

        public static void Init(string veteraName, int? progId = null)
        {
            InitLog(veteraName, progId);
        }

        public static void InitWithDate(string veteraName, int? progId = null)
        {
            InitLogWithDate(veteraName, progId);
        }

        public static string LogDirectory { get; set; }
        public static string LocalDirectory { get; set; }
        public static string CommonDirectory { get; set; }

        /// <summary>
        /// Builds dir, then company, then veteraName. For example, "C:\Data" with "SelvaRel" and
        /// "Vetera" gives "C:\Data\SelvaRel\Vetera".
        /// </summary>
        public static string GetVeteraDir(string dir, string veteraName, string company)
        {
            return Path.Combine(
                Path.Combine(dir, company),
                veteraName);
        }

        public static void InitLog(string veteraName, int? progId = null, string company = "SelvaRel")
        {
            InitLogIntern(veteraName, progId, company, false);
        }

        public static void InitLogWithDate(string veteraName, int? progId = null, string company = "SelvaRel")
        {
            InitLogIntern(veteraName, progId, company, true);
        }

        /// <summary>
        /// Any exception stops setup at that point. Its text overwrites VetLogger.log in the temp
        /// folder, and static fields not yet assigned keep their earlier values.
        /// </summary>
        private static void InitLogIntern(string veteraName, int? progId, string company, bool logNameWithDate)
        {
            try
            {
                bool isSystem = WindowsIdentity.GetCurrent().IsSystem;

                var localAppD = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var commonAppD = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (Directory.Exists(localAppD))
                {
                    LocalDirectory = GetVeteraDir(localAppD, veteraName, company);
                }
                else
                {
                    LocalDirectory = string.Empty;
                }

                if (Directory.Exists(commonAppD))
                {
                    CommonDirectory = GetVeteraDir(commonAppD, veteraName, company);                    
                }
                else
                {
                    CommonDirectory = string.Empty;
                }              

                // Get the location of the entry assembly
                var entryAssembly = Assembly.GetEntryAssembly();

                string programPath;
                string programDirectory;
                if (entryAssembly != null)
                {
                    programPath = entryAssembly.Location;
                    programDirectory = Path.GetDirectoryName(programPath);
                }                    
                else
                {
                    // Without an entry assembly, the base directory is used with its trailing
                    // separator removed. The file-name step then takes the last folder name:
                    // "C:\App\bin\" gives the basic name "bin".
                    programPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                    programDirectory = AppDomain.CurrentDomain.BaseDirectory;
                }               

                // A process running as the SYSTEM account logs to the common application-data
                // folder. Any other account uses local application data, or a "log" folder beside
                // the program if local application data does not exist.
                if(isSystem)
                {
                    LogDirectory = CommonDirectory;
                }
                else
                {
                    if(String.IsNullOrEmpty(LocalDirectory))
                    {
                        LogDirectory = Path.Combine(programDirectory, "log");
                    }
                    else
                    {
                        LogDirectory = LocalDirectory;
                    }
                }

                // Ensure the directory exists
                if (!Directory.Exists(LogDirectory))
                {
                    Directory.CreateDirectory(LogDirectory);
                }

                // create logname
                string suffix = string.Empty;
                if (progId != null)
                {
                    suffix = progId.ToString();
                }

                // For example, "C:\Tools\Sync.exe" with progId 3 gives "Sync3.log". With the date
                // option it gives "Sync3_yyyyMMdd-HHmmss.log", so each call gets a new file at
                // one-second resolution.
                string basicName = Path.GetFileNameWithoutExtension(programPath) + suffix;
                if (logNameWithDate)
                {
                    logName = basicName + "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log";
                }
                else
                {
                    logName = basicName + ".log";
                }

                // The mutex name never includes the date. Runs of the same program with the same
                // progId therefore share it, even when their log files differ.
                mutexName = basicName + ".mutex";


                path = Path.Combine(LogDirectory, logName);

                // Set the log path in the context
                log4net.GlobalContext.Properties["LogPath"] = path;

                // Path to the configuration file
                var configFilePath = Path.Combine(programDirectory, "logging.config");

                // Configure log4net
                log4net.Config.XmlConfigurator.Configure(new FileInfo(configFilePath));
            }
            catch (Exception ex) 
            {
                var tempFile = Path.Combine(Path.GetTempPath(), "VetLogger.log");
                File.WriteAllText(tempFile, ex.ToString());
            }
        }

        public static bool IsRcMode
        {
            get { return isRcMode; }
            set { isRcMode = value; }
        }

        public static bool IsDebug
        {
            get { return isDebug; }
            set { isDebug = value; }
        }

        public static bool IsTest
        {
            get { return isTest; }
            set { isTest = value; }
        }

        /// <summary>
        /// The default of -1 means no pause. A positive value is the number of milliseconds
        /// WriteConsole sleeps before each write.
        /// </summary>
        public static int WaitTime
        {
            get { return waitTime; }
            set { waitTime = value; }
        }

        public static void WriteErrStats()
        {
            string stats = String.Format("=> Msg: {0} / Log: {1}", ErrMsgCount, ErrLogCount);
            Logger.Debug(stats);
            WriteConsole(stats);
        }

        /// <summary>
        /// Does nothing unless IsDebug is set.
        /// </summary>
        public static void Debug(string text)
        {
            if (isDebug)
            {
                Logger.Debug(text);
                WriteConsole(text);
            }
        }

        /// <summary>
        /// Writes at Info level without the "Exception" check that Info applies.
        /// </summary>
        public static void Trace(string text)
        {
            Logger.Info(text);
            WriteConsole(text);
        }

        /// <summary>
        /// The check is case-sensitive. Text containing "Exception" is logged as an error and
        /// counted in ErrLogCount.
        /// </summary>
        public static void Info(string text)
        {
            if(text.Contains("Exception"))
            {
                Error(text);
            }
            else
            {
                Logger.Info(text);
                WriteConsole(text);
            }            
        }

        /// <summary>
        /// If log4net throws, the counter is not increased. The failure is written to a new,
        /// uniquely named temp file.
        /// </summary>
        public static void Error(string text)
        {
            try
            {
                // log4net error call
                Logger.Error(text);
                ErrLogCount++;
                WriteConsole(text);
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.GetTempFileName(), ex.ToString());
            }
        }

        /// <summary>
        /// Appends the inner exception after a newline. Unlike the string overload, this one has no
        /// try/catch, so a log4net failure reaches the caller.
        /// </summary>
        public static void Error(Exception ex)
        {
            // log4net error call
            string text = ex.ToString();
            if(ex.InnerException != null)
            {
                text = (text + "\n" + ex.InnerException.ToString()).Trim();
            }
            Logger.Error(text);
            ErrLogCount++;
            WriteConsole(text);
        }

        /// <summary>
        /// The sleep happens even when console output is off, so WaitTime slows every logging call
        /// that goes through here.
        /// </summary>
        private static void WriteConsole(string text)
        {
            if(waitTime > 0)
            {
                System.Threading.Thread.Sleep(waitTime);
            }
            if (WriteToConsole)
            {
                Console.WriteLine(text);
            }
            
        }

        public static void OpenLogFile()
        {
            // The path is quoted so that a directory containing spaces stays one argument to
            // Notepad.
            Process.Start("notepad", "\"" + path + "\"");
        }

        /// <summary>
        /// Holds the value from the last Init that reached the path assignment. It stays null if
        /// the very first setup failed before that step.
        /// </summary>
        public static string LogPath
        {
            get { return path; }
        }

        public static string LogName
        {
            get { return logName; }
        }

        public static string MutexName
        {
            get { return mutexName; }
        }
    }
}
