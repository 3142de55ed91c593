/*
 * The logger the wrapper writes to: one line per message on the console, naming the level, the
 * class, the method and the message.
 */
using System;

namespace MELMEFENLogger
{
    public enum BTBCOLLogLevel
    {
        BTBCOL_ERROR,
        BTBCOL_DEBUG,
        BTBCOL_TRACE
    }

    public class Log
    {
        private static readonly Log m_instance = new Log();

        public static Log getLoggerInstance()
        {
            return m_instance;
        }

        public void logMsg(BTBCOLLogLevel level, string className, string methodName, string message)
        {
            Console.WriteLine(level + " " + className + "." + methodName + ": " + message);
        }
    }
}
