/*
 * Exercises the plugin's refund, duplicate-payment, screen-control, receipt, e-commerce refund and
 * connection-check calls, checking results against the terminal's log and the till's messages.
 * Payments made directly through CloverFunction.salesPay represent payments taken outside a till
 * sale, and their ids are then fed to the plugin's refund paths. Every test starts a new Till, so
 * each one reads only its own terminal traffic and messages.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Plugin.Clover.FrontEnd;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.Utilities;
using Xunit;

namespace Plugin.Clover.Tests
{
    public class TerminalTests
    {
        /// <summary>
        /// Builds a sale request from the amount in cents and a fixed external payment id, sends it
        /// under a new GUID, and returns the id that the terminal assigned to the resulting
        /// payment.
        /// </summary>
        private static string PaymentAtTheTerminal(Till till, int cents)
        {
            var request = JsonParser.Parse("{\"amount\": " + cents + ", \"externalPaymentId\": \"kiosk-1\"}");
            var result = new CloverFunction().salesPay(till.Plugin.cloverDeviceParameter, Guid.NewGuid().ToString(), request);
            return ((JsonObject)result["payment"])["id"].ToString();
        }

        [Fact]
        public void FullRefundOfTheCloverPaymentAndTheKiosksPayment()
        {
            var till = new Till();
            BLogic BL = till.Plugin.BL;
            string kiosk = PaymentAtTheTerminal(till, 500);
            // Storing the outside payment's id in cloverPayId before the sale means deleting that
            // transaction must refund it as well as the card payment.
            BL.CurrentTransaction.SetCustomField("cloverPayId", kiosk);
            string paid = till.Sale(0).GetPayments(null).Single().GetCustomField("paymentId").ToString();
            // Two refunds are expected: 1925 cents for the sale with tip and 500 cents for the
            // outside payment, each reported by its own success message.
            Assert.True(BL.DeleteLastTransaction());
            Assert.Contains("SCREEN: Refunded 1925 of payment " + paid, till.Terminal);
            Assert.Contains("SCREEN: Refunded 500 of payment " + kiosk, till.Terminal);
            Assert.Equal(2, BL.Messages.Count(m => m == "INFO: Full Refund success！"));
        }

        [Fact]
        public void PartialRefundRefundsWhatTheNegativeTransactionTotals()
        {
            var till = new Till();
            BLogic BL = till.Plugin.BL;
            string paid = till.Sale(0).GetPayments(null).Single().GetCustomField("paymentId").ToString();
            // Deleting with argument 1 leaves a negative transaction of -5, and paying it with
            // payment 2 refunds 500 cents against the earlier card payment.
            BL.DeleteLastTransaction(1);
            Assert.Equal(-5m, BL.CurrentTransaction.Total);
            BL.Pay(2);
            Assert.Contains("SCREEN: Refunded 500 of payment " + paid, till.Terminal);
            Assert.Contains("INFO: Partial Refund success！", BL.Messages);
            // The partial-refund section must appear on the receipt of the transaction just
            // closed.
            Assert.Contains("<Partial-Refund>", BL.ClosedTransactions.Last().Receipt);
        }

        [Fact]
        public void RefundThatTheTerminalRefusesIsNotReportedAsDone()
        {
            var till = new Till();
            BLogic BL = till.Plugin.BL;
            BL.AddArticle(1);
            // An id the terminal does not know still produces a refund request, but the refusal
            // must not be reported as a full refund.
            BL.CurrentTransaction.SetCustomField("cloverPayId", "NOSUCHPAYMENT");
            BL.Pay(1);
            BL.DeleteLastTransaction();
            Assert.Contains("POST /connect/v1/payments/NOSUCHPAYMENT/refunds", till.Terminal);
            Assert.DoesNotContain("INFO: Full Refund success！", BL.Messages);
        }

        [Fact]
        public void DuplicatePaymentIsRefunded()
        {
            var till = new Till();
            string id = PaymentAtTheTerminal(till, 700);
            // The payment is passed inside a payment object, the shape in which duplicatePayRefund
            // reads its id.
            till.Plugin.duplicatePayRefund(JsonParser.Parse("{\"payment\": {\"id\": \"" + id + "\"}}"));
            Assert.Contains("SCREEN: Refunded 700 of payment " + id, till.Terminal);
            Assert.Contains("INFO: duplicate-pay refund success！", till.Plugin.BL.Messages);
        }

        [Fact]
        public void ScreensControlAndReceipts()
        {
            var till = new Till();
            var cdp = till.Plugin.cloverDeviceParameter;
            var api = new CloverFunction();
            string id = PaymentAtTheTerminal(till, 300);
            // All seven screen, control and receipt calls must return status 200 in their result
            // objects.
            foreach (JsonObject result in new[] { api.showWelcome(cdp), api.showThankYou(cdp), api.resetDevice(cdp), api.cancelOperation(cdp), api.displayMessage(cdp),
                api.printReceipt(cdp, id, new JsonObject()), api.printRefundReceipt(cdp, id, new JsonObject()) })
                Assert.Equal(200, result["StatusCode"]);
            // The trailing newline makes sure the log line holds the welcome text alone.
            Assert.Contains("SCREEN: Welcome\n", till.Terminal);
            Assert.Contains("SCREEN: Hello,This is a test for clover device\n", till.Terminal);
            Assert.Contains("SCREEN: Printing the receipt of payment " + id, till.Terminal);
            // An unknown payment id must come back as a 404 result that carries the terminal's
            // message instead of throwing.
            JsonObject unknown = api.printReceipt(cdp, "NOSUCHPAYMENT", new JsonObject());
            Assert.Equal(404, unknown["StatusCode"]);
            Assert.Equal("Payment NOSUCHPAYMENT not found", unknown["message"]);
        }

        [Fact]
        public void EcommerceRefundGoesToTheConfiguredService()
        {
            var till = new Till();
            string id = PaymentAtTheTerminal(till, 900);
            Environment.SetEnvironmentVariable("CLOVER_ECOMMERCE_REFUND_URL", "https://localhost:" + till.Port + "/CloverInteraction_Refund.aspx");
            JsonObject result = new CloverFunction().ecommerceRefund(JsonParser.Parse("{\"paymentId\": \"" + id + "\"}"));
            Assert.Equal(900, ((JsonObject)result["refund"])["amount"]);
            Assert.Contains("SCREEN: Refunded 900 of payment " + id, till.Terminal);
        }

        /// <summary>
        /// checkConnect shows a modal message box, so it runs on a task while the test reads the
        /// box's single label, closes it on its UI thread and waits up to 10 seconds for the check
        /// to end.
        /// </summary>
        private static string ConnectionDialog(EntyPoint plugin)
        {
            Task check = Task.Run(() => plugin.checkConnect(null, null));
            var dialog = Till.Dialog<CheckConnectMessageBoxForm>();
            string message = dialog.Controls.OfType<Label>().Single().Text;
            dialog.Invoke(new Action(dialog.Close));
            Assert.True(check.Wait(10000));
            return message;
        }

        [Fact]
        public void ConnectionCheckShowsTheTerminalsAnswerOrThatNothingAnswers()
        {
            var till = new Till();
            // A wrong token still reaches the terminal, whose refusal text is shown as it is.
            till.Plugin.cloverDeviceParameter.api_token = "wrong-token";
            Assert.Equal("Unauthorized: unknown token or device", ConnectionDialog(till.Plugin));
            // With port 1 no terminal answers, so the dialog shows the plugin's own connection
            // message.
            till.Plugin.cloverDeviceParameter.clover_port = "1";
            Assert.Equal("Please Check Credit Card Terminal Connection!", ConnectionDialog(till.Plugin));
        }
    }
}
