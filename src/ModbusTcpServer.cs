/*
 * Runs a Modbus TCP slave on a background thread, configured by a ModbusInterface holding address,
 * port and slave number. The constructor starts the thread, which creates the listener and slave,
 * gives it a data store sized ushort.MaxValue for each table, starts listening and then sets
 * isSlaveCreated. EndThread or the finalizer later disposes the slave.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using Modbus.Device;
using Modbus.Data;

namespace ModbusSlave
{
    public class ModbusTcpServer
    {
        Thread WorkerThread;
        public ModbusTcpSlave TcpSlave;
        public bool isSlaveCreated = false;

        public ModbusTcpServer(ModbusInterface modbusInf)
        {
            // The lambda captures modbusInf, so its fields are read when the thread runs, not at
            // construction.
            WorkerThread = new Thread(() => ModbusThread(modbusInf));
            // A background thread does not keep the process alive on exit.
            WorkerThread.IsBackground = true;
            WorkerThread.Start();
        }
        ~ModbusTcpServer()
        {
            Console.WriteLine("delete");
            try
            {
                TcpSlave.Dispose();
                if (WorkerThread.IsAlive) WorkerThread.Abort();
            }
            catch { }
        }

        public void ModbusThread(ModbusInterface Interface)
        {
            try
            {
                TcpListener slaveTcpListener = new TcpListener(IPAddress.Parse(Interface.Address), Interface.Port);
                TcpSlave = ModbusTcpSlave.CreateTcp((byte)Interface.SlaveNumber, slaveTcpListener);
                TcpSlave.DataStore = DataStoreFactory.CreateDefaultDataStore(ushort.MaxValue, ushort.MaxValue, ushort.MaxValue, ushort.MaxValue);
                TcpSlave.Listen();

                // Set only if every setup step above completed without throwing, so callers can
                // check it before using TcpSlave.
                this.isSlaveCreated = true;
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("----- Failed Create ModbusThread");
            }
        }

        /// <summary>
        /// TcpSlave is null if creation failed before CreateTcp finished; the empty catch absorbs
        /// that.
        /// </summary>
        public void EndThread()
        {
            try
            {
                // Gives the setup thread up to one second to finish before the slave is disposed.
                WorkerThread.Join(1000);
                TcpSlave.Dispose();
                if (WorkerThread.IsAlive) WorkerThread.Abort();
            }
            catch { }
        }

    }

    public class ModbusInterface
    {
        public string Name;
        public int SlaveNumber;
        public string Address;
        public int Port;
        /// <summary>
        /// Port defaults to 0, and an Address that IPAddress.Parse rejects ends in the thread's
        /// failure message box.
        /// </summary>
        public ModbusInterface(string Name, int SlaveNumber, string Address, int Port = 0)
        {
            this.Name = Name;
            this.SlaveNumber = SlaveNumber;
            this.Address = Address;
            this.Port = Port;
        }
    }
}
