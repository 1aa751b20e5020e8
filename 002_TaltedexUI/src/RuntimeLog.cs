/*
 * Every warning, error, assert or exception raises Count and appends a tagged line. The list keeps
 * only the newest twelve, oldest first, while Count keeps counting past them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Taltedex.UI
{
    // Unity's warnings, errors and exceptions, hooked on Application.logMessageReceived,
    // kept for the overlay's detail view.
    internal static class RuntimeLog
    {
        private const int MaxLines = 12;
        private static readonly List<string> LinesList = new List<string>();

        internal static int Count { get; private set; }
        internal static List<string> Lines { get { return LinesList; } }

        public static void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Log) return;
            Count++;
            // Assert has no tag of its own and is written as error.
            string tag = type == LogType.Warning ? "warn" : type == LogType.Exception ? "exception" : "error";
            LinesList.Add("[" + tag + "] " + condition);
            if (LinesList.Count > MaxLines) LinesList.RemoveAt(0);
        }
    }
}
