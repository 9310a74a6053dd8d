namespace IDUUDetection
{
    using System;
    using System.IO;
    using System.Diagnostics;
    using System.Collections.Generic;

    /// <summary>
    /// Static front end over one trace log and one XML session file; Initialize must run before any
    /// LogElement or Save call.
    /// </summary>
    public static class Journal
    {
        private static readonly long MAX_LOG_FILE_SIZE = 512000; // .5 MB
        private static JournalSessionListener _listener;

        /// <summary>
        /// An empty or null directory falls back to a folder under the user's temp path, created if
        /// absent.
        /// </summary>
        public static void Initialize(string logDirectory, string sessionFileNamePrefix, string fileNameTraceLog)
        {
            if (string.IsNullOrEmpty(logDirectory))
            {
                logDirectory = Path.Combine(Path.GetTempPath(), "IntelDLM");
            }

            if (!Directory.Exists(logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
            }

            _listener = new JournalSessionListener(sessionFileNamePrefix, logDirectory);
            string traceFileFullName = Path.Combine(logDirectory, fileNameTraceLog);
            TextWriterTraceListener traceWriter = new TextWriterTraceListener(traceFileFullName);
            // Any earlier listener is closed and dropped, so only this journal's trace file
            // receives trace output from here on.
            Trace.Close();
            Trace.Listeners.Clear();
            Trace.Listeners.Add(traceWriter);
            // AutoFlush writes each message at once, so the log is complete even if Close is never
            // called.
            Trace.AutoFlush = true;

            if (File.Exists(traceFileFullName))
            {
                // File exists. Check to see if size is larger than agreed to max. Recreate if necessary.
                FileInfo info = new FileInfo(traceFileFullName);
                // The size check runs after the listener is attached; 512000 bytes or more wipes
                // the file and the next message starts a fresh log.
                if (info.Length >= MAX_LOG_FILE_SIZE)
                {
                    // File too big. Recreate...
                    File.Delete(traceFileFullName);
                    // The writer opens its file lazily on first write, so this message lands in
                    // the new file after the delete.
                    Trace.TraceInformation("Log File Re-Created " + DateTime.Now);
                }
            }
            else
            {
                Trace.TraceInformation("Log File Created " + DateTime.Now);
            }
        }

        /// <summary>
        /// Writes the end timestamp, then closes and detaches all trace listeners; calling it twice,
        /// or before Initialize, throws.
        /// </summary>
        public static void Close()
        {
            _listener.Close();
            _listener = null;
            Trace.Close();
            Trace.Listeners.Clear();
        }

        public static void TraceInformation(string message)
        {
            Trace.TraceInformation(message);
        }

        public static void TraceWarning(string message)
        {
            Trace.TraceWarning(message);
        }

        public static void TraceError(string message, bool skipAddKeyValue = false)
        {
            Trace.TraceError(message);

            // LogElement passes true here when reporting its own failure, so a failed XML write
            // cannot recurse back into LogElement.
            if (!skipAddKeyValue)
            {
                Journal.LogElement("Errors", "Error", message);
            }
        }

        /// <summary>
        /// Adds a path and a string element to the output document
        /// </summary>
        public static void LogElement(string path, string tag, string content)
        {
            // Logging before Initialize or after Close is treated as a caller error rather than
            // silently dropped.
            if (_listener == null)
            {
                throw new NullReferenceException();
            }

            // Failures to add or save are traced instead of thrown, so journal problems never stop
            // the caller.
            try
            {
                _listener.AddPathAndElement(path, tag, content);
                _listener.Save();
            }
            catch (Exception ex)
            {
                TraceError(
                    "Failed to add tag. Path: " + path + " Tag: " + tag + " Content: " + content + " Exception: " + ex,
                    true);
            }
        }

        public static void LogElement(string path, string tag, Dictionary<string, object> elements)
        {
            if (_listener == null)
            {
                throw new NullReferenceException();
            }

            try
            {
                _listener.AddPathAndElementWithSubElements(path, tag, elements);
                _listener.Save();
            }
            catch (Exception ex)
            {
                TraceError(
                    "Failed to add tag. Path: " + path + " Tag: " + tag + " Content: " + elements + " Exception: " + ex,
                    true);
            }
        }

        /// <summary>
        /// Writes data to file without closing the listener.
        /// </summary>
        public static void Save()
        {
            _listener.Save();
        }
    }
}
