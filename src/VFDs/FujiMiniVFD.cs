using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;

using VFDs;
using GeneralEventArg;
using HardwareMessageHandlers;
using VCOMHelpers;
using NLog;


namespace VFDs
{
    public partial class FujiMiniVFD : IVFD
    {
        #region logger
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        #endregion

        #region manageVariables
        private double MaxFrequency;
        #endregion

        public event EventHandler<GeneralEventArgs> FatalError;

        #region hardwareMessageHandlerVariables
        public string ConnectionName { get; private set; }
        private HardwareMessageHandler MessageHandler;
        private int[] BaudRates = new int[] { 19200 };
        private int DataBits = 8;
        private Parity Parity = Parity.None;
        private StopBits StopBits = StopBits.One;
        private string EolChar = "\r";
        private int Timeout = 500; // Millis
        #endregion

        #region specificVFDVariables
        private SerialPort Port = null;
        private byte Address = 0x01;
        #endregion

        #region constructorsDestructors

        public FujiMiniVFD(string connection = null)
        {
            List<SerialPort> ports = VCOMHelper.GetAvailPorts();
            if (connection != null)
            {
                for (int i = 0; i < ports.Count; i++)
                {
                    // EndsWith lets a caller pass just the number, such as "3" for "COM3"; a digit
                    // before it, as in "COM13", is another number. A number that two ports share,
                    // such as "0" for ttyS0 and ttyUSB0, matches both, and the last goes first.
                    string name = ports[i].PortName;
                    if (name.EndsWith(connection) && (name.Length == connection.Length || !char.IsDigit(name[name.Length - connection.Length - 1])))
                    {// if the selected port is in the list
                        SerialPort tmp = ports[i];// switch it to the front of the list
                        ports[i] = ports[0];
                        ports[0] = tmp;
                    }
                }
            }

            MessageHandler = new HardwareMessageHandler("VFD");
            MessageHandler.FatalError += (sender, e) => FatalError?.Invoke(sender, e);

            foreach (SerialPort port in ports)
            {// for each available Port
                // set the parameters for in this object
                port.DataBits = DataBits;
                port.Parity = Parity;
                port.StopBits = StopBits;
                port.NewLine = EolChar;
                port.ReadTimeout = Timeout;
                try
                {
                    port.Open();
                }
                catch (UnauthorizedAccessException)
                {// the port is held by another program
                    continue;
                }
                port.DiscardOutBuffer();
                port.DiscardInBuffer();
                foreach (int baudrate in BaudRates)
                {// for each baudrate
                    port.BaudRate = baudrate;
                    List<byte> message = new List<byte>
                    {
                        Address,
                        GetCategoryByte(MessageCategory.ReadHoldingRegister)
                    };
                    foreach (byte fcByte in GetFunctionCodeBytes(FunctionCode.MonitorGroup, 25))
                        message.Add(fcByte);
                    // Register count of one, high byte first.
                    message.Add(0x00);
                    message.Add(0x01);
                    foreach (byte crcByte in CalculateCRC(message.ToArray()))
                        message.Add(crcByte);
                    // write the byte version of the message to the port
                    port.Write(message.ToArray(), 0, message.Count);
                    Logger.Trace("ProOpen Trying " + port.PortName + ", " + baudrate);
                    try
                    {// recieve the first byte, since it consists the address and the length of the recieved data
                        // The probe reply begins with the address and a length byte, and that
                        // length decides how many data bytes to read next.
                        List<byte> response = MessageHandler.RecieveSerialBytesWithLogging(port, "Fuji Mini", Logger, 2).ToList();
                        if (response.Count == 2 && response[0] == Address)
                        // if the firstly recieved address match the desired adress
                        {
                            foreach (byte b in MessageHandler.RecieveSerialBytesWithLogging(port, "Fuji Mini", Logger, response[1]))
                                response.Add(b);// add the remaining data to the response
                            List<byte> givenCrc = new List<byte>();
                            // recieve the CRC and add it to the response
                            foreach (byte b in MessageHandler.RecieveSerialBytesWithLogging(port, "Fuji Mini", Logger, 2))
                                givenCrc.Add(b);
                            // The CRC covers the address, the length and the data, but not the CRC
                            // bytes themselves.
                            if (CalculateCRC(response.ToArray()).SequenceEqual(givenCrc))
                            {// if the calculated CRC from the Port matches the given CRC from the Port
                                Port = port;// this port is connected to the vfd
                                // Port must be set before this call, because the read goes through
                                // Port and blocks on the handler queue.
                                try
                                {
                                    MaxFrequency = GetMaxFrequency();
                                }
                                catch (System.IO.IOException)
                                {// the object is never built, so Dispose will not run
                                    Dispose();
                                    throw;
                                }
                                // This only leaves the baud rate loop; the check of Port below
                                // then leaves the port loop.
                                break;// leave the loop
                            }
                        }
                    }
                    catch (System.TimeoutException)
                    {// nothing recieved (wrong port, wrong baudrate)
                        Logger.Trace("No Response");
                    }
                }
                port.DiscardOutBuffer();
                port.DiscardInBuffer();

                // Ports that got no valid reply are closed, so only the matched port stays open.
                if (Port == null)
                    port.Close();// close the port when the device is not connected to it
                else
                {// the right port was found
                    ConnectionName = Port.PortName;
                    break;// leave the loop, all ports that are not needed are closed
                }
            }

            if (Port == null)
            {// no port found
                // The handler is disposed here because the object is never built and Dispose will
                // not run.
                MessageHandler.Dispose();
                throw new System.IO.IOException("Couldn't find VFD");
            }
            else
                ConnectionName = Port.PortName;// beter to pass Port.PortName to handler as the inputted PortName may not have the right formatting
        }

