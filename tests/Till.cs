using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Plugin.Clover.FrontEnd;
using TCPOS.FrontEnd.BusinessLogic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Clover.Tests
{
    // A till loaded as the example loads it, on one of the stand-in terminals that test.sh starts.
    public class Till
    {
        public readonly EntyPoint Plugin;
        private readonly string log;
        private readonly int mark;

        public Till(string terminal = "main")
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            log = Path.Combine(Environment.GetEnvironmentVariable("TERMINALS") ?? "", terminal + ".log");
            Plugin = Program.Start(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"), Port);
            // The timer is stopped so it cannot fire during a test.
            Plugin.aTimer.Enabled = false;
            // Terminal logs are shared across tests, so only text after this offset belongs to
            // this till.
            mark = File.Exists(log) ? File.ReadAllText(log).Length : 0;
        }

        public int Port => File.Exists(log) ? int.Parse(Regex.Match(File.ReadAllText(log), @"127\.0\.0\.1:(\d+)").Groups[1].Value) : 1;

        // A card sale (key 2272 with the parameter) of a pizza and a beer, until the sale closes the transaction.
        public Transaction Sale(int parameter)
        {
            BLogic BL = Plugin.BL;
            BL.AddArticle(1);
            BL.AddArticle(2);
            BL.PressKey(2272, parameter);
            WaitFor(() => BL.ClosedTransactions.Count == 1);
            return BL.ClosedTransactions[0];
        }

        // What the terminal printed since this till was opened.
        public string Terminal => File.ReadAllText(log).Substring(mark);

        public static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms, up to 150 times (15 s). The final assert fails the test on a
            // timeout.
            for (int i = 0; i < 150 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        public static T Dialog<T>() where T : Form
        {
            // Dialogs are opened from another task, so the test waits until one shows.
            WaitFor(() => Application.OpenForms.OfType<T>().Any());
            return Application.OpenForms.OfType<T>().First();
        }
    }
}
