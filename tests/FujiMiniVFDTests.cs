using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

using VFDs;
using Xunit;

// Run inside stubs/vport.sh --free: the program finds /dev/ttyUSB0, and its far end, $VFD_FAR, is
// the stand-in drive's or the test's own.
public class FujiMiniVFDTests
{
    private static readonly string Far = Environment.GetEnvironmentVariable("VFD_FAR");

    // Connects a FujiMiniVFD to the stand-in drive at 60 Hz maximum and runs the test with both
    private static void Connected(Action<FujiMiniVFD, StandInDrive> test, string connection = null)
    {
        using StandInDrive drive = new StandInDrive(Far);
        FujiMiniVFD vfd = new FujiMiniVFD(connection);
        try
        {
            test(vfd, drive);
        }
        finally
        {
            vfd.Dispose();
        }
    }

    [Fact]
    public void ProgramSetsSixtyHertzStartsAndStops()
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetIn(new StringReader("\n\n"));
        Console.SetOut(output);
        try
        {
            using (new StandInDrive(Far))
                typeof(IVFD).Assembly.GetType("Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
        }
        finally
        {
            Console.SetOut(console);
        }
        // the stand-in prints each write it takes
        Assert.Equal("Start\n0x0701 = 20000\n0x0706 = 1\n0x0706 = 0\n", output.ToString());
    }

    [Fact]
    public void FindsTheDriveAndControlsIt()
    {
        Connected((vfd, drive) =>
        {
            Assert.Equal("/dev/ttyUSB0", vfd.ConnectionName);
            Assert.Equal(60, vfd.GetMaxFrequency());
            vfd.SetSpeed(30);
            Assert.Equal(10000, drive.Registers[0x0701]);
            Assert.Equal(30, vfd.GetSpeed());
            vfd.Start();
            Assert.Equal(1, drive.Registers[0x0706]);
            vfd.Stop();
            Assert.Equal(0, drive.Registers[0x0706]);
        });
    }

    // Lists /dev/NAME as one more port until disposed: a socat pty pair with its far end at far,
    // or, with no far, a plain file, which refuses to open as a port held by another program does
    private sealed class ExtraPort : IDisposable
    {
        private readonly string Name;
        private readonly Process Socat;

        public ExtraPort(string name, string far = null)
        {
            Name = name;
            Directory.CreateDirectory("/sys/class/tty/" + name + "/device/tty");
            if (far == null)
                File.Create("/dev/" + name).Dispose();
            else
                Socat = Process.Start("socat", "pty,raw,echo=0,link=/dev/" + name + " pty,raw,echo=0,link=" + far);
            while (!File.Exists("/dev/" + name) || far != null && !File.Exists(far))
                Thread.Sleep(100);
        }

        public void Dispose()
        {
            Directory.Delete("/sys/class/tty/" + Name, true);
            Socat?.Kill();
            Socat?.WaitForExit();
            File.Delete("/dev/" + Name);// a killed socat leaves its link
        }
    }

    [Fact]
    public void FindsTheNamedPortAndSkipsOnesThatRefuse()
    {
        // GetPortNames lists the newest port first here: ttyUSB1, ttyUSB11, then ttyUSB0
        using (new ExtraPort("ttyUSB11", Far + "11"))
        using (new ExtraPort("ttyUSB1", Far + "1"))
        using (new StandInDrive(Far + "11"))
        using (new StandInDrive(Far + "1"))
        {
            FujiMiniVFD vfd = new FujiMiniVFD("1");
            vfd.Dispose();
            Assert.Equal("/dev/ttyUSB1", vfd.ConnectionName);
        }
        using (new ExtraPort("ttyUSB1"))
            Connected((vfd, drive) => Assert.Equal("/dev/ttyUSB0", vfd.ConnectionName), "1");
    }

    [Fact]
    public void SetSpeedOutOfRangeThrowsAndWritesNothing()
    {
        Connected((vfd, drive) =>
        {
            int errors = 0;
            vfd.FatalError += (sender, e) => errors++;
            Assert.Throws<ArgumentOutOfRangeException>(() => vfd.SetSpeed(61));
            Assert.Throws<ArgumentOutOfRangeException>(() => vfd.SetSpeed(-5));
            Assert.Equal(0, drive.Registers[0x0701]);
            Assert.Equal(0, errors);
        });
    }

    [Fact]
    public void ConstructorThrowsWhenNothingAnswers()
    {
        Assert.Throws<IOException>(() => new FujiMiniVFD());
    }

    [Fact]
    public void RegistersAreReachedByTheirGroupLetter()
    {
        Connected((vfd, drive) =>
        {
            vfd.SetRegister(FujiMiniVFD.ConvertStringToFunctionCode("S"), 0x01, new List<byte> { 0x12, 0x34 });
            Assert.Equal(0x1234, drive.Registers[0x0701]);
            Assert.Equal(new byte[] { 0x12, 0x34 }, vfd.ReadRegister(FujiMiniVFD.ConvertStringToFunctionCode("S"), 0x01, new List<byte> { 0x00, 0x01 }));
        });
        Assert.Throws<ArgumentException>(() => FujiMiniVFD.ConvertStringToFunctionCode("s"));
    }

    [Fact]
    public void BadCrcThrowsIOExceptionAndRaisesFatalErrorOnce()
    {
        Connected((vfd, drive) =>
        {
            List<Exception> errors = new List<Exception>();
            vfd.FatalError += (sender, e) => errors.Add(e.Exception);
            drive.Dispose();
            using SerialPort far = new SerialPort(Far);
            far.Open();
            // the reply to the next read: 10000 with a CRC of 0
            far.Write(new byte[] { 0x01, 0x03, 0x02, 0x27, 0x10, 0x00, 0x00 }, 0, 7);
            IOException thrown = Assert.Throws<IOException>(() => vfd.GetSpeed());
            Assert.Same(thrown, Assert.Single(errors));
        });
    }
}