        #endregion

        public void Dispose()
        {
            if (Port != null)
                Port.Dispose();
            MessageHandler.Dispose();
        }

        #region voidMethodsToRunParallel

        public double GetSpeed()
        {
            // All calls are queued on the handler so that only one exchange uses the port at a
            // time.
            return (double)MessageHandler.AddTaskToQueueAndRun(new Task<object>(() => GetSpeedInternal()));
        }

        public double GetMaxFrequency()
        {
            return (double)MessageHandler.AddTaskToQueueAndRun(new Task<object>(() => GetMaxFrequencyInternal()));
        }

        public void SetSpeed(double speedHz)
        {
            MessageHandler.AddTaskToQueueAndRun(new Task(() => SetSpeedInternal(speedHz)));
        }

        public void Start()
        {
            MessageHandler.AddTaskToQueueAndRun(new Task(() => StartInternal()));
        }

        public void Stop()
        {
            MessageHandler.AddTaskToQueueAndRun(new Task(() => StopInternal()));
        }

        #endregion

        #region specificInVFDMethods

        // methods are needed for parallel running
        private double GetMaxFrequencyInternal()
        {
            byte[] MaxFrequencyBytes = ReadRegister(FunctionCode.BasicGroup, 0x03, new List<byte> { 0x00, 0x01 });
            // The register holds tenths of a hertz, so a raw value of 600 means 60.0 Hz.
            return BytesToInt(MaxFrequencyBytes) / 10.0;
        }

        private double GetSpeedInternal()
        {
            byte[] SpeedBytes = ReadRegister(FunctionCode.RunGroup, 0x01, new List<byte> { 0x00, 0x01 });
            // The same scale as SetSpeedInternal: 20000 is the maximum frequency.
            return BytesToInt(SpeedBytes) * MaxFrequency / 20000;
        }

        private void StartInternal()
        {
            // Writing 1 to this run register starts the motor, and StopInternal writes 0 to the
            // same register.
            SetRegister(FunctionCode.RunGroup, 0x06, new List<byte> { 0x00, 0x01 });
        }

        private void StopInternal()
        {
            SetRegister(FunctionCode.RunGroup, 0x06, new List<byte> { 0x00, 0x00 });
        }

