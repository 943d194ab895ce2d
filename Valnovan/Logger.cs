/*
 * Writes timestamped lines to one log file, adding one line per call. A line is dropped when its
 * level is above the level the logger was created with.
 */
using System;
using System.IO;

namespace ValnovanUtil
{
    public class Logger : IValnovanLogger
    {
        public enum TargetDirectoryType
        {
            FOR_USER
        }

        private readonly string _path;
        private readonly LogLevel _level;

        private Logger(string path, LogLevel level)
        {
            _path = path;
            _level = level;
        }

        /// <summary>
        /// FOR_USER with no directory logs to a folder under the user's local application data.
        /// </summary>
        public static IValnovanLogger Create(TargetDirectoryType target, string directory, string fileName, LogLevel level)
        {
            directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valnovan");
            // CreateDirectory does nothing when the folder already exists, so repeated Create
            // calls with the same directory succeed.
            Directory.CreateDirectory(directory);
            return new Logger(Path.Combine(directory, fileName), level);
        }

        public void WriteLine(string text, LogLevel level)
        {
            // Lower values are more severe. With _level INFO (5), a WARNING (4) line is written
            // and a DEBUG (6) line is dropped.
            if (level <= _level)
            {
                // Each call opens the file, appends to it and closes it, creating it if absent, so
                // no handle is held between lines.
                File.AppendAllText(_path, string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, level, text, Environment.NewLine));
            }
        }

        public void AppendDebugLine(string text)
        {
            WriteLine(text, LogLevel.DEBUG);
        }
    }
}
