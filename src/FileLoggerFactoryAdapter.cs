/*
 * A Common.Logging adapter that gives each named logger a FileLogger appending formatted lines to
 * a file next to the program. The logger named exactly "Audit" writes to the audit file and all
 * others write to the main log. File names come from the adapter properties logFile and auditFile,
 * default to server.log and audit.log, and are resolved against the application base directory.
 */
using System;
using System.IO;
using Common.Logging;
using Common.Logging.Configuration;
using Common.Logging.Simple;

namespace Server.Logging
{
    /// <summary>
    /// Журналы Common.Logging в файлах рядом с программой: логгер "Audit" пишет в файл auditFile,
    /// остальные - в logFile (параметры адаптера в App.config).
    /// </summary>
    public class FileLoggerFactoryAdapter : AbstractSimpleLoggerFactoryAdapter
    {
        private readonly string logFile;
        private readonly string auditFile;

        public FileLoggerFactoryAdapter(NameValueCollection properties)
            : base(properties)
        {
            // Path.Combine returns a rooted second path unchanged, so a full path in the
            // configuration bypasses the base directory.
            logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, properties["logFile"] ?? "server.log");
            auditFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, properties["auditFile"] ?? "audit.log");
        }

        protected override ILog CreateLogger(string name, LogLevel level, bool showLevel, bool showDateTime,
                                             bool showLogName, string dateTimeFormat)
        {
            // The name comparison is exact and case-sensitive, so a logger named "audit" writes to
            // the main log.
            return new FileLogger(name == "Audit" ? auditFile : logFile, name, level, showLevel, showDateTime, showLogName, dateTimeFormat);
        }

        private class FileLogger : AbstractSimpleLogger
        {
            private readonly string file;

            public FileLogger(string file, string name, LogLevel level, bool showLevel, bool showDateTime,
                              bool showLogName, string dateTimeFormat)
                : base(name, level, showLevel, showDateTime, showLogName, dateTimeFormat)
            {
                this.file = file;
            }

            protected override void WriteInternal(LogLevel level, object message, Exception exception)
            {
                var text = new System.Text.StringBuilder();
                FormatOutput(text, level, message, exception);
                // A single lock shared by every FileLogger serialises writes from all threads and
                // loggers to both files. Each message opens the file, appends to it and closes it
                // again.
                lock (typeof(FileLogger))
                    File.AppendAllText(file, text + Environment.NewLine);
            }
        }
    }
}
