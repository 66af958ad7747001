// Stand-in for the game (Mage.exe) that the launcher starts: it only records that it was started
// by appending a line to mage.log in its working folder, then exits.
using System;
using System.IO;

namespace MageStandIn
{
    internal static class Program
    {
        private static void Main()
        {
            File.AppendAllText("mage.log", "Mage started " + DateTime.Now.ToString("s") + Environment.NewLine);
        }
    }
}