        private void SetSpeedInternal(double speedHz)
        {
            // MaxFrequency is read once in the constructor, so this check uses the value from
            // connect time.
            if (speedHz < 0 || speedHz > MaxFrequency)
                throw new ArgumentOutOfRangeException("Commanded Frequency less than 0 or more than max");

            // The drive takes speed as a fraction of the maximum scaled to 20000, so 30 Hz on a 60
            // Hz drive is 30 * 20000 / 60 = 10000.
            byte[] splitInt = SplitIntToBytes((ushort)(speedHz * 20000 / MaxFrequency));
            SetRegister(FunctionCode.RunGroup, 0x01, splitInt.ToList());
        }

        #endregion

        #region helperMethods

        // Calculates and returns Cyclic redundancy code as a 2 len byte array for VFD checking
        private static byte[] CalculateCRC(byte[] message)
        {
            System.UInt16 crc = 0xFFFF;
            for (int pos = 0; pos < message.Length; pos++)
            {
                crc ^= message[pos];

                for (int i = 8; i != 0; i--)
                {
                    if ((crc & 0x0001) != 0)
                    {
                        crc >>= 1;
                        // This is the reflected polynomial of the standard Modbus CRC-16, starting
                        // from 0xFFFF.
                        crc ^= 0xA001;
                    }
                    else
                        crc >>= 1;
                }
            }
            byte[] crcArray = SplitIntToBytes(crc);
            // The CRC low byte goes first on the wire, so the two bytes from SplitIntToBytes are
            // swapped.
            return new byte[] { crcArray[1], crcArray[0] };
        }

        // Returns a 2 len byte array of the 16 bit num
        public static byte[] SplitIntToBytes(UInt16 num)
        {
            // The high byte comes first, so 0x1234 gives { 0x12, 0x34 }.
            return new byte[] { (byte)(num >> 8), (byte)(num & 0xFF) };
        }

        // Returns the integer form of the byte array
        public static int BytesToInt(byte[] byteArray)
        {
            int intReading = 0;
            for (int i = 0; i < byteArray.Length; i++)
            {
                // Big-endian: { 0x02, 0x58 } gives 2 * 256 + 88 = 600. An empty array gives 0.
                intReading += byteArray[byteArray.Length - i - 1] * (int)Math.Pow(256, i);
            }
            return intReading;
        }

        // returns the CategoryByte given by the category Given
        // More info in Fuji manual
        private static byte GetCategoryByte(MessageCategory category)
        {
            return category switch
            {
                MessageCategory.ReadHoldingRegister => 0x03,
                MessageCategory.PresetSingleRegister => 0x06,
                _ => throw new ArgumentException("Invalid Modbus message catagory")
            };
        }

        // returns a byte array of the 2 bytes used to identify the command
        private static byte[] GetFunctionCodeBytes(FunctionCode fc, UInt16 number)
        {
            // The group value fills the high byte and the number the low byte, so BasicGroup with
            // 3 gives 0x0003 and RunGroup with 6 gives 0x0706. A number above 255 spills into the
            // group byte.
            return SplitIntToBytes((ushort)((UInt16)fc + number));
        }

        #endregion

        #region messageMethods

        // Main write method that sets the VFD's Write Registers
        // set any functioncode e.g. Speed to max speed
        public void SetRegister(FunctionCode fc, UInt16 number, List<byte> data)
        {
            // Initial Command Messages without CRC
            List<byte> messageInitial = new List<byte> { this.Address, GetCategoryByte(MessageCategory.PresetSingleRegister) };
            foreach (byte fcByte in GetFunctionCodeBytes(fc, number)) { messageInitial.Add(fcByte); }// add functioncode (adress number)
            foreach (byte dataByte in data) { messageInitial.Add(dataByte); }// add values to set there
            foreach(var crcByte in CalculateCRC(messageInitial.ToArray())) { messageInitial.Add(crcByte); }// add the cyclic redundancy code
            MessageHandler.SendSerialBytesWithLogging(Port, messageInitial.ToArray(), "FujiMini", Logger);
            try
            {
                // The VFD takes the message and responds with the same message if correct
                if(!messageInitial.SequenceEqual(MessageHandler.RecieveSerialBytesWithLogging(Port, "FujiMini", Logger, messageInitial.Count)))
                    throw new System.IO.IOException("Fuji Mini Start Error");// error if it's not the same message
            }
            catch (System.IO.IOException)
            {
                throw;
            }

        }

