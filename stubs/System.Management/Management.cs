// Stand-in for Windows' WMI (System.Management) on Linux, where Mono's own throws
// NotImplementedException. It holds only the members that OblaZa calls and answers from /proc:
// "SELECT CommandLine FROM Win32_Process" lists the running processes; a Win32_LogicalDisk
// ASSOCIATORS OF query finds nothing, as this host has no drive letters; any other query throws.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace System.Management
{
    public class ManagementException : Exception { public ManagementException(string message) : base(message) { } }

    public class ManagementBaseObject : Component
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public object this[string propertyName] { get { object value; if (!Properties.TryGetValue(propertyName, out value)) throw new ManagementException("Not found: " + propertyName); return value; } set { Properties[propertyName] = value; } }
    }

    public class ManagementObject : ManagementBaseObject
    {
        /// <summary>No WMI class has instances here, so nothing is related.</summary>
        public ManagementObjectCollection GetRelated(string relatedClass) { return new ManagementObjectCollection(new List<ManagementObject>()); }
    }

    public class ManagementObjectCollection : ICollection, IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public int Count { get { return items.Count; } }
        public bool IsSynchronized { get { return false; } }
        public object SyncRoot { get { return this; } }
        public void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }
        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(items); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            readonly List<ManagementObject> items; int index = -1;
            internal ManagementObjectEnumerator(List<ManagementObject> items) { this.items = items; }
            public ManagementBaseObject Current { get { return items[index]; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return ++index < items.Count; }
            public void Reset() { index = -1; }
            public void Dispose() { }
        }
    }

    public class ManagementObjectSearcher : Component
    {
        readonly string query;
        public ManagementObjectSearcher(string queryString) { query = queryString; }

        public ManagementObjectCollection Get()
        {
            var text = string.Join(" ", query.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            if (text.Equals("SELECT CommandLine FROM Win32_Process", StringComparison.OrdinalIgnoreCase)) return new ManagementObjectCollection(Processes());
            if (text.StartsWith("ASSOCIATORS OF {Win32_LogicalDisk", StringComparison.OrdinalIgnoreCase)) return new ManagementObjectCollection(new List<ManagementObject>());
            throw new ManagementException("Query not supported by this stand-in: " + query);
        }

        /// <summary>
        /// One object per /proc/PID folder; CommandLine is the NUL-separated argument list joined
        /// by spaces, or null where it is empty or can't be read (kernel threads, ended processes).
        /// </summary>
        static List<ManagementObject> Processes()
        {
            var found = new List<ManagementObject>();
            foreach (var folder in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
            {
                string command = null;
                try { command = string.Join(" ", File.ReadAllText(Path.Combine(folder, "cmdline"), Encoding.UTF8).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries)); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
                var process = new ManagementObject(); process["CommandLine"] = string.IsNullOrEmpty(command) ? null : command; found.Add(process);
            }
            return found;
        }
    }
}
