// Stand-in of the TCPOS FrontEnd host (TCPOS.FrontEnd.BusinessLogic): the till's transaction, the plug-in events,
// and the host's own part (keys, articles, prices, payments, deletes, receipts) that raises them.
using System;
using System.Collections.Generic;
using System.Linq;
using TCPOS.DbHelper;
using TCPOS.Debug;
using TCPOS.FrontEnd.BusinessLogic.Plugins;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.FrontEnd.Devices.SharedInterfaces;
using TCPOS.Utilities;

namespace TCPOS.FrontEnd.BusinessLogic
{
    public class CustomFields
    {
        public readonly Dictionary<string, object> Fields = new Dictionary<string, object>();
        public object GetCustomField(string name) { return Fields.TryGetValue(name, out object value) ? value : null; }
        public void SetCustomField(string name, object value) { Fields[name] = value; }
    }

    public class TransItem : CustomFields
    {
        public enum ItemTypes { Article, Payment }
        public ItemTypes ItemType;
    }

    public class TransArticle : TransItem
    {
        public DbArticle Article;
        public decimal Quantity = 1, UnitPrice, TotalPrice, VatPercent;

        public TransArticle(Transaction transaction, DbArticle article, DbPrice[] prices)
        {
            ItemType = ItemTypes.Article;
            Article = article;
            VatPercent = article.VatPercent;
            UnitPrice = TotalPrice = prices[0].Price;
        }
    }

    public class TransPayment : TransItem
    {
        public DbPayment Data;
        public decimal Amount;
        public CreditCardAuthorization CreditCardAuthorization;

        public TransPayment(Transaction transaction, DbPayment data) { ItemType = ItemTypes.Payment; Data = data; }
    }

    public class TransactionResumeData
    {
        public enum DeleteTypes { Total, Partial }
    }

    public class Transaction : CustomFields
    {
        public readonly List<TransItem> Items = new List<TransItem>();
        public decimal Total, TaxTotal;
        public DateTime TransDate = DateTime.Now;
        public Transaction Origin; // the closed transaction that a partial delete reverses
        public string Receipt;

        public void AddItem(TransItem item) { lock (Items) Items.Add(item); CalculateTransTotal(); }

        // Total: the articles; TaxTotal: the VAT inside their prices.
        public void CalculateTransTotal()
        {
            TransArticle[] articles;
            lock (Items) articles = Items.OfType<TransArticle>().ToArray();
            Total = articles.Sum(a => a.TotalPrice);
            TaxTotal = Math.Round(articles.Sum(a => a.TotalPrice * a.VatPercent / (100 + a.VatPercent)), 2);
        }

        public decimal AmountToPay() { return Total - GetPayments(null).Sum(p => p.Amount); }

        public TransPayment[] GetPayments(DbPayment data)
        {
            lock (Items) return Items.OfType<TransPayment>().Where(p => data == null || p.Data.ID == data.ID).ToArray();
        }
    }

    public class CreditCardManager
    {
        public void AssignCreditCardIssuer(CreditCardAuthorization authorization) { Trace.Log("Credit card issuer: " + authorization.CardIdentifier); }
    }

    public class BLogic
    {
        public readonly Database DB;
        public readonly PluginManager PM;
        public readonly CreditCardManager CCM = new CreditCardManager();
        public readonly List<Transaction> ClosedTransactions = new List<Transaction>();
        public readonly List<string> Messages = new List<string>();
        public Transaction CurrentTransaction = new Transaction();

        public BLogic(Database db, PluginManager pm) { DB = db; PM = pm; }

        public void MsgInfo(string message, int timeout) { Show("INFO: " + message); }
        public void MsgError(string message, int timeout) { Show("ERROR: " + message); }
        public void RefreshTransactionItems(bool all) { }

        private void Show(string message)
        {
            lock (Messages) Messages.Add(message);
            Console.WriteLine(message);
        }

        // Closes the transaction: its receipt is serialized for the printer, each item through the plug-ins, and printed.
        public void ProcessTotalKey()
        {
            var writer = new XmlStringWriter();
            writer.WriteStartElement("Receipt");
            foreach (TransItem item in CurrentTransaction.Items.ToArray())
            {
                writer.WriteStartElement(item.ItemType.ToString());
                var article = item as TransArticle;
                var payment = item as TransPayment;
                writer.WriteField("Description", article != null ? article.Article.Description : payment.Data.Description);
                writer.WriteField("Amount", article != null ? article.TotalPrice : payment.Amount);
                PM.OnSerializeToPrinterTransItemInElement?.Invoke(writer, item);
                writer.WriteEndElement();
            }
            writer.WriteField("Total", CurrentTransaction.Total);
            writer.WriteEndElement();
            CurrentTransaction.Receipt = writer.ToString();
            Console.WriteLine(CurrentTransaction.Receipt);
            lock (ClosedTransactions) ClosedTransactions.Add(CurrentTransaction);
            CurrentTransaction = new Transaction();
        }

