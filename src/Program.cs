/*
 * Runs the drive at 60 Hz between two Enter presses, then stops and releases it.
 */
using System;

class Program
{
    static void Main(string[] args)
    {
        VFDs.IVFD vfd = new VFDs.FujiMiniVFD();
        Console.WriteLine("Start");
        Console.ReadLine();
        vfd.SetSpeed(60);
        vfd.Start();
        Console.ReadLine();
        vfd.Stop();
        vfd.Dispose();
    }
}
