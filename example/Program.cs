// TCPOS FrontEnd's part, played by a console program: it opens the till's DB, loads Plugin.Clover as TCPOS does,
// and carries out the cashier's commands, one a line, printing what the POS shows.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Plugin.Clover.FrontEnd;
using TCPOS.DbHelper;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.BusinessLogic.Plugins;

public static class Program
{
    // Opens the DB, creating it when missing: one shop and till on the Clover terminal at localhost:port, two articles
    // and the tip article, cash and a Clover card payment, and the plug-in's settings. Then registers the plug-in.
    public static EntyPoint Start(string dbFile, int port)
    {
        // Till 1 is the till row the script inserts; the DB helper finds the till and its shop by
        // this id.
        var db = new Database(dbFile, 1);
        // Checked before any statement runs, so an existing file keeps its rows and only a new one
        // gets the schema and sample data.
        if (!File.Exists(dbFile))
            db.Execute(File.ReadAllText("tcpos.sql") + File.ReadAllText("clover_payment.sql") + @"
                insert into shops values (1, 'S01', 'Main street', 'merchant-1', 'test-token');
                insert into tills values (1, 'T01', 1, 'test-device', 'pos-1', 'localhost', '');
                insert into articles values (1, 'Pizza', 12.50, 10), (2, 'Beer', 5.00, 10), (9, 'Tip', 0, 0);
                insert into payments values (1, 'Cash', 0), (2, 'Clover', 1);
                insert into clover_payment values (1, 2, 9, 60, 'https://clover.example', 'https://pos.example/callback', 'app-1', 60);");
        // Runs on every start, also for an existing file, so the till uses the port given on this
        // run.
        db.Execute("update tills set clover_port = '" + port + "' where id = 1");
        var BL = new BLogic(db, new PluginManager());
        var plugin = new EntyPoint();
        // Register must come before OnDataAvailable is raised, or a handler the plug-in attaches
        // would miss it.
        plugin.Register(BL, BL.PM);
        BL.PM.OnDataAvailable?.Invoke();
        return plugin;
    }

    public static void Main(string[] args)
    {
        // The SQL scripts and the DB file are named relative to the executable's folder.
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        // args[0] is the terminal's port; without it Main throws before reading any command.
        BLogic BL = Start("clover-example.db", int.Parse(args[0])).BL;
        Console.WriteLine("commands: article ID | price LINE PRICE | key 2272 0|1|2 | pay PAYMENT | field NAME VALUE | delete [LINE...] | wait SECONDS | quit");
        string line;
        while ((line = Console.ReadLine()) != null && line != "quit")
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Console.WriteLine("> " + line);
            try
            {
                // A blank line gives no words, so it and any unknown command skip the listing
                // below.
                switch (words.FirstOrDefault())
                {
                    case "article": BL.AddArticle(int.Parse(words[1])); break;
                    // Invariant culture: a price is written as 8.50 on any locale.
                    case "price": BL.ChangePrice(int.Parse(words[1]), decimal.Parse(words[2], CultureInfo.InvariantCulture)); break;
                    case "key": BL.PressKey(int.Parse(words[1]), int.Parse(words[2])); break;
                    case "pay": BL.Pay(int.Parse(words[1])); break;
                    case "field": BL.CurrentTransaction.SetCustomField(words[1], words[2]); break;
                    // No numbers deletes the last closed transaction whole; numbers pick its items
                    // by the index they were listed with.
                    case "delete": BL.DeleteLastTransaction(words.Skip(1).Select(int.Parse).ToArray()); break;
                    case "wait": Thread.Sleep(int.Parse(words[1]) * 1000); break;
                    default: continue;
                }
            }
            catch (Exception e)
            {
                // Bad numbers and missing words land here; the transaction is listed all the same.
                Console.WriteLine("ERROR: " + e.Message);
            }
            for (int i = 0; i < BL.CurrentTransaction.Items.Count; i++)
            {
                var article = BL.CurrentTransaction.Items[i] as TransArticle;
                var payment = BL.CurrentTransaction.Items[i] as TransPayment;
                // The number is the index into Items, which price and delete take; payments use up
                // an index but print none.
                Console.WriteLine(article != null ? $"  {i}  {article.Article.Description,-10} {article.TotalPrice,8:0.00}" : $"     {payment.Data.Description,-10} {payment.Amount,8:0.00}");
            }
            Console.WriteLine($"  total {BL.CurrentTransaction.Total:0.00}, to pay {BL.CurrentTransaction.AmountToPay():0.00}");
        }
        Environment.Exit(0);
    }
}
