/*
 * Tests for ModbusTcpServer. One test starts a slave on local port 15020, writes and then reads a
 * holding register with raw Modbus TCP frames, and checks that the port refuses connections after
 * EndThread. The other test gives an unusable address and expects a message box and no created
 * slave.
 */
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ModbusSlave.Tests
{
    public class ModbusTcpServerTests
    {
        [Fact]
        public void ServesUntilEndThread()
        {
            ModbusTcpServer server = new ModbusTcpServer(new ModbusInterface("plc", 1, "127.0.0.1", 15020));
            Assert.True(SpinWait.SpinUntil(() => server.isSlaveCreated, 5000));
            using (TcpClient master = new TcpClient("127.0.0.1", 15020) { ReceiveTimeout = 5000 })
            {
                byte[] answer = new byte[12];
                // Write Single Register (function 6) of 0x1234 to address 0xFFFE on unit 1, after
                // the 7-byte MBAP header.
                master.Client.Send(new byte[] { 0, 1, 0, 0, 0, 6, 1, 6, 0xFF, 0xFE, 0x12, 0x34 });
                master.Client.Receive(answer);
                master.Client.Send(new byte[] { 0, 2, 0, 0, 0, 6, 1, 3, 0xFF, 0xFE, 0, 1 });
                master.Client.Receive(answer);
                // The read reply has 7 header bytes, then the function and byte count, so the
                // register value is in bytes 9 and 10.
                Assert.Equal(0x1234, answer[9] << 8 | answer[10]);
            }
            server.EndThread();
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 15020));
        }

        [Fact]
        public void FailedStartShowsMessageBox()
        {
            ModbusTcpServer server = new ModbusTcpServer(new ModbusInterface("plc", 1, "no address"));
            // A failed start is detected only through the message box appearing as an open form.
            Assert.True(SpinWait.SpinUntil(() => Application.OpenForms.Count > 0, 5000));
            Assert.False(server.isSlaveCreated);
        }
    }
}
