// Stand-in for WMI (System.Management), used off Windows only: only the query of one
// Win32_Process by its id that the connection helper makes, answered from /proc.
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : Component
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        /// <summary>
        /// The one process of "Select * From Win32_Process Where ProcessID = N", none when there is
        /// no such process.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            var match = Regex.Match(_query, @"^Select \* From Win32_Process Where ProcessID = (\d+)$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new NotSupportedException(_query);
            }

            var processId = int.Parse(match.Groups[1].Value);
            return new ManagementObjectCollection(Directory.Exists("/proc/" + processId) ? new[] { new ManagementObject(processId) } : new ManagementObject[0]);
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly ManagementObject[] _objects;

        internal ManagementObjectCollection(ManagementObject[] objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
