// Phone stand-in: the phone itself. It starts BrineNo's App, prints each new screen and reads the
// user's commands from standard input (a piped file of commands runs a scripted session).
using System;

namespace BrineNo.Phone
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var echo = Console.IsInputRedirected;
            var host = new PhoneHost(() => new App()) { Output = Console.Out };
            host.Start();
            string line;
            while (!host.HasQuit && (line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (echo)
                {
                    Console.WriteLine("> " + line);
                }
                try
                {
                    host.Do(line);
                }
                catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is TimeoutException || e is FormatException)
                {
                    Console.WriteLine("phone: " + e.Message);
                }
            }
            if (!host.HasQuit)
            {
                host.Do("quit");
            }
            host.Dispose();
            return host.Errors.Count == 0 ? 0 : 1;
        }
    }
}
