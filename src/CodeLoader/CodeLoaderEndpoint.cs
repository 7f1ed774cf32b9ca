using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace CodeLoader
{
	/// <summary>
	/// The serial port to the loader: throttled line writes and line reads that time out.
	/// </summary>
	public class CodeLoaderEndpoint
	{
		private readonly SerialPort _port;
		private readonly EndpointBaudParameters _baudParameters;
		private readonly EndpointThrottlingParameters _throttling;

		public CodeLoaderEndpoint(string portAddress, EndpointBaudParameters baudParameters, EndpointThrottlingParameters throttling)
		{
			_port = new SerialPort(portAddress) { NewLine = "\n" };
			_baudParameters = baudParameters;
			_throttling = throttling;
		}

		/// <summary>
		/// DataBaud, the only rate, is the data baud of the parameters.
		/// </summary>
		public void Open(CodeLoaderBaud baud)
		{
			_port.BaudRate = _baudParameters.DataBaud;
			_port.Open();
		}

		public void Close()
		{
			_port.Close();
		}

		internal void WriteLine(string line)
		{
			byte[] data = Encoding.ASCII.GetBytes(line + _port.NewLine);
			for (int sent = 0; sent < data.Length; sent += _throttling.BlockSize)
			{
				if (sent > 0)
				{
					Thread.Sleep(_throttling.BlockDelay);
				}
				_port.Write(data, sent, Math.Min(_throttling.BlockSize, data.Length - sent));
			}
		}

		/// <summary>
		/// Throws a TimeoutException when no whole line comes within the timeout.
		/// </summary>
		internal string ReadLine(TimeSpan timeout)
		{
			_port.ReadTimeout = (int)timeout.TotalMilliseconds;
			return _port.ReadLine();
		}
	}
}
