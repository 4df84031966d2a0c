// Stand-in for NModbus4: Debian's libmodbus does the Modbus work.
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace Modbus.Data
{
    public static class DataStoreFactory
    {
        [DllImport("libmodbus.so.5")]
        static extern IntPtr modbus_mapping_new(int coils, int inputs, int holdingRegisters, int inputRegisters);

        /// <summary>
        /// Returns a libmodbus register mapping pointer, whereas NModbus4 returns a DataStore
        /// object.
        /// </summary>
        public static IntPtr CreateDefaultDataStore(ushort coils, ushort inputs, ushort holdingRegisters, ushort inputRegisters)
        {
            return modbus_mapping_new(coils, inputs, holdingRegisters, inputRegisters);
        }
    }
}

namespace Modbus.Device
{
    public class ModbusTcpSlave
    {
        [DllImport("libmodbus.so.5")]
        static extern IntPtr modbus_new_tcp(string address, int port);
        [DllImport("libmodbus.so.5")]
        static extern int modbus_set_socket(IntPtr context, int socket);
        [DllImport("libmodbus.so.5")]
        static extern int modbus_receive(IntPtr context, byte[] request);
        [DllImport("libmodbus.so.5")]
        static extern int modbus_reply(IntPtr context, byte[] request, int length, IntPtr dataStore);
        [DllImport("libmodbus.so.5")]
        static extern void modbus_free(IntPtr context);

        TcpListener Listener;
        public IntPtr DataStore;

        /// <summary>
        /// The unitId is ignored here, whereas NModbus4 keeps it as the slave's UnitId.
        /// </summary>
        public static ModbusTcpSlave CreateTcp(byte unitId, TcpListener tcpListener)
        {
            return new ModbusTcpSlave { Listener = tcpListener };
        }

        public void Listen()
        {
            Listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Socket master = Listener.AcceptSocket();
                        new Thread(() => Serve(master)) { IsBackground = true }.Start();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        void Serve(Socket master)
        {
            IntPtr context = modbus_new_tcp(null, 0);
            modbus_set_socket(context, (int)master.Handle);
            byte[] request = new byte[260];
            int length;
            while ((length = modbus_receive(context, request)) > 0 && Listener.Server.IsBound)
                modbus_reply(context, request, length, DataStore);
            modbus_free(context);
            master.Close();
        }

        public void Dispose()
        {
            Listener.Stop();
        }
    }
}
