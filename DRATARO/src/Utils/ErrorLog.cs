/*
 * Appends plain text lines to error.txt under a shared lock, but only while isConsole is true. It
 * also reports exceptions to a diagnostics recorder and prints the file and line of the
 * exception's top stack frame to the console.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace DRATARO.Utils {
    public class ErrorLog {
        /// <summary>
        /// Built once when the class is first used, from the working directory at that moment, so a
        /// later change of directory does not move the log.
        /// </summary>
        private static String filePath = String.Concat(Directory.GetCurrentDirectory(), "\\error.txt");

        public static Object locker = new object();

        public static Boolean isConsole = true;

        public static void Write(String str) {
            if (!isConsole) {
                return;
            }

            lock (locker) {
                using (StreamWriter sw = new StreamWriter(filePath, true)) {
                    sw.WriteLine(str);
                }
            }
        }

        public static void log(String title, Exception ex) {
            VelraZo.Diagnostics.RecordLegacyNetworkError(title, ex);
            StackTrace st = new StackTrace(ex, true);
            StackFrame stackFrame = st.GetFrame(0);
            var errorLine = stackFrame.GetFileLineNumber();
            var errorFile = stackFrame.GetFileName();
            Console.WriteLine(string.Format("{0}[{1}]: {2}: {3}", errorFile, errorLine, title, ex.Message));
        }
    }
}//end of namespace
