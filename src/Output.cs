/*
 * Writes colored console messages and a one-line spinner that is redrawn in place with a carriage
 * return. Info and warning text appear only in verbose mode, while error and message always print.
 * _indicatorIsActive records whether the current line holds the spinner, so the next draw knows
 * whether to blank it first.
 */
using System;

namespace SpiderSync
{
    static class Output
    {
        static char[] _indicator = {'-', '\\', '|', '/'};
        static short _indicatorPos = 0;
        static bool _verbose = false;
        static bool _indicatorIsActive = false;

        public static bool Verbose
        {
            get { return _verbose; }
            set { _verbose = value; }
        }

        public static void Write(String message)
        {
            Write(message, MessageType.info);
        }

        public static void Write(String message, MessageType type)
        {

            // Each printed message first blanks the current line, erasing any spinner, and ends
            // with a newline, so the spinner is redrawn on a fresh line.
            if (Verbose || type == MessageType.error || type == MessageType.message)
            {
                ClearLine();
                Console.ForegroundColor = GetTypeColor(type);
                Console.WriteLine(message);
                Console.ResetColor();
                _indicatorIsActive = false;
            }
        }

        public static void ShowIndicator()
        {
            // Only the first draw clears the line; later redraws rely on the leading \r to
            // overwrite it.
            if (!_indicatorIsActive)
                ClearLine();

            Console.ForegroundColor = ConsoleColor.Green;
            Console.Write("\rSyncing... " + _indicator[_indicatorPos]);
            Console.ResetColor();
            _indicatorIsActive = true;
        }

        public static void ShowIdle()
        {
            ClearLine();

            Console.ForegroundColor = ConsoleColor.Green;
            Console.Write("Idle...");
            Console.ResetColor();
            _indicatorIsActive = false;
        }

        public static void PulseIndicator()
        {
            // Cycles the index 0, 1, 2, 3, 0 over the four spinner characters.
            if (++_indicatorPos >= _indicator.Length)
                _indicatorPos = 0;
            ShowIndicator();
        }

        private static void ClearLine()
        {
            Console.SetCursorPosition(0, Console.CursorTop);
            // Writes one space fewer than the buffer width so the cursor does not wrap onto the
            // next line.
            Console.Write(new string(' ', Console.BufferWidth - 1));
            Console.SetCursorPosition(0, Console.CursorTop);
        }

        private static ConsoleColor GetTypeColor(MessageType type)
        {
            switch (type)
            {
                case MessageType.error:
                    return ConsoleColor.DarkRed;
                case MessageType.warning:
                    return ConsoleColor.DarkYellow;
                default:
                // The default label shares this case, so info also prints in DarkGreen.
                case MessageType.message:
                    return ConsoleColor.DarkGreen;
            }
        }
    }
}
