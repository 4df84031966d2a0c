/*
 * Runs a Modbus TCP server from four command-line arguments until Enter, then reports creation and
 * stops it.
 */
using System;
using ModbusSlave;

class Example
{
    static void Main(string[] args)
    {
        ModbusTcpServer server = new ModbusTcpServer(new ModbusInterface(args[0], int.Parse(args[1]), args[2], int.Parse(args[3])));
        Console.ReadLine();
        Console.WriteLine(server.isSlaveCreated);
        server.EndThread();
    }
}