        // Main general Start of the ModBus Protocol that the VFD understands
        // More info in Fuji manual
        public byte[] ReadRegister(FunctionCode fc, UInt16 number, List<byte> data)
        {
            // Initial Command Messages without CRC
            List<byte> messageInitial = new List<byte> { this.Address, GetCategoryByte(MessageCategory.ReadHoldingRegister) };
            foreach (byte fcByte in GetFunctionCodeBytes(fc, number)) { messageInitial.Add(fcByte); }// add functioncode
            foreach (byte dataByte in data) { messageInitial.Add(dataByte); }// add selectors
            foreach(var crcByte in CalculateCRC(messageInitial.ToArray())) { messageInitial.Add(crcByte); }// add the cyclic redundancy code
            MessageHandler.SendSerialBytesWithLogging(Port, messageInitial.ToArray(), "FujiMini", Logger);
            List<byte> returnData = new List<byte>();
            try
            {
                // Read full return
                List<byte> response = new List<byte>();
                // First Get the Header, address, command and length of data
                foreach(byte b in MessageHandler.RecieveSerialBytesWithLogging(Port, "FujiMini", Logger, 3))
                    response.Add(b);
                // Then Get the Rest
                foreach (byte b in MessageHandler.RecieveSerialBytesWithLogging(Port, "FujiMini", Logger, response[2]))
                {
                    response.Add(b);
                    // Only the data bytes are returned; the header and CRC are left out.
                    returnData.Add(b);
                }
                List<byte> actualCrc = new List<byte>();
                // Then the CRC
                foreach (byte b in MessageHandler.RecieveSerialBytesWithLogging(Port, "FujiMini", Logger, 2))
                {
                    actualCrc.Add(b);
                }
                // If the message does not have the correct CRC
                // Then error due to bad data read most likely
                if(!actualCrc.SequenceEqual(CalculateCRC(response.ToArray())))
                    throw new System.IO.IOException("Fuji Mini Start Read Register Error");
            }
            catch (System.IO.IOException)
            {
                throw;
            }
            // return just the data
            return returnData.ToArray();
        }
        #endregion

        #region enums
        /// <summary>
        /// This match is case sensitive, and only the ExtraGroup entry uses a lowercase letter.
        /// </summary>
        public static FunctionCode ConvertStringToFunctionCode(string code)// for using string in the gui
        {
            return code switch
            {
                "A" => FunctionCode.ApplicationGroup,
                "C" => FunctionCode.ControlGroup,
                "E" => FunctionCode.ExtensionGroup,
                "F" => FunctionCode.BasicGroup,
                "H" => FunctionCode.HighGroup,
                "J" => FunctionCode.AuxGroup,
                "M" => FunctionCode.MonitorGroup,
                "P" => FunctionCode.MotorGroup,
                "S" => FunctionCode.RunGroup,
                "W" => FunctionCode.WriteGroup,
                "X" => FunctionCode.ExpansionGroup,
                "y" => FunctionCode.ExtraGroup,
                "Z" => FunctionCode.ReservedGroup,
                _ => throw new System.ArgumentException("Invalid Function Code"),
            };
        }

        // the major function code selector to access a group of commands 
        public enum FunctionCode
        {
            BasicGroup = 0x0000,
            ExtensionGroup = 0x0100,
            ControlGroup = 0x0200,
            MotorGroup = 0x0300,
            HighGroup = 0x0400,
            ApplicationGroup = 0x0500,
            AuxGroup = 0x0d00,
            ExtraGroup = 0x0e00,
            RunGroup = 0x0700,
            MonitorGroup = 0x0800,
            WriteGroup = 0x0f00,
            ExpansionGroup = 0x1000,
            ReservedGroup = 0x1100,
        }

        /// <summary>
        /// These are only selectors; GetCategoryByte maps them to the Modbus function codes 0x03
        /// and 0x06.
        /// </summary>
        private enum MessageCategory
        {
            ReadHoldingRegister = 0,// when reading
            PresetSingleRegister = 1,// writing
        }
        #endregion
    }
}
