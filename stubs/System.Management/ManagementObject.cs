// Stand-in for WMI (System.Management), used off Windows only: a Win32_Process whose GetOwner
// reads the process's real user id from /proc and its name from /etc/passwd.
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObject : Component
    {
        private readonly int _processId;

        internal ManagementObject(int processId)
        {
            _processId = processId;
        }

        /// <summary>
        /// GetOwner puts the user name in args[0] and the domain, this machine's name, in args[1],
        /// and returns 0; a process that has ended gives 2 (access denied), as WMI does.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "GetOwner")
            {
                throw new NotSupportedException(methodName);
            }

            string uid;
            try
            {
                uid = File.ReadAllLines("/proc/" + _processId + "/status")
                    .First(l => l.StartsWith("Uid:"))
                    .Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
            }
            catch (IOException)
            {
                return 2u;
            }

            var user = File.ReadAllLines("/etc/passwd")
                .Select(l => l.Split(':'))
                .FirstOrDefault(f => f.Length > 2 && f[2] == uid);
            args[0] = user != null ? user[0] : uid;
            args[1] = Environment.MachineName;
            return 0u;
        }
    }
}
