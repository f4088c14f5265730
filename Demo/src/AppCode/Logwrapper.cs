/*
 * Builds a named log4net logger in code rather than from configuration files. Setup pairs a
 * size-rolling file appender, placed under the Log folder of the application directory, with an
 * in-memory appender capped at a fixed count. It attaches both to the logger named logName, sets
 * that logger to Debug, marks the repository configured and returns the ILog.
 */
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System.IO;

namespace Demo.AppCode
{
    public class Logwrapper
    {
        public ILog Setup(string logFilePath, string logName, string maxFileSize = "10MB")
        {
            PatternLayout patternLayout = new PatternLayout();
            // Each line gives the date, the level padded to five characters, the message and the
            // calling method name (%M).
            patternLayout.ConversionPattern = "%date [%-5level] : %message [in %M] %newline";
            patternLayout.ActivateOptions();

            RollingFileAppender roller = new RollingFileAppender();
            roller.AppendToFile = true;
            roller.File = Path.Combine(Service.Program.APPDIR, "Log", logFilePath);
            roller.Layout = patternLayout;
            // Keeps up to ten numbered backups, rolling when the file reaches maxFileSize;
            // StaticLogFileName keeps writing to the base name.
            roller.MaxSizeRollBackups = 10;
            roller.MaximumFileSize = maxFileSize;
            roller.RollingStyle = RollingFileAppender.RollingMode.Size;
            roller.StaticLogFileName = true;
            roller.ActivateOptions();

            MemoryAppender memory = new RecentMemoryAppender();
            memory.ActivateOptions();

            ILog log = LogManager.GetLogger(logName);
            Logger logger = (Logger)log.Logger;
            logger.AddAppender(roller);
            logger.AddAppender(memory);

            // Debug lets debug-level messages and every higher level through.
            logger.Level = logger.Hierarchy.LevelMap["Debug"];
            logger.Repository.Configured = true;

            return log;
        }
    }

    //Keeps no more than the latest MaxEvents events in memory (cleared when full), so a long-running service doesn't grow without bound
    public class RecentMemoryAppender : MemoryAppender
    {
        const int MaxEvents = 1000;

        protected override void Append(log4net.Core.LoggingEvent loggingEvent)
        {
            // At 1000 stored events the list is emptied before the 1001st is added, so the count
            // cycles from 1 to 1000.
            if (m_eventsList.Count >= MaxEvents)
                Clear();
            base.Append(loggingEvent);
        }
    }
}
