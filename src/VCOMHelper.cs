using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace VCOMHelpers
{
    public static class VCOMHelper
    {
        // Returns an unopened SerialPort for each port name the system lists
        public static List<SerialPort> GetAvailPorts()
        {
            return SerialPort.GetPortNames().Select(name => new SerialPort(name)).ToList();
        }
    }
}
