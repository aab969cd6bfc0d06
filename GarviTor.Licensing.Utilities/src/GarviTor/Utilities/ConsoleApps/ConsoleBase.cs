using System;

namespace GarviTor.Utilities.ConsoleApps
{
    /// <summary>Base class for a console application: titles the console window.</summary>
    public class ConsoleBase
    {
        public ConsoleBase(string title)
        {
            Console.Title = title;
        }
    }
}
