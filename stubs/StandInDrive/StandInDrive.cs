// Stand-in for the Fuji Mini drive: the drive is a device and is not rebuilt. This answers as a
// Modbus RTU slave at address 0x01 on the serial port it is given, so the program runs against it
// as against the real drive: 0x03 reads holding registers, 0x06 presets a single register and
// echoes the request. Registers live in memory; each write it takes is printed.
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;

public class StandInDrive : IDisposable
{
    public ushort[] Registers = new ushort[0x10000];
    private SerialPort Port;
    private Thread Worker;
    private volatile bool Running = true;

    public StandInDrive(string portName)
    {
        Registers[0x0003] = 600;// the maximum frequency, in tenths of a hertz
        Port = new SerialPort(portName, 19200, Parity.None, 8, StopBits.One) { ReadTimeout = 50 };
        Port.Open();
        Port.DiscardInBuffer();
        Worker = new Thread(Serve);
        Worker.Start();
    }

    public void Dispose()
    {
        Running = false;
        Worker.Join();
        Port.Close();
    }

    private void Serve()
    {
        byte[] frame = new byte[8];// both requests are 8 bytes long
        int count = 0;
        while (Running)
        {
            try
            {
                frame[count++] = (byte)Port.ReadByte();
            }
            catch (TimeoutException)
            {
                count = 0;// a silence ends a frame
                continue;
            }
            if (count == frame.Length)
            {
                Answer(frame);
                count = 0;
            }
        }
    }

    private void Answer(byte[] request)
    {
        // a request whose address or CRC is wrong gets no reply
        if (request[0] != 0x01 || !Crc(request, 6).SequenceEqual(request.Skip(6)))
            return;
        int register = request[2] << 8 | request[3];
        int value = request[4] << 8 | request[5];
        byte[] reply;
        if (request[1] == 0x03)
        {
            reply = new byte[3 + 2 * value + 2];
            reply[0] = 0x01;
            reply[1] = 0x03;
            reply[2] = (byte)(2 * value);
            for (int i = 0; i < value; i++)
            {
                reply[3 + 2 * i] = (byte)(Registers[register + i] >> 8);
                reply[4 + 2 * i] = (byte)Registers[register + i];
            }
        }
        else if (request[1] == 0x06)
        {
            Registers[register] = (ushort)value;
            Console.WriteLine("0x{0:X4} = {1}", register, value);
            reply = request;
        }
        else
            return;
        Crc(reply, reply.Length - 2).CopyTo(reply, reply.Length - 2);
        Port.Write(reply, 0, reply.Length);
    }

    // Modbus CRC-16 of the first length bytes, low byte first
    private static byte[] Crc(byte[] message, int length)
    {
        int crc = 0xFFFF;
        for (int pos = 0; pos < length; pos++)
        {
            crc ^= message[pos];
            for (int i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
        }
        return new byte[] { (byte)crc, (byte)(crc >> 8) };
    }

    // StandInDrive PORT: answers on PORT until Enter or the end of its input
    static void Main(string[] args)
    {
        using StandInDrive drive = new StandInDrive(args[0]);
        Console.WriteLine("Stand-in drive listening on " + args[0]);
        Console.ReadLine();
    }
}
