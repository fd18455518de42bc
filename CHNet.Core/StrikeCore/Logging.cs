/*
 * Formats log lines and writes them to a list of registered sinks. Callers use Log's static
 * methods or a PrefixProxyLogger from GetNamedLogger. Each call builds a LogEntry holding the
 * caller's member, file and line from compiler attributes. Write then passes the entry, under one
 * lock, to every sink whose LevelFilter admits its level. A sink pairs a formatter, which renders
 * the entry into a pooled ZString builder, with a provider that outputs the finished line. The
 * sink list starts empty, so nothing is output until AddLogProvider is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Cysharp.Text;

namespace StrikeCore.Logging
{
    /// <summary>
    /// Lower numbers are more severe. A filter at Warning admits Exception, Error and Warning and
    /// drops Info and Debug.
    /// </summary>
    public enum LogLevel
    {
        Exception = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4
    }

    public static class LogLevelExtensions
    {
        /// <summary>
        /// Values outside the enum, such as (LogLevel)7, are printed as "Unknown".
        /// </summary>
        public static string AsOutputString(this LogLevel level) => level switch
        {
            LogLevel.Exception => "Exception",
            LogLevel.Error => "Error",
            LogLevel.Warning => "Warning",
            LogLevel.Info => "Info",
            LogLevel.Debug => "Debug",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Admits entries whose level is at most maxLogLevel. One filter may be shared by several
    /// providers; changing the field later affects all of them.
    /// </summary>
    public class LevelFilter
    {
        /// <summary>
        /// Read each time an entry is written, so a change applies to the next entry onward.
        /// </summary>
        public LogLevel maxLogLevel;

        public LevelFilter(LogLevel maxLogLevel)
        {
            this.maxLogLevel = maxLogLevel;
        }
    }

    /// <summary>
    /// Writes a deferred message into the builder.
    /// </summary>
    public delegate void LogTask(ref Utf16ValueStringBuilder stringBuilder);

    /// <summary>
    /// One log call. Either msg holds the text, or msg is null and Task writes the text.
    /// </summary>
    public struct LogEntry
    {
        public DateTime Time;
        public TimeSpan UtcOffset;
        public string Filename;
        public int LineNumber;
        public string Caller;
        public LogLevel Level;
        public string Tag;
        /// <summary>
        /// Takes precedence over Task. An empty string still counts as text, so Task is then
        /// ignored.
        /// </summary>
        public string msg;
        public LogTask Task;
    }

    public interface ILogFormatter
    {
        void FormatLog(ref Utf16ValueStringBuilder stringBuilder, LogEntry entry);
    }

    public interface ILogProvider
    {
        void WriteLine(ReadOnlySpan<char> line);
    }

    /// <summary>
    /// Plain line without colors: [time] [file:line:member] [Level] [Tag] message
    /// </summary>
    public class DefaultLogFormatter : ILogFormatter
    {
        /// <summary>
        /// Four-digit year, then two-digit month, day, hour, minute and second, three-digit
        /// milliseconds, a sign, and the offset as hh:mm.
        /// </summary>
        const string TimeFormat = "{0:0000}-{1:00}-{2:00}T{3:00}:{4:00}:{5:00}.{6:000}{7}{8:00}:{9:00}";

        public void FormatLog(ref Utf16ValueStringBuilder stringBuilder, LogEntry entry)
        {
            TimeSpan offset = entry.UtcOffset;
            // Both offset parts share a sign. For -5:30, Hours is -5 and Minutes is -30, giving
            // "-" and then "05:30" through Math.Abs. A zero offset gives "+".
            string sign = offset.Hours >= 0 && offset.Minutes >= 0 ? "+" : "-";

            stringBuilder.Append('[');
            stringBuilder.AppendFormat(TimeFormat, entry.Time.Year, entry.Time.Month, entry.Time.Day, entry.Time.Hour, entry.Time.Minute, entry.Time.Second, entry.Time.Millisecond, sign, Math.Abs(offset.Hours), Math.Abs(offset.Minutes));
            stringBuilder.AppendFormat("] [{0}:{1}:{2}] [{3}] ", entry.Filename, entry.LineNumber, entry.Caller, entry.Level.AsOutputString());

            // Entries from Log's own static methods carry a null tag, so they get no tag bracket.
            if (!string.IsNullOrEmpty(entry.Tag))
            {
                stringBuilder.AppendFormat("[{0}] ", entry.Tag);
            }

            if (entry.msg != null)
            {
                stringBuilder.Append(entry.msg);
            }
            else
            {
                // When both msg and Task are null, for example from LogException with a null
                // exception, the line ends after the header.
                entry.Task?.Invoke(ref stringBuilder);
            }
        }
    }

    public class DefaultLogProvider : ILogProvider
    {
        public void WriteLine(ReadOnlySpan<char> line)
        {
            Console.Out.WriteLine(line);
        }
    }

    /// <summary>
    /// Appends each line to a file and flushes it at once, so other readers see it immediately.
    /// </summary>
    public class FileLogProvider : ILogProvider
    {
        readonly StreamWriter writer;

        public FileLogProvider(string path)
        {
            // Append creates the file if it is missing and writes at its end. ReadWrite sharing
            // lets other processes open the file while it is held here.
            var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            writer = new StreamWriter(stream) { AutoFlush = true };
        }

        public void WriteLine(ReadOnlySpan<char> line)
        {
            writer.WriteLine(line);
        }
    }

    /// <summary>
    /// Terminal escape sequences. WrapColor appends the reset code after the text, so later output
    /// returns to the terminal's default color.
    /// </summary>
    public static class AnsiColorCodes
    {
        public const string White = "\u001b[37m";
        public const string Blue = "\u001b[34m";
        public const string Green = "\u001b[32m";
        public const string Yellow = "\u001b[33m";
        public const string Red = "\u001b[31m";
        public const string Cyan = "\u001b[36m";
        public const string Reset = "\u001b[0m";

        public static void WrapColor(ref Utf16ValueStringBuilder stringBuilder, string color, string text)
        {
            stringBuilder.Append(color);
            stringBuilder.Append(text);
            stringBuilder.Append(Reset);
        }
    }

    public static class Log
    {
        sealed record Sink(LevelFilter Filter, ILogFormatter Formatter, ILogProvider Provider);

        /// <summary>
        /// Guards the sink list and serialises every write, so registration never changes the list
        /// during enumeration and lines from different threads never interleave.
        /// </summary>
        static readonly object sync = new object();

        static readonly List<Sink> sinks = new List<Sink>();

        public static void AddLogProvider(LevelFilter filter, ILogFormatter formatter, ILogProvider provider)
        {
            lock (sync)
            {
                sinks.Add(new Sink(filter, formatter, provider));
            }
        }

        /// <summary>
        /// Creates a new instance on each call; loggers are not cached by name.
        /// </summary>
        public static PrefixProxyLogger GetNamedLogger(string name)
        {
            return new PrefixProxyLogger(name);
        }

        /// <summary>
        /// The compiler fills member, file and line at the call site. Passing them explicitly
        /// overrides the recorded location.
        /// </summary>
        public static void LogInfo(string text, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            => Write(LogLevel.Info, null, text, null, member, file, line);

        public static void LogInfo<T>(string format, T arg, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            => WriteFormat(LogLevel.Info, null, format, arg, member, file, line);

        public static void LogFormatInfo<T>(string format, T arg, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            => WriteFormat(LogLevel.Info, null, format, arg, member, file, line);

        /// <summary>
        /// Builds its task inline because WriteFormat takes only one argument. The captured values
        /// are formatted without boxing.
        /// </summary>
        public static void LogFormatInfo<T1, T2>(string format, T1 arg1, T2 arg2, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            => Write(LogLevel.Info, null, null, (ref Utf16ValueStringBuilder sb) => sb.AppendFormat(format, arg1, arg2), member, file, line);

        public static void LogWarning<T>(string format, T arg, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            => WriteFormat(LogLevel.Warning, null, format, arg, member, file, line);

        public static void LogError(string text, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            => Write(LogLevel.Error, null, text, null, member, file, line);

        public static void LogFormatError<T>(string format, T arg, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            => WriteFormat(LogLevel.Error, null, format, arg, member, file, line);

        public static void LogDebug(string text, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            => Write(LogLevel.Debug, null, text, null, member, file, line);

        /// <summary>
        /// A null exception yields a null message and no task, so only the header is printed.
        /// </summary>
        public static void LogException(Exception ex, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            => Write(LogLevel.Exception, null, ex?.ToString(), null, member, file, line);

        // The format and argument are kept in the task, so the formatter appends them without boxing.
        static void WriteFormat<T>(LogLevel level, string tag, string format, T arg, string member, string file, int line)
            => Write(level, tag, null, (ref Utf16ValueStringBuilder sb) => sb.AppendFormat(format, arg), member, file, line);

        static void Write(LogLevel level, string tag, string msg, LogTask task, string member, string file, int line)
        {
            // Time and offset are taken before the lock, so they reflect the call rather than when
            // the lock was acquired. The offset is computed for that instant.
            DateTime now = DateTime.Now;
            var entry = new LogEntry
            {
                Time = now,
                UtcOffset = TimeZoneInfo.Local.GetUtcOffset(now),
                Filename = file,
                LineNumber = line,
                Caller = member,
                Level = level,
                Tag = tag,
                msg = msg,
                Task = task
            };

            lock (sync)
            {
                // A task entry is formatted once per admitted sink, so its callback may run
                // several times for one log call.
                foreach (Sink sink in sinks)
                {
                    // Debug (4) against a filter at Info (3) is greater and is skipped.
                    if (level > sink.Filter.maxLogLevel)
                    {
                        continue;
                    }

                    // Rents a pooled buffer. The finally returns it even if the formatter or
                    // provider throws; that exception still leaves Write, and the remaining sinks
                    // are not reached.
                    Utf16ValueStringBuilder stringBuilder = ZString.CreateStringBuilder();
                    try
                    {
                        sink.Formatter.FormatLog(ref stringBuilder, entry);
                        // The span points into the pooled buffer, which Dispose releases, so a
                        // provider must consume the line within WriteLine.
                        sink.Provider.WriteLine(stringBuilder.AsSpan());
                    }
                    finally
                    {
                        stringBuilder.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Logs through Log with the logger's name as the entry's Tag.
        /// </summary>
        public class PrefixProxyLogger
        {
            /// <summary>
            /// Passed as the Tag of each entry this logger writes.
            /// </summary>
            readonly string name;

            internal PrefixProxyLogger(string name)
            {
                this.name = name;
            }

            /// <summary>
            /// Calls the enclosing Log's private Write, so tagged entries share the same sinks,
            /// filters and lock.
            /// </summary>
            public void LogInfo(string text, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
                => Write(LogLevel.Info, name, text, null, member, file, line);

            public void LogFormatInfo<T>(string format, T arg, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
                => WriteFormat(LogLevel.Info, name, format, arg, member, file, line);

            public void LogError(string text, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
                => Write(LogLevel.Error, name, text, null, member, file, line);

            public void LogFormatError<T>(string format, T arg, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
                => WriteFormat(LogLevel.Error, name, format, arg, member, file, line);

            public void LogException(Exception ex, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
                => Write(LogLevel.Exception, name, ex?.ToString(), null, member, file, line);
        }
    }
}
