/*
 * Static helpers that give the last write time of an assembly's file, and format a date as
 * day.month.four-digit year or as a 24-hour clock time.
 */
using System;
using System.IO;
using System.Reflection;

namespace CommonNamespace
{
    internal class DateFormatter
    {
        /// <summary>
        /// Время сборки: the time the assembly's file was written.
        /// </summary>
        public static DateTime GetBuildDateTime(Assembly assembly)
        {
            // File.GetLastWriteTime returns local time.
            return File.GetLastWriteTime(assembly.Location);
        }

        public static string Date_DDMMYYYY(DateTime date)
        {
            return date.ToString("dd.MM.yyyy");
        }

        public static string Date_HHMMSS(DateTime date)
        {
            return date.ToString("HH:mm:ss");
        }
    }
}
