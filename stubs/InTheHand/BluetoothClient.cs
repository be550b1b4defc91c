// STAND-IN for the InTheHand.Net.Bluetooth package, for machines with no Bluetooth radio: only the
// members that ECRLIB's Comms calls. The "radio link" is a loopback TCP connection to the port that
// the environment variable ECR_BT_PORT names, where the stand-in terminal listens.
using System;
using System.Net.Sockets;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        public ulong Value { get; }

        private BluetoothAddress(ulong value)
        {
            Value = value;
        }

        // "00:11:22:33:44:55", with or without the colons
        public static BluetoothAddress Parse(string address)
        {
            return new BluetoothAddress(Convert.ToUInt64(address.Replace(":", ""), 16));
        }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothClient
    {
        private TcpClient link = new TcpClient();

        public bool Connected => link.Connected;

        public void Connect(BluetoothAddress address, Guid service)
        {
            string port = Environment.GetEnvironmentVariable("ECR_BT_PORT");
            if (string.IsNullOrEmpty(port)) throw new SocketException((int)SocketError.HostNotFound);
            link.Connect("127.0.0.1", int.Parse(port));
        }

        public NetworkStream GetStream()
        {
            return link.GetStream();
        }

        public void Close()
        {
            link.Close();
        }
    }
}
