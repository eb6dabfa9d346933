using System;
using NLog;

namespace HSGEMHealV2.Example
{
    /// <summary>
    /// This example analyzes the card in one reader and heals it when it needs it:
    /// Example TOKEN_LIBRARY HEAL_LIBRARY READER PIN
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("Usage: Example TOKEN_LIBRARY HEAL_LIBRARY READER PIN");
                return 1;
            }

            // The library logs its own warnings and errors through NLog; this shows them on the console.
            NLog.LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().WriteToConsole());

            GEMHealer healer = new GEMHealer(args[0], args[1]);
            if (!healer.Initialize())
            {
                Console.WriteLine("Initialize failed.");
                return 1;
            }

            bool healed = false;
            uint retValue = healer.GemAnalyzeAndHealCard(args[2], args[3], ref healed);
            Console.WriteLine("GemAnalyzeAndHealCard returned 0x" + retValue.ToString("X8") + ", " + (healed ? "healed" : "not healed"));

            healer.Uninitialize();
            return retValue == 0 ? 0 : 1;
        }
    }
}