        // The host's part: what the cashier does at the till.
        public void AddArticle(int articleId)
        {
            DbArticle article = DB.GetArticleByID(articleId);
            CurrentTransaction.AddItem(new TransArticle(CurrentTransaction, article, new[] { new DbPrice { Price = article.Price } }));
        }

        public void ChangePrice(int line, decimal price)
        {
            var item = (TransArticle)CurrentTransaction.Items[line];
            item.UnitPrice = price;
            item.TotalPrice = item.Quantity * price;
            CurrentTransaction.CalculateTransTotal();
            PM.OnAfterManualChangeItemQuantityOrPrice?.Invoke(item);
        }

        public void PressKey(int functionCode, int functionParameter)
        {
            bool processed = false;
            PM.OnBeforeKeyPress?.Invoke(new KeyData { FunctionCode = functionCode, FunctionParameter = functionParameter }, ref processed);
        }

        // Pays what is left to pay, unless a plug-in discards it; a paid transaction is closed.
        public void Pay(int paymentId)
        {
            DbPayment data = DB.GetPaymentByID(paymentId);
            bool discard = false;
            PM.OnBeforeAddPayment?.Invoke(data, ref discard);
            if (discard) return;
            var payment = new TransPayment(CurrentTransaction, data) { Amount = CurrentTransaction.AmountToPay() };
            TransPayment original = CurrentTransaction.Origin?.GetPayments(data).FirstOrDefault();
            if (original != null) foreach (var field in original.Fields) payment.SetCustomField(field.Key, field.Value);
            CurrentTransaction.AddItem(payment);
            if (CurrentTransaction.AmountToPay() == 0) ProcessTotalKey();
        }

        // Deletes the last closed transaction: whole, or the given lines, which a new transaction reverses.
        public bool DeleteLastTransaction(params int[] lines)
        {
            Transaction last = ClosedTransactions.Last();
            var deleteType = lines.Length == 0 ? TransactionResumeData.DeleteTypes.Total : TransactionResumeData.DeleteTypes.Partial;
            bool abort = false;
            PM.OnBeforeDeleteModifyTransaction?.Invoke(last, deleteType, true, ref abort);
            if (abort) return false;
            ClosedTransactions.Remove(last);
            if (deleteType == TransactionResumeData.DeleteTypes.Partial)
            {
                CurrentTransaction = new Transaction { Origin = last };
                foreach (TransArticle item in lines.Select(i => last.Items[i]))
                    CurrentTransaction.AddItem(new TransArticle(CurrentTransaction, item.Article, new[] { new DbPrice { Price = item.UnitPrice } }) { Quantity = -item.Quantity, TotalPrice = -item.TotalPrice });
            }
            return true;
        }
    }
}

namespace TCPOS.FrontEnd.BusinessLogic.Plugins
{
    public delegate void BeforeKeyPressHandler(KeyData key, ref bool processed);
    public delegate void BeforeDeleteModifyTransactionHandler(Transaction transaction, TransactionResumeData.DeleteTypes deleteType, bool interactive, ref bool abortOperation);
    public delegate void SerializeToPrinterTransItemInElementHandler(XmlStringWriter writer, TransItem item);
    public delegate void BeforeAddPaymentHandler(DbPayment payment, ref bool discardPayment);
    public delegate void AfterManualChangeItemQuantityOrPriceHandler(TransItem item);

    public interface IPlugin
    {
        void Register(BLogic BL, PluginManager PM);
    }

    // The events that the host raises for its plug-ins.
    public class PluginManager
    {
        public BeforeKeyPressHandler OnBeforeKeyPress;
        public Action OnDataAvailable;
        public BeforeDeleteModifyTransactionHandler OnBeforeDeleteModifyTransaction;
        public SerializeToPrinterTransItemInElementHandler OnSerializeToPrinterTransItemInElement;
        public BeforeAddPaymentHandler OnBeforeAddPayment;
        public AfterManualChangeItemQuantityOrPriceHandler OnAfterManualChangeItemQuantityOrPrice;
    }
}
