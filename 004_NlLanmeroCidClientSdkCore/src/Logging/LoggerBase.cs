/*
 * Base for file loggers: the constructor creates the log directory and fixes the file path from
 * the subclass's LogFileName. AppendMessage rolls the file once it passes 50,000,000 bytes, then
 * appends a line. Rolling shifts the numbered backups up by one, drops the oldest once 20 exist,
 * and renames the live file to suffix .0. File errors in rolling and in writing are caught, so a
 * failed roll or write is silently skipped.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Logging
{

    internal abstract class LoggerBase : IDisposable
    {
        private LogTarget _logTarget;

        private const int MaxRolledLogCount = 20;

        // log rolled/removed at 50MB
        private const int MaxLogSize = 50000000;

        protected const string DateTimeFormat = "o";
        private readonly InvocationService _invocationService;

        protected readonly string LogFilePrefix;

        internal LoggerBase(LogLevel logLevel, LogTarget logTarget, string logPath, InvocationService invocationService, string logfilePrefix)
        {
            LogLevel = logLevel;
            // The prefix must be set before LogFilePath, because LogFileName is read during
            // construction and FileLogger builds that name from the prefix. Set any later, the
            // prefix would still be null and the file name would lack it.
            LogFilePrefix = logfilePrefix;

            Directory.CreateDirectory(logPath);
            LogFilePath = Path.Combine(logPath, LogFileName);
            _logTarget = logTarget;
            _invocationService = invocationService;
        }

        protected InvocationService InvocationService => _invocationService;

        protected string LogFilePath { get; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public LogLevel LogLevel { get; }

        public void Dispose(bool disposing)
        {
            // Flush only sleeps 100 ms and runs whether or not disposing is true; the invocation
            // service is disposed only on the disposing path.
            Flush();
            if (disposing)
            {
                _invocationService?.Dispose();
            }
        }

        private static void Flush()
        {
            Thread.Sleep(100);
        }

        protected static void RollLogFile(string logFilePath)
        {
            try
            {
                var fileInfo = new FileInfo(logFilePath);
                // A missing file makes FileInfo.Length throw FileNotFoundException, which the
                // catch absorbs, so the first write simply creates the file.
                if (fileInfo.Length <= MaxLogSize) return;

                var logFolder = Path.GetDirectoryName(logFilePath);
                var searchMask = Path.GetFileNameWithoutExtension(logFilePath) + "*" + Path.GetExtension(logFilePath);
                var backupLogFileName = Path.Combine(logFolder, Path.GetFileNameWithoutExtension(logFilePath));

                var backUps = Directory.GetFiles(logFolder, searchMask, SearchOption.TopDirectoryOnly);
                if (!backUps.Any()) return;

                // Only names two or three characters longer than the live file count as
                // backups, such as "x.0.log" or "x.10.log" against "x.log", which covers the
                // numbers up to 19 that are kept.
                var extendedBackups = backUps.Where(
                    (fileName) =>
                        fileName.Length == logFilePath.Length + 2 || fileName.Length == logFilePath.Length + 3).ToArray();

                // Sorting is by length, then ordinal by name, so ".2" comes before ".10" and so on.
                Array.Sort(extendedBackups, (a, b) => a.Length != b.Length ? a.Length - b.Length : string.CompareOrdinal(a, b));

                if (extendedBackups.Length >= MaxRolledLogCount)
                {
                    // With 20 backups .0 through .19, the sorted array ends at .19, which is
                    // deleted so that the shift tops out at .19 again.
                    File.Delete(extendedBackups[MaxRolledLogCount - 1]);
                    var extendedBackUpsList = extendedBackups.ToList();
                    extendedBackUpsList.RemoveAt(MaxRolledLogCount - 1);
                    extendedBackups = extendedBackUpsList.ToArray();
                }

                // Renames run from the highest number down, so .18 becomes .19 before .17 becomes
                // .18 and no target still exists. For gapless backups .0 to .n, index i-1 gets
                // number i, so each backup moves up by one.
                for (var i = extendedBackups.Length; i > 0; i--)
                    File.Move(extendedBackups[i - 1], backupLogFileName + "." + i + Path.GetExtension(logFilePath));

                var newName = backupLogFileName + ".0" + Path.GetExtension(logFilePath);
                File.Move(logFilePath, newName);
            }
            catch (Exception)
            {
            }
        }

        protected void AppendMessage(string message)
        {
            RollLogFile(LogFilePath);
            try
            {
                File.AppendAllText(LogFilePath, message + System.Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
            }
        }

        public abstract string LogFileName { get; }
    }
}
