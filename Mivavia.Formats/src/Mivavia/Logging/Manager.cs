using System;
using System.Collections.Generic;

namespace Mivavia.Logging
{
    public enum LoggingLevel
    {
        debugVV,
        debugV,
        debug,
        info,
        warning,
        error
    }

    /// <summary>
    /// One shared logger. A line is written when its level reaches the level set for its group,
    /// or the default channel's level for a group that has none.
    /// </summary>
    public class Manager
    {
        public const string channelDefault = "default";
        public static Manager Instance { get; } = new Manager();
        private readonly Dictionary<string, LoggingLevel> levels = new Dictionary<string, LoggingLevel> { { channelDefault, LoggingLevel.info } };

        public void SetLogLevel(string channel, LoggingLevel level)
        {
            levels[channel] = level;
        }

        public void Debug3(string group, string data, bool prefix = true) => Write(LoggingLevel.debugVV, group, data, prefix);
        public void Debug2(string group, string data, bool prefix = true) => Write(LoggingLevel.debugV, group, data, prefix);
        public void Debug1(string group, string data, bool prefix = true) => Write(LoggingLevel.debug, group, data, prefix);
        public void Info(string group, string data, bool prefix = true) => Write(LoggingLevel.info, group, data, prefix);
        public void Warning(string group, string data, bool prefix = true) => Write(LoggingLevel.warning, group, data, prefix);
        public void Error(string group, string data, bool prefix = true) => Write(LoggingLevel.error, group, data, prefix);

        /// <summary>
        /// With prefix false only the data is written, without level and group.
        /// </summary>
        private void Write(LoggingLevel level, string group, string data, bool prefix)
        {
            if (level < (levels.TryGetValue(group, out LoggingLevel groupLevel) ? groupLevel : levels[channelDefault]))
            {
                return;
            }
            Console.WriteLine(prefix ? "[" + level + "] " + group + ": " + data : data);
        }
    }
}
