/*
 * Wraps log4net behind one process-wide Logger. LoadConfig builds a named repository with a
 * size-rolled UTF-8 file appender and a debug-output appender, reads the threshold from the
 * current user's registry and hooks unhandled exceptions. Each Debug, Info, Warn, Error and Fatal
 * overload checks whether its level is enabled, formats the caller's text with its arguments and
 * writes one line of the form class::method:message; the exception overloads add type, message and
 * stack trace, and the same for one level of inner exception. LoadConfig must run before any
 * logging call, because it is the only place that sets the ILog they use.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Repository;
using Microsoft.Win32;

namespace Com.Evritra.Fox.Common
{
    public class Logger
    {
        /// <summary>
        /// Guards only the creation of the singleton.
        /// </summary>
        private static object _slock = new object();
        private string _logPath;
        private ILoggerRepository _loggerRepository;
        private static Logger _sInstance;

        /// <summary>
        /// Class "Net", method "Send" and message "sent 12 bytes" give "Net::Send:sent 12 bytes"; a
        /// tag-only overload gives "Net:::sent 12 bytes".
        /// </summary>
        private static string messageFormat = "{0}::{1}:{2}";
        /// <summary>
        /// Adds the exception's type, message and stack trace on tab-indented lines after the
        /// message.
        /// </summary>
        private static string messageFormatWithExceptinCallStack = "{0}::{1}:\r\n{2}\r\n\tException:\t{3}\r\n\tMessage:\t{4}\r\n\tCallStack:\r\n\t{5}";
        /// <summary>
        /// Extends the previous format with the type, message and stack trace of the direct inner
        /// exception; deeper inner exceptions are not written.
        /// </summary>
        private static string messageFormatWithInnerExceptinCallStack = "{0}::{1}:\r\n{2}\r\n\tException:\t{3}\r\n\tMessage:\t{4}\r\n\tCallStack:\r\n\t{5}\r\n\tInner Ex:\t{6}\r\n\tMessage:\t{7}\r\n\tCallStack:\r\n\t{8}";

        /// <summary>
        /// Null until LoadConfig runs, and every log method dereferences it.
        /// </summary>
        private ILog _log;
        /// <summary>
        /// Starts true, and nothing in this class changes it.
        /// </summary>
        private Boolean _isConsoleOutput = true;

        /// <summary>
        /// Double-checked locking: the outer test skips the lock once the instance exists, and the
        /// inner test stops two threads that both saw null from each creating an instance.
        /// </summary>
        public static Logger Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_slock)
                    {
                        if (_sInstance == null)
                            _sInstance = new Logger();
                    }
                }
                return _sInstance;
            }
        }

        /// <summary>
        /// Private, so Instance is the only way to obtain a Logger.
        /// </summary>
        private Logger() {}

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, Flags = System.Security.Permissions.SecurityPermissionFlag.ControlAppDomain)]
        public void LoadConfig(string logFile, string logRepository)
        {
            // Without a file name, log4net's basic configuration (console output) and the default
            // logger are used. The repository, the registry level and the unhandled-exception hook
            // are then skipped, so _loggerRepository stays null.
            if (logFile == null)
            {
                BasicConfigurator.Configure();
                _log = LogManager.GetLogger("Log4net.Default");
                return;
            }

            DebugAppender debugApp = new DebugAppender()
            {
                Layout = new log4net.Layout.PatternLayout("%date [%thread] %-5level %logger - %message%newline")
            };
            // Appenders must be activated after their properties are set and before they are
            // attached.
            debugApp.ActivateOptions();

            var rollingFileAppender = new log4net.Appender.RollingFileAppender();
            // Each load starts the file afresh; at 5 MB it rolls, keeping at most 3 older files,
            // so the log uses about 20 MB at most.
            rollingFileAppender.AppendToFile = false;
            rollingFileAppender.MaximumFileSize = "5MB";
            rollingFileAppender.Encoding = Encoding.UTF8;
            rollingFileAppender.MaxSizeRollBackups = 3;
            rollingFileAppender.RollingStyle = RollingFileAppender.RollingMode.Size;

            // The file lands in the per-user folder from GetTempPath, for example
            // LocalApplicationData\Evritra\Fox\log\<logFile>.
            _logPath = Utility.GetTempPath("log");
            rollingFileAppender.File = Path.Combine(_logPath, logFile);
            rollingFileAppender.Layout = new log4net.Layout.PatternLayout("%date [%thread] %-5level - %message%newline");
            // Flushes after every event, so lines written before a crash are already on disk, at
            // the cost of one write per message.
            rollingFileAppender.ImmediateFlush = true;
            rollingFileAppender.ActivateOptions();

            // log4net rejects a second repository with the same name, so LoadConfig can succeed
            // only once per repository name.
            var hierarchy = LogManager.CreateRepository(logRepository);

            // Without the registry key the level stays INFO.
            LogLevel logLevel = LogLevel.INFO;
            RegistryKey regKey = Registry.CurrentUser.OpenSubKey(@"Software\Evritra\Fox", true);
            if (regKey != null)
            {
                // The value is named after the repository and must be a DWORD, because the cast
                // unboxes it as an int; a string value throws. A missing value yields NOUSE, which
                // falls back to INFO. A number that matches no level reaches the default case
                // below and turns logging off.
                logLevel = (LogLevel)regKey.GetValue(logRepository, (int)LogLevel.NOUSE);
                if (logLevel == LogLevel.NOUSE)
                {
                    logLevel = LogLevel.INFO;
                }
                regKey.Close();
            }

            // The threshold is set before the appenders are attached, so no event below it reaches
            // them.
            SetRepositoryThreshold(hierarchy, logLevel);
            BasicConfigurator.Configure(hierarchy, rollingFileAppender, debugApp);
            // The logger comes from the named repository, so that repository's threshold and
            // appenders apply, not the default repository's.
            _log = LogManager.GetLogger(logRepository, "Logger");
            _loggerRepository = hierarchy;

            // Crashes that reach the AppDomain are written at Fatal through
            // UnhandledExceptionHandler.
            System.AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);
        }

        /// <summary>
        /// Changes the threshold at run time. It needs an earlier LoadConfig call with a file name,
        /// since only that path sets _loggerRepository.
        /// </summary>
        public void SetLogLevel(LogLevel level)
        {
            this.SetRepositoryThreshold(this._loggerRepository, level);
        }

        private void SetRepositoryThreshold(ILoggerRepository repository, LogLevel logLevel)
        {
            // Maps the LogLevel values one to one onto log4net levels; the repository discards
            // events below the chosen threshold.
            switch (logLevel)
            {
                case LogLevel.DEBUG:
                    repository.Threshold = Level.Debug;
                    break;
                case LogLevel.ERROR:
                    repository.Threshold = Level.Error;
                    break;
                case LogLevel.FATAL:
                    repository.Threshold = Level.Fatal;
                    break;
                case LogLevel.WARN:
                    repository.Threshold = Level.Warn;
                    break;
                case LogLevel.INFO:
                    repository.Threshold = Level.Info;
                    break;
                case LogLevel.OFF:
                    repository.Threshold = Level.Off;
                    break;
                default:
                    repository.Threshold = Level.Off;
                    break;
            }
        }

        public void Warn(string logTag, string message, params object[] args)
        {
            this.Warn(logTag, string.Empty, message, args);
        }

        /// <summary>
        /// The message is formatted first and then inserted as an argument of messageFormat, so
        /// braces left in it are not parsed a second time; the Info, Error, Debug and Fatal
        /// overloads work the same way.
        /// </summary>
        public void Warn(string className, string methodName, string message, params object[] args)
        {
            if (_log.IsWarnEnabled)
            {                
                _log.WarnFormat(messageFormat, className, methodName, FormatMessage(message, args));
                DebugConsoleOutput("Warn", string.Format(messageFormat, className, methodName, FormatMessage(message, args)));
            }
        }

        /// <summary>
        /// exception must not be null, because its InnerException is read before anything is
        /// written; only the direct inner exception is included.
        /// </summary>
        public void Warn(string className, string methodName, Exception exception, string message, params object[] args)
        {
            if (_log.IsWarnEnabled)
            {
                if (exception.InnerException == null)
                {
                    _log.WarnFormat(messageFormatWithExceptinCallStack, className, methodName, FormatMessage(message, args), exception.GetType(), exception.Message, exception.StackTrace);
                    DebugConsoleOutput("Warn", string.Format(messageFormatWithExceptinCallStack, className, methodName, FormatMessage(message, args), exception.GetType(), exception.Message, exception.StackTrace));
                }
                else
                {
                    _log.WarnFormat(messageFormatWithInnerExceptinCallStack, className, methodName, FormatMessage(message, args), exception.GetType(), exception.Message, exception.StackTrace, exception.InnerException.GetType(), exception.InnerException.Message, exception.InnerException.StackTrace);
                    DebugConsoleOutput("Warn", string.Format(messageFormatWithInnerExceptinCallStack, className, methodName, FormatMessage(message, args), exception.GetType(), exception.Message, exception.StackTrace, exception.InnerException.GetType(), exception.InnerException.Message, exception.InnerException.StackTrace));
                }
            }
        }

        public void Fatal(string logTag, string message, params object[] args)
        {
            this.Fatal(logTag, string.Empty, message, args);
        }

        public void Fatal(string className, string methodName, string message, params object[] args)
        {
            if (_log.IsFatalEnabled)
            {
                _log.FatalFormat(messageFormat, className, methodName, FormatMessage(message, args));
                DebugConsoleOutput("Fatal", string.Format(messageFormat, className, methodName, FormatMessage(message, args)));
            }
        }

        public void Fatal(string className, string methodName, Exception exception, string message, params object[] args)
        {
            if (_log.IsFatalEnabled)
            {
                if (exception.InnerException == null)
                {
                    _log.FatalFormat(messageFormatWithExceptinCallStack, className, methodName, FormatMessage(message, args), exception.GetType(), exception.Message, exception.StackTrace);
                    DebugConsoleOutput("Fatal", string.Format(messageFormatWithExceptinCallStack, className, methodName, FormatMessage(message, args), exception.GetType(), exception.Message, exception.StackTrace));
                }
                else
                {
                    _log.FatalFormat(messageFormatWithInnerExceptinCallStack, className, methodName, FormatMessage(message, args), exception.GetType(), exception.Message, exception.StackTrace, exception.InnerException.GetType(), exception.InnerException.Message, exception.InnerException.StackTrace);
                    DebugConsoleOutput("Fatal", string.Format(messageFormatWithInnerExceptinCallStack, className, methodName, FormatMessage(message, args), exception.GetType(), exception.Message, exception.StackTrace, exception.InnerException.GetType(), exception.InnerException.Message, exception.InnerException.StackTrace));
                }
            }
        }

        public void Fatal(string logTag, Exception exception, string message, params object[] args)
        {
            this.Fatal(logTag, string.Empty, exception, message, args);
        }

        /// <summary>
        /// Info events pass the default INFO threshold; Debug events need DEBUG, set either in the
        /// registry or through SetLogLevel.
        /// </summary>
        public void Info(string className, string methodName, string message, params object[] args)
        {
            if (_log.IsInfoEnabled)
            {
                _log.InfoFormat(messageFormat, className, methodName, FormatMessage(message, args));
                DebugConsoleOutput("Info", string.Format(messageFormat, className, methodName, FormatMessage(message, args)));
            }
        }

        public void Info(string logTag, string message, params object[] args)
        {
            this.Info(logTag, string.Empty, message, args);
        }

        public void Error(string className, string methodName, string message, params object[] args)
        {
            if (_log.IsErrorEnabled)
            {
                _log.ErrorFormat(messageFormat, className, methodName, FormatMessage(message, args));
                DebugConsoleOutput("Error", string.Format(messageFormat, className, methodName, FormatMessage(message, args)));
            }
        }

        public void Error(string logTag, string message, params object[] args)
        {
            this.Error(logTag, string.Empty, message, args);
        }

        /// <summary>
        /// Same layout as the Warn exception overload; the tag-only variant below passes an empty
        /// method name.
        /// </summary>
        public void Error(string className, string methodName, Exception exception, string message, params object[] args)
        {
            if (_log.IsErrorEnabled)
            {
                if (exception.InnerException == null)
                {
                    _log.ErrorFormat(messageFormatWithExceptinCallStack, className, methodName, FormatMessage(message, args), exception.GetType(), exception.Message, exception.StackTrace);
                    DebugConsoleOutput("Error", string.Format(messageFormatWithExceptinCallStack, className, methodName, FormatMessage(message, args), exception.GetType(), exception.Message, exception.StackTrace));
                }
                else
                {
                    _log.ErrorFormat(messageFormatWithInnerExceptinCallStack, className, methodName, FormatMessage(message, args), exception.GetType(), exception.Message, exception.StackTrace, exception.InnerException.GetType(), exception.InnerException.Message, exception.InnerException.StackTrace);
                    DebugConsoleOutput("Error", string.Format(messageFormatWithInnerExceptinCallStack, className, methodName, FormatMessage(message, args), exception.GetType(), exception.Message, exception.StackTrace, exception.InnerException.GetType(), exception.InnerException.Message, exception.InnerException.StackTrace));
                }
            }
        }

        public void Error(string logTag, Exception exception, string message, params object[] args)
        {
            this.Error(logTag, string.Empty, exception, message, args);
        }

        public void Debug(string className, string methodName, string message, params object[] args)
        {
            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat(messageFormat, className, methodName, FormatMessage(message, args));
                DebugConsoleOutput("Debug", string.Format(messageFormat, className, methodName, FormatMessage(message, args)));
            }
        }

        public void Debug(string logTag, string message, params object[] args)
        {
            this.Debug(logTag, string.Empty, message, args);
        }

        public void Debug(string className, string methodName, Exception exception, string message, params object[] args)
        {
            if (_log.IsDebugEnabled)
            {
                if (exception.InnerException == null)
                {
                    _log.DebugFormat(messageFormatWithExceptinCallStack, className, methodName, FormatMessage(message, args), exception.GetType(), exception.Message, exception.StackTrace);
                    DebugConsoleOutput("Debug", string.Format(messageFormatWithExceptinCallStack, className, methodName, FormatMessage(message, args), exception.GetType(), exception.Message, exception.StackTrace));
                }
                else
                {
                    _log.DebugFormat(messageFormatWithInnerExceptinCallStack, className, methodName, FormatMessage(message, args), exception.GetType(), exception.Message, exception.StackTrace, exception.InnerException.GetType(), exception.InnerException.Message, exception.InnerException.StackTrace);
                    DebugConsoleOutput("Debug", string.Format(messageFormatWithInnerExceptinCallStack, className, methodName, FormatMessage(message, args), exception.GetType(), exception.Message, exception.StackTrace, exception.InnerException.GetType(), exception.InnerException.Message, exception.InnerException.StackTrace));
                }
            }
        }

        public void Debug(string logTag, Exception exception, string message, params object[] args)
        {
            this.Debug(logTag, string.Empty, exception, message, args);
        }

        /// <summary>
        /// Writes target's ToString followed by one tab-indented name:value line for each public
        /// readable instance property, but only when Debug is enabled and target is not null. A
        /// property whose getter throws gets a failure note instead, so one bad property does not
        /// drop the rest; the outer catch covers a failure of the reflection lookup itself.
        /// </summary>
        public void DumpObject(string className, string methodName, Object target)
        {
            if (_log.IsDebugEnabled && target != null)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0}:{1}", "DumpObject", target.ToString());
                try
                {
                    PropertyInfo[] props = target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
                    // An empty argument list reads ordinary properties; indexers need index
                    // arguments, so reading them throws and they land in the inner catch.
                    object[] args = new object[0];
                    foreach (PropertyInfo prop in props)
                    {
                        if (prop.CanRead)
                        {
                            try
                            {
                                sb.AppendFormat("\r\n\t{0}:{1}", prop.Name, prop.GetValue(target, args));
                            }
                            catch
                            {
                                sb.AppendFormat("\r\n\t{0}:{1}", prop.Name, "Faied to get property value");
                            }
                        }
                    }
                }
                catch
                {
                    sb.Append("\r\n\tFailed to dump object");
                }

                // Unlike the level methods, this writes only to log4net, without a
                // DebugConsoleOutput call.
                _log.DebugFormat(messageFormat, className, methodName, sb.ToString());
            }
        }

        /// <summary>
        /// Conditional("DEBUG") removes calls to these overloads, including evaluation of their
        /// arguments, from any caller compiled without the DEBUG symbol.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public void Assert(bool condition)
        {
            if (_log.IsDebugEnabled)
            {
            }
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public void Assert(bool condition, string message)
        {
            if (_log.IsDebugEnabled)
            {
            }
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public void Assert(bool condition, string message, string detailMessage)
        {
            if (_log.IsDebugEnabled)
            {
            }
        }

        /// <summary>
        /// With no arguments the message is returned untouched, so braces in it stay literal. With
        /// arguments, a format error such as "{1}" with a single argument falls back to the
        /// unformatted message rather than throwing.
        /// </summary>
        private String FormatMessage(String message, params Object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return message;
            }

            try
            {
                return string.Format(message, args);
            }
            catch
            {
                return message;
            }
        }

        /// <summary>
        /// Logs the crash at Fatal through _sInstance; ExceptionObject has to be an Exception for
        /// the cast to succeed.
        /// </summary>
        private void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            _sInstance.Fatal("App", "UnhandledExceptionHandler", e, "Applicaton crash!!!");
        }

        /// <summary>
        /// Builds a line with the local time to the millisecond, the managed thread id and the
        /// level, gated by _isConsoleOutput.
        /// </summary>
        private void DebugConsoleOutput(string level, string msg)
        {
            if (!_isConsoleOutput)
                return;

            string message = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} - {3}", DateTime.Now, System.Threading.Thread.CurrentThread.ManagedThreadId, level, msg);
        }
    }
}
