/*
 * Tests the connection helper in three ways. Most tests parse a fixed netstat-style table built
 * with Row, then check which rows count as local servers or their clients, and how they are
 * filtered by connection type, port, process and user. One test starts a real bridge process,
 * finds its servers, and checks that it answers while running and not once killed. The last test
 * checks an encryption round trip.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Syrotec.Smartscripting.Customization.Sdk.ConnectionHelper;
using Xunit;

namespace Backend.Tests
{
    public class ConnectionHelperTests
    {
        /// <summary>
        /// Rows owned by this id belong to the test process, so their owner is the current user.
        /// </summary>
        private static readonly int Me = Process.GetCurrentProcess().Id;
        /// <summary>
        /// No live process is expected to hold this id, so its rows cannot be matched to the
        /// current user.
        /// </summary>
        private const int Gone = int.MaxValue;

        /// <summary>
        /// A netstat table as Windows prints it: servers of this process and of an ended one on the
        /// first and last ports of each range, a port past the range, a UDP row, a row with no
        /// local address, and clients of each kind of server.
        /// </summary>
        private static readonly string Netstat = string.Concat(
            Row("127.0.0.1:20000", "0.0.0.0:0", "LISTENING", Me),
            Row("127.0.0.1:21000", "0.0.0.0:0", "LISTENING", Me),
            Row("[::1]:20500", "[::]:0", "LISTENING", Gone),
            Row("127.0.0.1:21500", "0.0.0.0:0", "LISTENING", Gone),
            Row("127.0.0.1:20501", "0.0.0.0:0", "LISTENING", Me),
            "  UDP    127.0.0.1:20001        *:*                                    " + Me + "\r\n",
            Row("192.0.2.1:20002", "192.0.2.2:443", "ESTABLISHED", Me),
            Row("127.0.0.1:50000", "127.0.0.1:20000", "ESTABLISHED", Me),
            Row("127.0.0.1:50001", "127.0.0.1:21000", "ESTABLISHED", Me));

        private static string Row(string local, string foreign, string state, int processId)
        {
            // Columns are left-aligned and padded to fixed widths, and each row ends in CRLF,
            // matching the table layout the parser reads.
            return $"  TCP    {local,-22} {foreign,-22} {state,-15} {processId}\r\n";
        }

        /// <summary>
        /// Keeps the order of the results, so each assertion also checks the order of the ports.
        /// </summary>
        private static IEnumerable<int> Ports(IEnumerable<IActiveConnectionData> connections)
        {
            return connections.Select(c => c.LocalAddressPort);
        }

        [Fact]
        public void Finds_a_running_bridge_with_its_owner_and_asks_it()
        {
            // StartBridge adds the processes it starts to this list, so the finally block can kill
            // them even when an assertion fails.
            var started = new List<Process>();
            int secoWaPort;
            try
            {
                Package.StartBridge(null, started);
                // Keeps only the started bridge's servers, so other servers on the machine do not
                // affect the assertions.
                var servers = ConnectionHelper.RetrieveLocalServers(true).Where(s => s.ProcessId == started[0].Id).ToList();

                Assert.Contains(servers, s => s.IsWaSecoPort);
                Assert.Contains(servers, s => s.IsSecoWaPort);
                Assert.All(servers, s => Assert.Equal(ConnectionHelper.GetProcessOwner(), s.ProcessOwner));
                secoWaPort = servers.First(s => s.IsSecoWaPort).LocalAddressPort;
                Assert.True(ConnectionHelper.CheckLocalServerIsAlive("localhost:" + secoWaPort));
                Assert.Equal(ConnectionHelper.GetProcessOwner(), ConnectionHelper.GetProcessOwnerFromServers(servers, Me));
            }
            finally
            {
                Package.Kill(started);
            }

            // Waiting for exit keeps a dying process from still answering on its port.
            started[0].WaitForExit();
            Assert.False(ConnectionHelper.CheckLocalServerIsAlive("localhost:" + secoWaPort));

            // This process's owner is cached by now, and still the stopped server is not alive.
            bool serverIsAlive;
            ConnectionHelper.GetProcessOwnerFromServer(secoWaPort, out serverIsAlive);
            Assert.False(serverIsAlive);
        }

        [Fact]
        public void Local_server_connections_are_tcp_local_and_in_range_filtered_by_type()
        {
            // The UDP row, the row with a non-local address and port 20501, past the range, are
            // dropped. Clients 50000 and 50001 stay, because their foreign ports are servers in
            // range.
            var all = LocalServerConnection.RetrieveLocalServerConnections(Netstat, ConnectionType.All, false).ToList();

            Assert.Equal(new[] { 20000, 20500, 21000, 21500, 50000, 50001 }, Ports(all));
            Assert.Equal(new[] { 20000, 20500, 21000, 21500 }, Ports(all.Where(c => c.IsLocalServer)));
            // Client 50000 connects to 20000, so it has the same type as that server.
            Assert.Equal(new[] { 20000, 20500, 50000 }, Ports(LocalServerConnection.RetrieveLocalServerConnections(Netstat, ConnectionType.FromWindowsApplicationToSeco, false)));
            Assert.Equal(new[] { 21000, 21500, 50001 }, Ports(LocalServerConnection.RetrieveLocalServerConnections(Netstat, ConnectionType.FromSecoToWindowsApplication, false)));
        }

        [Fact]
        public void Connections_are_filtered_by_port_or_by_process()
        {
            // Port 20000 matches both the listener's local port and the client's foreign port.
            var byPort = LocalServerConnection.RetrieveConnections(Netstat, ConnectionData.Port, 20000).ToList();

            Assert.Equal(new[] { 20000, 50000 }, Ports(byPort));
            Assert.Equal(new[] { true, false }, byPort.Select(c => c.IsLocalServer));
            Assert.All(byPort, c => Assert.Equal(ConnectionHelper.GetProcessOwner(), c.ProcessOwner));
            Assert.Equal(new[] { 20500, 21500 }, Ports(LocalServerConnection.RetrieveConnections(Netstat, ConnectionData.Process, Gone)));
        }

        [Fact]
        public void Local_servers_are_grouped_by_process_and_filtered_to_the_current_user()
        {
            // This process's servers come first, then the other process's servers; clients are
            // left out.
            Assert.Equal(new[] { 20000, 21000, 20500, 21500 }, Ports(LocalServerConnection.RetrieveLocalServers(Netstat, false, ConnectionType.All, false)));
            Assert.Equal(new[] { 20000, 21000 }, Ports(LocalServerConnection.RetrieveLocalServers(Netstat, true, ConnectionType.All, false)));
        }

        [Fact]
        public void Encryption_is_aes_128_cbc_with_the_token_secret_in_upper_case_hex()
        {
            // 32 hex digits are 16 bytes, one block, and Decrypt must turn them back into the
            // input.
            Assert.Equal("CB4E07AD4EBED364C50BF62DBD53A6FD", EncryptionHelper.Encrypt("contoso\\alice"));
            Assert.Equal("contoso\\alice", EncryptionHelper.Decrypt("CB4E07AD4EBED364C50BF62DBD53A6FD"));
        }
    }
}
