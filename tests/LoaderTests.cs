/*
 * Each test gets a new Loader and an Msp430Bsl device on a pseudo-terminal, since xUnit builds a
 * fresh instance per test. The test starts the device's answering thread, runs a download or
 * single Loader calls against its PortName, then checks the device's Flash and the messages
 * gathered from OnLogEvent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TALNOVIO;
using Xunit;

// One class: the Loader's waits spin on the CPU, so the tests must not run side by side.
public class LoaderTests
{
	private readonly List<MessageEventArgs> log = new List<MessageEventArgs>();
	private readonly Loader loader = new Loader();
	private readonly Msp430Bsl device = new Msp430Bsl();

	public LoaderTests()
	{
		loader.OnLogEvent += args => log.Add(args);
	}

	/// <summary>
	/// Goes through a temporary file so that the path overload of Download is exercised.
	/// </summary>
	private int DownloadText(string tiText)
	{
		string file = Path.GetTempFileName();
		File.WriteAllText(file, tiText);
		return loader.Download(device.PortName, file);
	}

	/// <summary>
	/// Matches by prefix, so messages that carry trailing details still count.
	/// </summary>
	private bool Logged(string start) => log.Any(m => m.Message.StartsWith(start));

	[Fact]
	public void DownloadOfAFileProgramsEachSection()
	{
		device.Start();
		int result = DownloadText("@1100\n01 02 03 04\n05 06\n@FFFE\n00 F0\nq\n");

		Assert.Equal(Loader.ERR_NONE, result);
		// The byte at 0x1107 is still 0xFF, so the two data lines formed one 6-byte section and
		// nothing more was written.
		Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 0xFF }, device.Flash[0x1100..0x1107]);
		Assert.Equal(new byte[] { 0x00, 0xF0 }, device.Flash[0xFFFE..]);
		Assert.True(Logged("Mass Erase..."));
		Assert.True(Logged("Transmit standard password..."));
		Assert.True(Logged("Program starting at 1100, 6 bytes"));
		Assert.True(Logged("Program starting at FFFE, 2 bytes"));
	}

	[Fact]
	public void DownloadOfAStreamSendsALongSectionInBlocks()
	{
		// 300 bytes from 0xE000 end at 0xE12C; the logs expect a 240-byte block up to 0xE0F0, then
		// the remaining 60.
		byte[] firmware = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
		StringBuilder text = new StringBuilder("@E000\n");
		foreach (byte[] line in firmware.Chunk(16))
			text.AppendLine(string.Join(" ", line.Select(b => b.ToString("X2"))));
		text.Append("q\n");
		device.Start();

		int result = loader.Download(device.PortName, new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(text.ToString()))));

		Assert.Equal(Loader.ERR_NONE, result);
		Assert.Equal(firmware, device.Flash[0xE000..0xE12C]);
		Assert.True(Logged("Program starting at E000, 240 bytes"));
		Assert.True(Logged("Program starting at E0F0, 60 bytes"));
	}

	[Fact]
	public void InitCommResetAndMassEraseClearTheFlash()
	{
		// Makes the all-0xFF check below pass only if the mass erase really cleared the flash.
		Array.Fill(device.Flash, (byte)0x5A);
		device.Start();

		Assert.Equal(Loader.ERR_NONE, loader.InitComm(device.PortName));
		loader.bslReset(true);
		Assert.Equal(Loader.ERR_NONE, loader.MassErase());

		Assert.All(device.Flash, b => Assert.Equal(0xFF, b));
	}

	[Fact]
	public void AnOddAddressAndLengthLeaveTheNeighboursAsTheyWere()
	{
		device.Start();
		// The device ANDs each byte into flash, so bytes next to these odd-sized, odd-addressed
		// sections stay as they were only if the Loader sends nothing that clears their bits.
		int result = DownloadText("@F004\nBB\n@F000\nAA\n@F001\n11 22 33\nq\n");

		Assert.Equal(Loader.ERR_NONE, result);
		Assert.Equal(new byte[] { 0xAA, 0x11, 0x22, 0x33, 0xBB }, device.Flash[0xF000..0xF005]);
	}

	[Fact]
	public void APortThatDoesNotExistCannotBeOpened()
	{
		int result = loader.Download("/dev/no-such-port", "firmware.txt");

		Assert.Equal(Loader.ERR_OPEN_COMM, result);
		Assert.True(Logged("InitComm:"));
		// Takes the third space-separated word of the last message and parses it as a number in
		// the current culture.
		string time = log.Last().Message.Split(' ')[2];
		Assert.InRange(double.Parse(time, CultureInfo.CurrentCulture), 0, 10);
	}

	[Fact]
	public void AFirmwareFileThatDoesNotExistIsReported()
	{
		device.Start();
		int result = loader.Download(device.PortName, "no-such-firmware.txt");

		Assert.Equal(96, result);
		Assert.True(Logged("ERROR: Unable to open input file no-such-firmware.txt!"));
	}

	[Fact]
	public void ADataLineThatIsNotHexStopsTheDownload()
	{
		device.Start();
		int result = DownloadText("@1100\n01 XY\nq\n");

		Assert.Equal(Loader.ERR_PARSING_FILE, result);
		Assert.True(Logged("Error in programTIText():"));
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void ADeviceThatDoesNotAnswerWithAnAckFailsToSynchronize(bool echoingLine)
	{
		// Without echo the device is never started, so nothing answers; with echo it sends the
		// sync byte back before its ACK.
		if (echoingLine)
		{
			device.Echo = true;
			device.Start();
		}
		int result = DownloadText("@1100\n01 02\nq\n");

		Assert.Equal(Loader.ERR_COM, result);
		Assert.True(Logged("ERROR: Synchronization failed!"));
	}
}
