/*
 * Turns a LogEntry into one ANSI-coloured console line: bracketed local time with UTC offset,
 * bracketed file:line:caller, bracketed level, an optional bracketed tag, then the message. Each
 * bracketed segment is made in two steps. First a Build*Format method writes a colour-wrapped
 * composite format string into the shared formatBuilder. Then FormatLog passes that string, with
 * the entry's values, to AppendFormat on the output builder. formatBuilder is reused and cleared
 * for every segment, so each segment must be formatted before the next one is built.
 */
using System;
using Cysharp.Text;
using StrikeCore;
using StrikeCore.Logging;


namespace Server
{   
    public class AnsiColoredFormatter : ILogFormatter
    {
        delegate void FormatDelegate(ref Utf16ValueStringBuilder stringBuilder);
        delegate void FormatColorDelegate(ref Utf16ValueStringBuilder stringBuilder, string color);

        /// <summary>
        /// Scratch buffer holding the format string of the segment being built. The Auto* helpers
        /// are called with a reference to this field, so their delegate writes into this same
        /// builder.
        /// </summary>
        Utf16ValueStringBuilder formatBuilder;

        /// <summary>
        /// Markers for where the shown source path begins; the text before the first match is
        /// dropped.
        /// </summary>
        const string topLevelPath1 = "\\Assets\\";
        const string topLevelPath2 = "\\ChServer\\";

        public AnsiColoredFormatter()
        {
            formatBuilder = ZString.CreateStringBuilder();
            // Asks the Windows console to interpret the escape codes; the result of Enable is not
            // checked.
            WindowsConsoleColors.Enable();
        }

        /// <summary>
        /// Each level gets its own colour, and any value outside the listed cases falls back to
        /// white, like Debug.
        /// </summary>
        public string LevelToColorCode(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Debug:
                    return  AnsiColorCodes.White;
                case LogLevel.Info:
                    return  AnsiColorCodes.Blue;
                case LogLevel.Warning:
                    return  AnsiColorCodes.Green;
                case LogLevel.Error:
                     return  AnsiColorCodes.Yellow;
                case LogLevel.Exception:
                    return  AnsiColorCodes.Red;
                default:
                    return AnsiColorCodes.White;
            }
        }

        /// <summary>
        /// square brackets are not ANSI codes, format a string with square brackets ex: "[{0}] "
        /// </summary>
        void AutoSquareBrackets(ref Utf16ValueStringBuilder stringBuilder, FormatDelegate format)
        {
            // Clearing first discards the previous segment's format, so the result is "[" plus the
            // delegate's output plus "] ", e.g. "[{0}] " with colour codes around {0}.
            formatBuilder.Clear();
            formatBuilder.Append('[');
            format?.Invoke(ref stringBuilder);
            formatBuilder.Append("] ");
        }

        void AutoSquareBracketsColor(ref Utf16ValueStringBuilder stringBuilder, FormatColorDelegate format, string innerColor)
        {
            formatBuilder.Clear();

            formatBuilder.Append('[');
            format?.Invoke(ref stringBuilder, innerColor);
            formatBuilder.Append("] ");
        }

        void BuildLineInfoFormat(ref Utf16ValueStringBuilder stringBuilder)
        {
            // FormatLog fills placeholders {0}, {1} and {2} with the trimmed file name, the line
            // number and the caller, separated by plain colons.
            AnsiColorCodes.WrapColor(ref stringBuilder, AnsiColorCodes.Green, "{0}");
            formatBuilder.Append(':');
            AnsiColorCodes.WrapColor(ref stringBuilder, AnsiColorCodes.Red, "{1}");
            formatBuilder.Append(':');
            AnsiColorCodes.WrapColor(ref stringBuilder, AnsiColorCodes.Cyan, "{2}");
        }

        void BuildLogLevelFormat(ref Utf16ValueStringBuilder stringBuilder,string color)
        {
            AnsiColorCodes.WrapColor(ref stringBuilder, color, "{0}");
        }

        void BuildTimeInfoFormat(ref Utf16ValueStringBuilder stringBuilder)
        {
            // Placeholders {0} to {6} take year through millisecond, zero-padded; {7} takes the
            // sign, and {8} and {9} take the absolute offset hours and minutes.
            AnsiColorCodes.WrapColor(ref stringBuilder, AnsiColorCodes.Cyan, "{0:0000}-{1:00}-{2:00}T{3:00}:{4:00}:{5:00}.{6:000}{7}{8:00}:{9:00}");
        }


        public void FormatLog(ref Utf16ValueStringBuilder stringBuilder, LogEntry entry)
        {

            AutoSquareBrackets(ref formatBuilder, BuildTimeInfoFormat);

            // The sign is "-" when either part of the offset is negative. TimeSpan gives both
            // parts the same sign, so an offset of -05:30 has Hours -5 and Minutes -30, and after
            // Math.Abs it prints "-05:30".
            string plus_minus =  entry.UtcOffset.Hours >= 0 && entry.UtcOffset.Minutes >= 0 ? "+" : "-";

            stringBuilder.AppendFormat(formatBuilder.AsSpan(), entry.Time.Year, entry.Time.Month, entry.Time.Day, entry.Time.Hour, entry.Time.Minute, entry.Time.Second, entry.Time.Millisecond, plus_minus, Math.Abs(entry.UtcOffset.Hours), Math.Abs(entry.UtcOffset.Minutes));

            AutoSquareBrackets(ref formatBuilder, BuildLineInfoFormat);

            ReadOnlySpan<char> fileName = entry.Filename;

            // Example: for "C:\src\Assets\Scripts\A.cs" the index lands on "\Assets\", and slicing
            // one past it yields "Assets\Scripts\A.cs". If neither marker is found, index is -1
            // and Slice(0) keeps the full path.
            int index = fileName.IndexOf(topLevelPath1);
            if (index == -1)
                index = fileName.IndexOf(topLevelPath2);

            string trimmed = fileName.Slice(index + 1).ToString();

            stringBuilder.AppendFormat(formatBuilder.AsSpan(), trimmed, entry.LineNumber, entry.Caller);

            AutoSquareBracketsColor(ref formatBuilder, BuildLogLevelFormat, LevelToColorCode(entry.Level));
            stringBuilder.AppendFormat(formatBuilder.AsSpan(), entry.Level.AsOutputString());

            // The tag segment has no colour and is skipped when the tag is null or empty.
            if (!string.IsNullOrEmpty(entry.Tag))
            {
                stringBuilder.AppendFormat("[{0}] ", entry.Tag);
            }

            // A ready message takes precedence. Otherwise the entry's Task callback writes the
            // text straight into the output builder, and if both are null nothing follows the
            // level.
            if (entry.msg != null)
            {
                stringBuilder.Append(entry.msg);
            }
            else
            {
                entry.Task?.Invoke(ref stringBuilder);
            }            
        }
    }
}
