/*
 * Stand-in for BRIROTECTax.exe, the installer that PriteTix starts, which is another product: it
 * prints the arguments it was given and the folder it runs in.
 */
using System;

namespace BRIROTECTax
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            Console.WriteLine("BRIROTECTax arguments: {0}", string.Join(" ", args));
            Console.WriteLine("BRIROTECTax working folder: {0}", Environment.CurrentDirectory);
        }
    }
}
