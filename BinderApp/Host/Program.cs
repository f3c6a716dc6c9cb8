/*
 * Runs the phone as a console loop. It parses the options, starts the phone, and then executes one
 * command per input line, printing the screen after each. A background thread also reprints
 * whenever the screen raises Changed between commands. Both threads share the output lock and the
 * changed flag: commands run and screens print under the lock, and the watcher prints only when it
 * finds the lock free.
 */
using System;
using System.IO;
using System.Threading;

namespace BinderApp.Host
{
    /// <summary>
    /// Starts the app on the stand-in phone and reads typed commands from standard input, printing
    /// the screen after each one and whenever an alert or toast appears. End of input quits.
    /// Options: --ios (start as iOS), --data FOLDER (the app's data folder).
    /// </summary>
    static class Program
    {
        static readonly object output = new object();
        /// <summary>
        /// Set by the screen's Changed event and cleared by each print; it is volatile because the
        /// watcher thread polls it.
        /// </summary>
        static volatile bool changed;

        static int Main(string[] args)
        {
            string platform = Xamarin.Forms.Device.Android;
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BinderApp");
            // Any unknown option, or --data with no folder after it, prints the usage and exits
            // with 2.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--ios")
                    platform = Xamarin.Forms.Device.iOS;
                else if (args[i] == "--data" && i + 1 < args.Length)
                    data = args[++i];
                else
                {
                    Console.Error.WriteLine("usage: Host [--ios] [--data FOLDER]");
                    return 2;
                }
            }

            var phone = Phone.Start(data, platform);
            phone.Loop.Error += e => Console.Error.WriteLine("app error: " + e);
            phone.Screen.Changed += () => changed = true;
            new Thread(() => PrintChanges(phone)) { IsBackground = true }.Start();
            Print(phone);
            Console.WriteLine("type help for the commands");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit")
                    break;
                if (line.Trim() == "help")
                {
                    Console.WriteLine(Phone.Help);
                    continue;
                }
                // The command runs under the output lock, so the watcher cannot print while it is
                // running. Only the three exception types that Run throws for bad input are shown;
                // any other exception ends the program.
                lock (output)
                {
                    try
                    {
                        phone.Run(line);
                    }
                    catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is FormatException)
                    {
                        Console.WriteLine("! " + e.Message);
                    }
                }
                Print(phone);
            }
            return 0;
        }

        static void Print(Phone phone)
        {
            // Waits for the loop to go idle first, so the print includes what the command set in
            // motion.
            phone.Loop.WaitIdle();
            lock (output)
            {
                changed = false;
                Console.WriteLine(phone.Describe());
            }
        }

        static void PrintChanges(Phone phone)
        {
            while (true)
            {
                Thread.Sleep(200);
                // TryEnter only checks that no command or print holds the lock; the lock is
                // released at once, and Print takes it again itself.
                if (changed && Monitor.TryEnter(output))
                {
                    Monitor.Exit(output);
                    Print(phone);
                }
            }
        }
    }
}
