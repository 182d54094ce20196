// Stand-in for the game launcher that the setup installs as Info.Exe. The launcher is another
// program and is not rebuilt here: this one only says that it started, and in which folder.
using System;

namespace Lanberex.Stub
{
    static class Program
    {
        static void Main()
        {
            Console.WriteLine("Dalnefen RP (stand-in) started in " + AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
        }
    }
}
