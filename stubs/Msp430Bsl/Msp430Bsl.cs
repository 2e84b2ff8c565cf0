// Stand-in for an MSP430 device with its serial bootstrap loader (BSL), at the far end of a
// pseudo-terminal: it serves the commands that TALNOVIO.Loader sends, on 64 KiB of flash.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

public class Msp430Bsl
{
	private const byte SYNC = 0x80, ACK = 0x90, NAK = 0xA0;
	private const byte TX_PASSWORD = 0x10, TX_BLOCK = 0x12, MASS_ERASE = 0x18;

	[DllImport("libc.so.6", SetLastError = true)] private static extern int posix_openpt(int flags);
	[DllImport("libc.so.6")] private static extern int grantpt(int fd);
	[DllImport("libc.so.6")] private static extern int unlockpt(int fd);
	[DllImport("libc.so.6")] private static extern IntPtr ptsname(int fd);
	[DllImport("libc.so.6")] private static extern int open(string path, int flags);
	[DllImport("libc.so.6")] private static extern nint read(int fd, byte[] buffer, nint count);
	[DllImport("libc.so.6")] private static extern nint write(int fd, byte[] buffer, nint count);

	private const int O_RDWR = 2, O_NOCTTY = 0x100;

	private readonly int master;
	private readonly int slave;	// kept open, so that the host may close and reopen the port
	private bool unlocked;

	/// <summary>The 64 KiB address space, all flash.</summary>
	public byte[] Flash { get; } = new byte[0x10000];

	/// <summary>The path of the pseudo-terminal that the host opens as its serial port.</summary>
	public string PortName { get; }

	/// <summary>Set for a line that echoes the host's sync byte ahead of the device's answer.</summary>
	public bool Echo { get; set; }

	/// <summary>Raised with a line after each command is served.</summary>
	public event Action<string> Served;

	public Msp430Bsl()
	{
		master = posix_openpt(O_RDWR | O_NOCTTY);
		if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
			throw new IOException("No pseudo-terminal: error " + Marshal.GetLastWin32Error());
		PortName = Marshal.PtrToStringAnsi(ptsname(master));
		slave = open(PortName, O_RDWR | O_NOCTTY);
		Array.Fill(Flash, (byte)0xFF);
	}

	/// <summary>Powers the device up: a background thread answers the host.</summary>
	public void Start()
	{
		new Thread(Serve) { IsBackground = true }.Start();
	}

	private void Serve()
	{
		while (true)
		{
			if (Receive(1)[0] != SYNC)
				continue;
			Send(Echo ? new[] { SYNC, ACK } : new[] { ACK });
			byte[] header = Receive(4);
			byte[] frame = new byte[4 + header[2] + 2];
			header.CopyTo(frame, 0);
			Receive(header[2] + 2).CopyTo(frame, 4);
			byte answer = Answer(frame);
			Send(answer);
			Served?.Invoke($"command 0x{frame[1]:X2} at 0x{frame[4] | frame[5] << 8:X4}: {(answer == ACK ? "ACK" : "NAK")}");
		}
	}

	private byte Answer(byte[] frame)
	{
		int length = frame[2];
		int checksum = 0;
		for (int i = 0; i + 1 < length + 4; i += 2)
			checksum ^= frame[i] | frame[i + 1] << 8;
		checksum ^= 0xFFFF;
		if (frame[2] != frame[3] || frame[length + 4] != (byte)checksum || frame[length + 5] != (byte)(checksum >> 8))
			return NAK;

		int address = frame[4] | frame[5] << 8;
		switch (frame[1])
		{
			case MASS_ERASE:
				Array.Fill(Flash, (byte)0xFF);
				return ACK;
			case TX_PASSWORD:
				if (!frame.AsSpan(8, 32).SequenceEqual(Flash.AsSpan(0xFFE0, 32)))
					return NAK;
				unlocked = true;
				return ACK;
			case TX_BLOCK:
				if (!unlocked)
					return NAK;
				for (int i = 0; i < length - 4; i++)
					Flash[address + i] &= frame[8 + i];	// programming flash only clears bits
				return ACK;
			default:
				return NAK;
		}
	}

	private byte[] Receive(int count)
	{
		byte[] data = new byte[count];
		byte[] one = new byte[1];
		for (int i = 0; i < count; i++)
		{
			while (read(master, one, 1) != 1)
				Thread.Sleep(10);
			data[i] = one[0];
		}
		return data;
	}

	private void Send(params byte[] values)
	{
		write(master, values, values.Length);
	}

	// dotnet run --project stubs/Msp430Bsl -- LINK FLASHFILE
	public static void Main(string[] args)
	{
		Msp430Bsl device = new Msp430Bsl();
		if (File.Exists(args[1]))
			File.ReadAllBytes(args[1]).CopyTo(device.Flash, 0);
		File.Delete(args[0]);
		File.CreateSymbolicLink(args[0], device.PortName);
		device.Served += line =>
		{
			Console.WriteLine(line);
			File.WriteAllBytes(args[1], device.Flash);
		};
		device.Start();
		Console.WriteLine($"MSP430 BSL on {args[0]} ({device.PortName}), flash in {args[1]}");
		Thread.Sleep(Timeout.Infinite);
	}
}
