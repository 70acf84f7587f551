/*
 * Drives card sales through the till's payment key 2272 and checks both what the plugin records on
 * the transaction and what the terminal log shows. Each test builds a fresh Till, which starts a
 * new plugin on a named terminal and reads only the log text written after that point, so
 * assertions on Terminal see just that test's traffic. Where pressing the key blocks on a dialog,
 * the test presses it on a worker task and works the dialog from the test thread.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Plugin.Clover.FrontEnd;
using TCPOS.FrontEnd.BusinessLogic;
using Xunit;

namespace Plugin.Clover.Tests
{
    public class SaleTests
    {
        [Fact]
        public void CardSaleAddsTheTipAndTheCloverPaymentAndCloses()
        {
            var till = new Till();
            Transaction sale = till.Sale(0);
            // Sale adds two articles, so the third item is the tip line the plugin appends after
            // the terminal approves 1750 cents plus a 175-cent tip.
            var tip = (TransArticle)sale.Items[2];
            Assert.Equal(9, tip.Article.ID);
            Assert.Equal(1.75m, tip.TotalPrice);
            // The payment amount of 19.25 is the 17.50 sale plus the 1.75 tip, while the Amount
            // custom field is kept in cents as the sum of three parts.
            var payment = sale.GetPayments(null).Single();
            Assert.Equal(2, payment.Data.ID);
            Assert.Equal(19.25m, payment.Amount);
            Assert.Equal(1750m + 175m + 159m, payment.GetCustomField("Amount"));
            Assert.Equal("411111******1111", payment.GetCustomField("CardNo"));
            Assert.Equal("EMV_CONTACT", payment.GetCustomField("EntryType"));
            Assert.Equal("VISA", payment.CreditCardAuthorization.CardIdentifier);
            Assert.Contains("SCREEN: Approved 1750 + tip 175", till.Terminal);
            Assert.Contains("<Clover-Info>", sale.Receipt);
            // The welcome screen must be the terminal's last output, so the plugin resets the
            // screen after the sale closes.
            Assert.EndsWith("SCREEN: Welcome", till.Terminal.Trim());
        }

        [Fact]
        public void CardNotPresentSaleIsKeyed()
        {
            var till = new Till();
            Transaction sale = till.Sale(2);
            // Parameter 2 makes the sale request carry cardNotPresent, and the card is then
            // recorded as keyed.
            Assert.Contains("\"cardNotPresent\":true", till.Terminal);
            Assert.Equal("KEYED", sale.GetPayments(null).Single().GetCustomField("EntryType"));
        }

        [Fact]
        public void NothingToPayIsNotSentToTheTerminal()
        {
            var till = new Till();
            // An empty transaction leaves nothing to pay, so the key only shows a message;
            // Terminal stays empty because it reads only log text written after the till was
            // opened.
            till.Plugin.BL.PressKey(2272, 0);
            Assert.Contains("INFO: Do not pay twice!", till.Plugin.BL.Messages);
            Assert.Equal("", till.Terminal);
        }

        [Fact]
        public void DeclinedCardCancelsAndWelcomes()
        {
            var till = new Till("declined");
            till.Plugin.BL.AddArticle(1);
            till.Plugin.BL.PressKey(2272, 0);
            // Polls up to 150 times at 100 ms for the welcome screen, then checks that the cancel
            // screen came too and that no payment was kept.
            Till.WaitFor(() => till.Terminal.Contains("SCREEN: Welcome"));
            Assert.Contains("SCREEN: Cancelled", till.Terminal);
            Assert.Empty(till.Plugin.BL.CurrentTransaction.GetPayments(null));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(2)]
        public void OfflineTerminalIsAskedAgainToForceTheOfflinePaymentWhichIsRecorded(int parameter)
        {
            var till = new Till("offline");
            Transaction sale = till.Sale(parameter);
            // Both parameters must end with a repeated request that forces the offline payment,
            // which is recorded at the 17.50 sale amount.
            Assert.Contains("\"deviceOptions\":{\"offlineOptions\":{\"forceOfflinePayment\":true}}", till.Terminal);
            Assert.Equal(17.50m, sale.GetPayments(null).Single().Amount);
        }

        [Fact]
        public void CancelInTheWaitingDialogCancelsTheTerminal()
        {
            var till = new Till("slow");
            till.Plugin.BL.AddArticle(1);
            // PressKey blocks while the waiting dialog is open, so it runs on a worker task and
            // the test finds the dialog through Application.OpenForms.
            Task key = Task.Run(() => till.Plugin.BL.PressKey(2272, 0));
            WaittingForm dialog = Till.Dialog<WaittingForm>();
            Till.WaitFor(() => till.Terminal.Contains("SCREEN: Add a tip"));
            // The click is marshalled with Invoke onto the dialog's UI thread, and only after the
            // terminal has reached its tip screen.
            dialog.Invoke(new Action(() => ((Button)dialog.CancelButton).PerformClick()));
            Assert.True(key.Wait(10000));
            Assert.Equal(DialogResult.Cancel, dialog.DialogResult);
            // Searching from the cancel screen onward checks that the welcome screen came after
            // the cancellation.
            Assert.Contains("SCREEN: Welcome", till.Terminal.Substring(till.Terminal.IndexOf("SCREEN: Cancelled")));
            Assert.Empty(till.Plugin.BL.CurrentTransaction.GetPayments(null));
        }
    }
}
