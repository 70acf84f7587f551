/*
 * Connects the point-of-sale front end to a Clover card terminal over the helper's HTTP calls,
 * covering card sales, card-not-present sales, full and partial refunds, receipt details and
 * periodic terminal connectivity checks. Register subscribes the handlers, and PM_OnDataAvailable
 * must then load cloverConfig and cloverDeviceParameter, because every other handler reads them. A
 * sale runs from PM_OnBeforeKeyPress: the UI thread shows a waiting dialog while a background task
 * reads the tip, sends the payment, adds a tip article and records the result through
 * cloverTransToLocalDB. Deleting or modifying a transaction either refunds Clover payments at once
 * or stores the Clover payment id in payment_Id, which PM_OnBeforeAddPayment uses for a later
 * partial refund. The cancelFlag field is shared between the dialog on the UI thread and the
 * background sale task.
 */
using System;
using System.Windows.Forms;
using TCPOS.DbHelper;
using TCPOS.FrontEnd.Devices;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.BusinessLogic.Plugins;
using System.Text.RegularExpressions;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.Debug;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Diagnostics;
using System.Timers;
using TCPOS.Utilities;
using System.Threading;
using System.Reflection;
using Trace = TCPOS.Debug.Trace;

namespace Plugin.Clover.FrontEnd
{
    /// <summary>
    /// Plugin entry object created by the host; one instance holds all Clover state and receives
    /// every subscribed event.
    /// </summary>
    public class EntyPoint : IPlugin
    {
        /// <summary>
        /// Clover payment id kept between a partial delete/modify
        /// (PM_OnBeforeDeleteModifyTransaction) and the negative-total payment that triggers the
        /// refund in PM_OnBeforeAddPayment; it is cleared only after a refund reply that contains
        /// "refund".
        /// </summary>
        public string payment_Id = "";
        /// <summary>
        /// Set to the registering instance in Register, giving static access to the plugin.
        /// </summary>
        public static EntyPoint Plugin { get; set; }
        public TCPOS.FrontEnd.BusinessLogic.BLogic BL;
        /// <summary>
        /// Row read from clover_payment in PM_OnDataAvailable; it holds the payment id, tip article
        /// id, dialog timeout, OAuth settings and check interval, and stays null until that handler
        /// runs.
        /// </summary>
        public CloverConfig cloverConfig { get; set; }
        /// <summary>
        /// Merchant, token and terminal address values for this till and shop, loaded in
        /// PM_OnDataAvailable and passed to every CloverFunction call.
        /// </summary>
        public CloverDeviceParameter cloverDeviceParameter { get; set; }
        /// <summary>
        /// Connectivity timer, wired to checkConnect and started in PM_OnDataAvailable; a
        /// System.Timers.Timer without a synchronizing object raises Elapsed on a thread-pool
        /// thread.
        /// </summary>
        public System.Timers.Timer aTimer = new System.Timers.Timer();
        /// <summary>
        /// Reset to 0 when a sale starts and set to 1 by the UI thread when the waiting dialog
        /// returns No or Cancel; the background sale task reads it just before sending the pay
        /// request and, in the card sale, before cancelling after a failed tip read.
        /// </summary>
        private int cancelFlag = 0;


        /// <summary>
        /// Stores this instance and the business-logic object, then subscribes the six handlers;
        /// configuration is not loaded here, so handlers that touch cloverConfig depend on
        /// PM_OnDataAvailable having run.
        /// </summary>
        public void Register(TCPOS.FrontEnd.BusinessLogic.BLogic BL, PluginManager PM)
        {
            EntyPoint.Plugin = this;
            this.BL = BL;
            PM.OnBeforeKeyPress += PM_OnBeforeKeyPress;
            PM.OnDataAvailable += PM_OnDataAvailable;
            PM.OnBeforeDeleteModifyTransaction += PM_OnBeforeDeleteModifyTransaction;
            PM.OnSerializeToPrinterTransItemInElement += PM_OnSerializeToPrinterTransItemInElement;
            PM.OnBeforeAddPayment += PM_OnBeforeAddPayment;
            PM.OnAfterManualChangeItemQuantityOrPrice += PM_OnAfterManualChangeItemQuantityOrPrice;
        }


        /// <summary>
        /// Runs only for the configured Clover payment while the transaction total is negative: it
        /// sends a refund of the absolute total to the terminal against payment_Id. discardPayment
        /// is left unchanged, so the POS adds the payment whatever the refund outcome.
        /// </summary>
        private void PM_OnBeforeAddPayment(DbPayment payment, ref bool discardPayment)
        {
            // Reads cloverConfig, so the data-available handler must have loaded it before any
            // payment is added.
            if (payment.ID == cloverConfig.clover_payment_id)
            {
                if (BL.CurrentTransaction.Total < 0)
                {
                    try
                    {
                        // The payment type is switched before the refund call, so it stays
                        // CashOrCheck even if the call throws.
                        payment.Type = DbPayment.PaymentType.CashOrCheck;
                        JsonObject refundRequest = new JsonObject();
                        // The amount goes to Clover in hundredths of the currency unit; a total of
                        // -5.25 gives Abs(-5.25) * 100 = 525.
                        refundRequest["amount"] = System.Math.Abs(BL.CurrentTransaction.Total) * 100;
                        string uuid = Guid.NewGuid().ToString();
                        Trace.Log("******** Partial Refund PaymentId ********" + Environment.NewLine + payment_Id);
                        Trace.Log("******** Partial Refund Request ********" + Environment.NewLine + refundRequest.ToString());
                        CloverFunction httpApi = new CloverFunction();
                        // payment_Id was set by the partial branch of
                        // PM_OnBeforeDeleteModifyTransaction, from the Clover payment or the
                        // transaction's cloverPayId.
                        JsonObject refundResult = httpApi.refund(cloverDeviceParameter, uuid, payment_Id, refundRequest);
                        Trace.Log("******** Partial Refund Result ********" + Environment.NewLine + refundResult.ToString());
                        // Success is judged only by a "refund" field in the reply; any other reply
                        // shows nothing and keeps payment_Id for a later attempt.
                        if (refundResult.ContainsField("refund"))
                        {
                            // After a successful refund the id is cleared, so a further refund
                            // needs another partial delete/modify to set it again.
                            payment_Id = "";
                            BL.MsgInfo("Partial Refund success！", Int32.MaxValue);
                            // Blocks the calling thread for one second before switching the
                            // terminal back to its welcome screen.
                            Thread.Sleep(1000);
                            httpApi.showWelcome(cloverDeviceParameter);
                            Trace.Log("******** Partial Refund success ********");
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors from the HTTP call are shown and logged; the payment itself is
                        // still added by the host.
                        BL.MsgError(e.Message, Int32.MaxValue);
                        Trace.Log(e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Adds Clover details to the printed receipt for payment items that carry an "Amount"
        /// custom field, which in this code only cloverTransToLocalDB sets. A positive payment
        /// writes a Clover-Info element with the stored card fields; a zero or negative payment
        /// writes a Partial-Refund element only when the stored Amount exceeds the payment's
        /// absolute amount.
        /// </summary>
        private void PM_OnSerializeToPrinterTransItemInElement(XmlStringWriter writer, TCPOS.FrontEnd.BusinessLogic.TransItem item)
        {
            if (item.ItemType == TCPOS.FrontEnd.BusinessLogic.TransItem.ItemTypes.Payment)
            {
                Trace.Log("item is TransPayment");
                var payment = item as TransPayment;
                // Payments without the "Amount" custom field, such as ones not recorded from a
                // Clover reply, add nothing to the receipt.
                if (payment.GetCustomField("Amount") != null)
                {
                    if (payment.Amount > 0)
                    {
                        Trace.Log("***** Clover-Info-Receipt *****");
                        writer.WriteStartElement("Clover-Info");
                        // The stored Amount is the raw sum of amount, tip and tax from the Clover
                        // reply, in hundredths, not the payment's currency amount.
                        writer.WriteField("Amount", payment.GetCustomField("Amount")?.ToString());
                        Trace.Log(payment.GetCustomField("Amount")?.ToString());
                        writer.WriteField("CardType", payment.GetCustomField("cardType")?.ToString());
                        Trace.Log(payment.GetCustomField("cardType")?.ToString());
                        writer.WriteField("CardNo", payment.GetCustomField("CardNo")?.ToString());
                        writer.WriteField("EntryType", payment.GetCustomField("EntryType")?.ToString());
                        Trace.Log(payment.GetCustomField("EntryType")?.ToString());
                        writer.WriteField("AuthCode", payment.GetCustomField("AuthCode")?.ToString());
                        Trace.Log(payment.GetCustomField("AuthCode")?.ToString());
                        writer.WriteField("ReferenceId", payment.GetCustomField("ReferenceId")?.ToString());
                        Trace.Log(payment.GetCustomField("ReferenceId")?.ToString());
                        writer.WriteEndElement();
                    }
                    else
                    {
                        // Compares the stored hundredths value, rounded to an int, with the
                        // payment amount in currency units; a stored 2000 against a payment of -5
                        // gives 2000 > 5, so the Partial-Refund element is written.
                        if (Convert.ToInt32(payment.GetCustomField("Amount")) > System.Math.Abs(payment.Amount))
                        {
                            Trace.Log("***** Partial-Refund-Receipt *****");
                            writer.WriteStartElement("Partial-Refund");
                            // The refund element carries the payment's own (negative) amount
                            // rather than the stored Clover amount.
                            writer.WriteField("Amount", payment.Amount);
                            Trace.Log(payment.GetCustomField("Amount")?.ToString());
                            writer.WriteField("CardType", payment.GetCustomField("cardType")?.ToString());
                            Trace.Log(payment.GetCustomField("cardType")?.ToString());
                            writer.WriteField("CardNo", payment.GetCustomField("CardNo")?.ToString());
                            writer.WriteEndElement();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// After a manual quantity or price change on an article, adds VAT to any article whose
        /// total is negative, then recalculates and redraws the transaction.
        /// </summary>
        private void PM_OnAfterManualChangeItemQuantityOrPrice(TCPOS.FrontEnd.BusinessLogic.TransItem item)
        {
            if (item is TransArticle article)
            {
                Trace.Log("SelectedArticle_RefundPrice:" + article.TotalPrice.ToString());
                if (article.TotalPrice < 0)
                {
                    // The tax has the sign of the price, so -10.00 at 8% gives tax -0.80 and a new
                    // total of -10.80; each call applies the factor to the current TotalPrice.
                    decimal tax = article.TotalPrice * (article.VatPercent / 100m);
                    article.TotalPrice = article.TotalPrice + tax;
                    // Totals are recalculated before the refresh so the displayed items reflect
                    // the changed article price.
                    BL.CurrentTransaction.CalculateTransTotal();
                    BL.RefreshTransactionItems(false);
                }
            }
        }


        /// <summary>
        /// Loads the Clover settings and this till's terminal parameters once data is available,
        /// logs the plugin version and starts the repeating connectivity check.
        /// </summary>
        private void PM_OnDataAvailable()
        {
            cloverConfig = BL.DB.SelectObject<CloverConfig>("select * from clover_payment", false);
            // The join picks the shop's merchant id and API token together with the till's
            // terminal id, POS id, address and port, filtered on the current till and shop ids.
            cloverDeviceParameter = BL.DB.SelectObject<CloverDeviceParameter>("select s.merchantid, s.apitoken, t.clover_device_id, t.clover_pos_id, t.clover_ip, t.clover_port from tills t left join shops s on s.id = t.shop_id where  t.id = " + BL.DB.Till.ID + " and s.id = " + BL.DB.Shop.ID, false);
            // Reads the assembly's file version; indexing element 0 expects the attribute to be
            // present on the assembly.
            object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
            Trace.Log("******** Version ********" + Environment.NewLine + ((AssemblyFileVersionAttribute)attributes[0]).Version);
            aTimer.Elapsed += new ElapsedEventHandler(checkConnect);
            int interval = cloverConfig.checkConnectInterval;
            // The configured interval is in minutes and Timer.Interval in milliseconds, so 5
            // becomes 5 * 60 * 1000 = 300000; Interval must be greater than zero, so a value of 0
            // or less makes this assignment throw.
            aTimer.Interval = interval * 60 * 1000;
            // AutoReset makes the check repeat every interval instead of running once.
            aTimer.AutoReset = true;
            aTimer.Enabled = true;
        }


        /// <summary>
        /// Handles function code 2272 only: parameter 0 runs a terminal card sale, 1 opens the
        /// OAuth authorize page, and 2 runs a card-not-present sale. processed is left unchanged,
        /// so the host still handles the key afterwards.
        /// </summary>
        public void PM_OnBeforeKeyPress(TCPOS.FrontEnd.DataClasses.KeyData key, ref Boolean processed)
        {
            if (key.FunctionCode == 2272)
            {
                if (key.FunctionParameter == 0)
                {
                    // Clears any cancel left by an earlier sale so the new background task is
                    // allowed to send its pay request.
                    cancelFlag = 0;
                    // A sale is started only while something is still owed; otherwise the user
                    // sees a message instead.
                    if (BL.CurrentTransaction.AmountToPay() > 0)
                    {
                        Trace.Log("***** Begin Card Sale *****");
                        CloverFunction httpApi = new CloverFunction();
                        JsonObject payRequest = new JsonObject();
                        JsonObject tipRequest = new JsonObject();
                        try
                        {
                            // The sale starts only if the terminal reports connected as the string
                            // "true"; any other value skips the sale without a message.
                            JsonObject con = httpApi.verifyConnectivity(cloverDeviceParameter);
                            if (con["connected"].ToString() == "true")
                            {
                                // The dialog is created with the configured timeout before the
                                // task starts, because the task calls ChangeCancelButtonStatus and
                                // CloseDialog on it.
                                WaittingForm waitForm = new WaittingForm(BL, cloverConfig.time_out, "Please Waiting....", 2, 3);
                                // The terminal calls run on a background task so the UI thread can
                                // sit in waitForm.ShowDialog below; the task ends the dialog with
                                // CloseDialog.
                                Task.Factory.StartNew(() =>
                                {
                                    // The tip prompt is based on the transaction total in
                                    // hundredths, e.g. 12.34 becomes 1234.
                                    tipRequest["baseAmount"] = BL.CurrentTransaction.Total * 100;
                                    Trace.Log("***** Clover Tip Request *****" + Environment.NewLine + tipRequest.ToString());
                                    JsonObject tip = httpApi.readTip(cloverDeviceParameter, tipRequest);
                                    // A "response" field means a tip value came back from the
                                    // terminal; that value is in hundredths and is divided by 100
                                    // when added as an article.
                                    if (tip.ContainsField("response"))
                                    {
                                        waitForm.ChangeCancelButtonStatus();
                                        Trace.Log("***** Clover GetTip Success *****" + Environment.NewLine + tip["response"].ToString());
                                        Random rd = new Random();
                                        DateTime dt = DateTime.Now;
                                        // Takes the current time in the culture's default format
                                        // and removes slashes, colons and spaces to get a
                                        // digit-and-letter stamp for the external payment id.
                                        var dataFlag = dt.ToString().Replace("/", "").Replace(":", "").Replace(" ", "");
                                        Trace.Log("currentTime: " + dt.ToString());
                                        Trace.Log("dataFlag: " + dataFlag);
                                        // rd.Next(1, 100) yields 1 to 99, appended to the stamp to
                                        // form externalPaymentId.
                                        var ranNum = dataFlag + rd.Next(1, 100).ToString();
                                        Trace.Log("externalPaymentId: " + ranNum);
                                        // One uuid is created per sale and reused for the offline
                                        // retry below, so both requests carry the same id.
                                        string uuid = Guid.NewGuid().ToString();
                                        // Items are refreshed and totals recalculated before
                                        // AmountToPay is read, so the requested amount matches the
                                        // current transaction.
                                        BL.RefreshTransactionItems(false);
                                        BL.CurrentTransaction.CalculateTransTotal();
                                        // The sale amount excludes the tip, which is sent
                                        // separately in tipAmount; tax is sent in hundredths too,
                                        // e.g. 0.80 becomes 80.
                                        payRequest["amount"] = BL.CurrentTransaction.AmountToPay() * 100;
                                        payRequest["externalPaymentId"] = ranNum;
                                        payRequest["taxAmount"] = BL.CurrentTransaction.TaxTotal * 100;
                                        payRequest["tipAmount"] = (int)tip["response"];
                                        payRequest["final"] = true;
                                        Trace.Log("***** Clover Pay Request *****" + Environment.NewLine + payRequest.ToString());
                                        try
                                        {
                                            // If the user cancelled the dialog while the tip was
                                            // being read, no payment is sent; the finally block
                                            // still closes the dialog.
                                            if (cancelFlag != 1)
                                            {
                                                Trace.Log("***** Begin Call Pay interface *****");
                                                JsonObject payResult = httpApi.salesPay(cloverDeviceParameter, uuid, payRequest);
                                                Trace.Log("***** Pay Result From interface *****" + Environment.NewLine + payResult.ToString());
                                                // A sale counts as paid only when the reply holds a
                                                // payment object whose result is the string
                                                // "SUCCESS".
                                                if (payResult.ContainsField("payment") && ((JsonObject)payResult["payment"])["result"].ToString() == "SUCCESS")
                                                {
                                                    Trace.Log("******** Payment Result ********" + Environment.NewLine + ((JsonObject)payResult["payment"])["result"].ToString());
                                                    Trace.Log("***** Clover Card Sale Success *****");
                                                    // The dialog is closed before the tip article and
                                                    // payment are added; the finally block calls
                                                    // CloseDialog again afterwards.
                                                    waitForm.CloseDialog();
                                                    // The tip is added as an article before the payment
                                                    // so that the payment, which includes the tip,
                                                    // settles the total: amount 1000 and tip 150 give a
                                                    // 1.50 tip article and an 11.50 payment.
                                                    if ((int)tip["response"] > 0)
                                                    {
                                                        Trace.Log("***** Tip Article Price *****" + Environment.NewLine + (tip.GetDecimal("response") / 100).ToString());
                                                        AddArticle((tip.GetDecimal("response") / 100), 1, cloverConfig.tip_article_id);
                                                    }
                                                    Trace.Log("***** Call function cloverTransToLocalDB *****");
                                                    // Records the Clover payment on the transaction and,
                                                    // once nothing is left to pay, closes it.
                                                    cloverTransToLocalDB(payResult);
                                                }
                                                else if (payResult.ContainsField("issues") && ((JsonObject)payResult["issues"]).ContainsField("offline"))
                                                {
                                                    try
                                                    {
                                                        Trace.Log("***** Begin Offline Pay *****");
                                                        //setting offline
                                                        var offline_optionsstr = @"{

                                                                              ""offlineOptions"": 
                                                                             {
                                                                              ""forceOfflinePayment"": true
                                                                              }
                                                                           }";
                                                        // The parsed options replace deviceOptions in the
                                                        // request, turning on
                                                        // offlineOptions.forceOfflinePayment.
                                                        JsonObject offline_options = JsonParser.Parse(offline_optionsstr);
                                                        payRequest["deviceOptions"] = offline_options;
                                                        Trace.Log("***** Offline Pay Request *****" + Environment.NewLine + payRequest.ToString());
                                                        // The retry reuses the uuid and the amounts already
                                                        // in payRequest.
                                                        JsonObject offlineResponse = httpApi.salesPay(cloverDeviceParameter, uuid, payRequest);
                                                        Trace.Log("***** Offline Pay Result *****" + Environment.NewLine + offlineResponse.ToString());
                                                        if (offlineResponse.ContainsField("payment") && ((JsonObject)offlineResponse["payment"])["result"].ToString() == "SUCCESS")
                                                        {
                                                            if ((int)tip["response"] > 0)
                                                            {
                                                                AddArticle((tip.GetDecimal("response") / 100), 1, cloverConfig.tip_article_id);
                                                            }
                                                            cloverTransToLocalDB(offlineResponse);
                                                        }
                                                    }
                                                    catch (System.Net.WebException eb)
                                                    {
                                                        Trace.Log("***** Offline Pay Exception *****" + Environment.NewLine + eb.Message);
                                                    }
                                                }
                                                else
                                                {
                                                    // A failed reply that carries a "code" field cancels
                                                    // the terminal operation and returns it to the
                                                    // welcome screen; a reply without "code" only ends
                                                    // with the dialog being closed.
                                                    if (payResult.ContainsField("code"))
                                                    {
                                                        Trace.Log("***** PayResult include code *****");
                                                        Trace.Log("***** PayResult *****" + Environment.NewLine + payResult.ToString());
                                                        httpApi.cancelOperation(cloverDeviceParameter);
                                                        Thread.Sleep(1000);
                                                        httpApi.showWelcome(cloverDeviceParameter);
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception sendPayError)
                                        {
                                            BL.MsgError(sendPayError.Message, Int32.MaxValue);
                                            Trace.Log("***** Clover Card Pay Exception *****" + Environment.NewLine + sendPayError.Message);
                                        }
                                        finally
                                        {
                                            waitForm.CloseDialog();
                                        }
                                    }
                                    else
                                    {
                                        Trace.Log("Tip Error Send Welcome");
                                        if (cancelFlag != 1)
                                        {
                                            Trace.Log("not press cancel");
                                            httpApi.cancelOperation(cloverDeviceParameter);
                                        }
                                        Thread.Sleep(1000);
                                        httpApi.showWelcome(cloverDeviceParameter);
                                    }
                                });
                                // Blocks the UI thread until the task or the user closes the
                                // dialog.
                                waitForm.ShowDialog();
                                // No or Cancel from the dialog stops the background task only if
                                // it has not yet reached its cancelFlag check; the terminal is
                                // cancelled and reset either way.
                                if (waitForm.DialogResult == DialogResult.No || waitForm.DialogResult == DialogResult.Cancel)
                                {
                                    cancelFlag = 1;
                                    httpApi.cancelOperation(cloverDeviceParameter);
                                    Thread.Sleep(1000);
                                    httpApi.showWelcome(cloverDeviceParameter);
                                    Trace.Log("***** Push the cancel in waitting form *****");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Covers the connectivity check and the dialog; exceptions thrown
                            // inside the background task outside its own try are not caught here,
                            // since the task is not awaited.
                            Trace.Log("***** Begin Card Sale Exception *****" + Environment.NewLine + ex.ToString());
                            BL.MsgError(ex.Message, Int32.MaxValue);
                        }
                    }
                    else
                    {
                        BL.MsgInfo("Do not pay twice!", Int32.MaxValue);
                    }
                    
                }
                if (key.FunctionParameter == 1)
                {
                    // Builds the authorize URL from the configured base address, app id and
                    // callback address.
                    var url = cloverConfig.auth_url + "/oauth/authorize?client_id=" + cloverConfig.app_id + "&redirect_uri=" + cloverConfig.callback_url;
                    // Starts Chrome with the URL as its argument and a hidden window style.
                    ProcessStartInfo processStartInfo = new ProcessStartInfo("Chrome.exe");
                    processStartInfo.Arguments = url;
                    processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    Process process = new Process();
                    process.StartInfo = processStartInfo;
                    process.Start();
                }
                // Card-not-present sale: the same flow as parameter 0, but the request limits
                // entry to MANUAL with cardNotPresent set and is sent through noCardPay.
                if (key.FunctionParameter == 2)
                {
                    cancelFlag = 0;
                    if (BL.CurrentTransaction.AmountToPay() > 0)
                    {
                        Trace.Log("***** Begin Card Not Present Sale *****");
                        CloverFunction httpApi = new CloverFunction();
                        JsonObject payRequest = new JsonObject();
                        JsonObject device_options = new JsonObject();
                        JsonObject tipRequest = new JsonObject();
                        try
                        {
                            Trace.Log("***** CardNotPresent_verifyConnectivity *****");
                            JsonObject con = httpApi.verifyConnectivity(cloverDeviceParameter);
                            if (con["connected"].ToString() == "true")
                            {
                                Trace.Log("***** Connectivity is True *****");
                                // The waiting dialog and background task work as in the card sale
                                // above, including the cancelFlag handshake.
                                WaittingForm waitForm = new WaittingForm(BL, cloverConfig.time_out, "Please Waiting....", 2, 3);
                                Task.Factory.StartNew(() =>
                                {
                                    tipRequest["baseAmount"] = BL.CurrentTransaction.Total * 100;
                                    Trace.Log("***** TipRequest *****" + Environment.NewLine + tipRequest.ToString());
                                    JsonObject tip = httpApi.readTip(cloverDeviceParameter, tipRequest);
                                    Trace.Log("***** CardNotPresent_tipResult *****" + Environment.NewLine + tip.ToString());
                                    // A "response" field means the tip was read; its value is the
                                    // tip in hundredths.
                                    if (tip.ContainsField("response"))
                                    {
                                        //change button text
                                        waitForm.ChangeCancelButtonStatus();
                                        Random rd = new Random();
                                        DateTime dt = DateTime.Now;
                                        var dataFlag = dt.ToString().Replace("/", "").Replace(":", "").Replace(" ", "");
                                        Trace.Log("******** Current Time ********" + Environment.NewLine + dt.ToString());
                                        Trace.Log("******** Data Flag ********" + Environment.NewLine + dataFlag);
                                        var ranNum = dataFlag + rd.Next(1, 100).ToString();
                                        Trace.Log("******** External PaymentId ********" + Environment.NewLine + ranNum);
                                        string uuid = Guid.NewGuid().ToString();
                                        BL.RefreshTransactionItems(false);
                                        BL.CurrentTransaction.CalculateTransTotal();
                                        payRequest["amount"] = BL.CurrentTransaction.AmountToPay() * 100;
                                        payRequest["externalPaymentId"] = ranNum;
                                        payRequest["taxAmount"] = BL.CurrentTransaction.TaxTotal * 100;
                                        payRequest["tipAmount"] = (int)tip["response"];
                                        payRequest["final"] = true;
                                        // Card entry is limited to manual keying on the terminal
                                        // for this sale.
                                        JsonArray cardEntryMethods = new JsonArray() { "MANUAL" };
                                        device_options["cardEntryMethods"] = cardEntryMethods;
                                        device_options["cardNotPresent"] = true;
                                        payRequest["deviceOptions"] = device_options;
                                        Trace.Log("***** NoCardPay-Request *****" + Environment.NewLine + payRequest.ToString());
                                        try
                                        {
                                            if (cancelFlag != 1)
                                            {
                                                // The pay request is skipped if the user has already
                                                // cancelled the dialog.
                                                JsonObject payResult = httpApi.noCardPay(cloverDeviceParameter, uuid, payRequest);
                                                if (payResult.ContainsField("payment") && ((JsonObject)payResult["payment"])["result"].ToString() == "SUCCESS")
                                                {
                                                    if (((JsonObject)payResult["payment"])["result"].ToString() == "SUCCESS")
                                                    {
                                                        Trace.Log("***** NoCard Pay Result *****" + Environment.NewLine + payResult.ToString());
                                                        Trace.Log("***** NoCard Sale Success *****");
                                                        // The tip article is added before the payment so the
                                                        // payment, which includes the tip, settles the
                                                        // total.
                                                        if ((int)tip["response"] > 0)
                                                        {
                                                            AddArticle((tip.GetDecimal("response") / 100), 1, cloverConfig.tip_article_id);
                                                            Trace.Log("***** Add Tip Article *****" + Environment.NewLine + (tip.GetDecimal("response") / 100).ToString());
                                                        }
                                                        Trace.Log("***** Call function cloverTransToLocalDB *****");
                                                        // Records the payment and closes the transaction
                                                        // once nothing is left to pay; the dialog is closed
                                                        // in the finally block.
                                                        cloverTransToLocalDB(payResult);
                                                    }
                                                }
                                                else if (payResult.ContainsField("issues") && ((JsonObject)payResult["issues"]).ContainsField("offline"))
                                                {
                                                    try
                                                    {
                                                        Trace.Log("***** Begin Offline Pay *****");
                                                        //setting offline
                                                        var offline_optionsstr = @"{

                                                                              ""offlineOptions"": 
                                                                             {
                                                                              ""forceOfflinePayment"": true
                                                                              }
                                                                           }";
                                                        JsonObject offline_options = JsonParser.Parse(offline_optionsstr);
                                                        // Replacing deviceOptions drops cardEntryMethods and
                                                        // cardNotPresent, so the offline retry carries only
                                                        // the offline option.
                                                        payRequest["deviceOptions"] = offline_options;
                                                        Trace.Log("***** Offline Pay Request *****" + Environment.NewLine + payRequest.ToString());
                                                        // The offline retry is sent through salesPay with
                                                        // the same uuid rather than through noCardPay.
                                                        JsonObject offlineResponse = httpApi.salesPay(cloverDeviceParameter, uuid, payRequest);
                                                        Trace.Log("***** Offline Pay Result *****" + Environment.NewLine + offlineResponse.ToString());
                                                        if (offlineResponse.ContainsField("payment") && ((JsonObject)offlineResponse["payment"])["result"].ToString() == "SUCCESS")
                                                        {
                                                            if ((int)tip["response"] > 0)
                                                            {
                                                                AddArticle((tip.GetDecimal("response") / 100), 1, cloverConfig.tip_article_id);
                                                            }
                                                            cloverTransToLocalDB(offlineResponse);
                                                        }
                                                    }
                                                    catch (System.Net.WebException eb)
                                                    {
                                                        Trace.Log("***** Offline Pay Exception *****" + Environment.NewLine + eb.Message);
                                                    }
                                                }
                                                else
                                                {
                                                    // A failed reply with a "code" field cancels the
                                                    // terminal operation and resets it to the welcome
                                                    // screen.
                                                    if (payResult.ContainsField("code"))
                                                    {
                                                        httpApi.cancelOperation(cloverDeviceParameter);
                                                        Thread.Sleep(1000);
                                                        httpApi.showWelcome(cloverDeviceParameter);
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception sendPayError)
                                        {
                                            // Exceptions while sending are logged with their full
                                            // text and shown to the user.
                                            Trace.Log("***** Clover No Card Pay Exception *****" + Environment.NewLine + sendPayError.ToString());
                                            BL.MsgError(sendPayError.Message, Int32.MaxValue);
                                        }
                                        finally
                                        {
                                            waitForm.CloseDialog();
                                        }
                                    }
                                    else
                                    {
                                        Trace.Log("Tip Error Send Welcome");
                                        // Unlike the card sale, a missing tip response cancels the
                                        // terminal whether or not the user has already cancelled.
                                        httpApi.cancelOperation(cloverDeviceParameter);
                                        Thread.Sleep(1000);
                                        httpApi.showWelcome(cloverDeviceParameter);
                                    }
                                });
                                waitForm.ShowDialog();
                                // No or Cancel marks the sale as cancelled for the background task
                                // and resets the terminal.
                                if (waitForm.DialogResult == DialogResult.No || waitForm.DialogResult == DialogResult.Cancel)
                                {
                                    cancelFlag = 1;
                                    httpApi.cancelOperation(cloverDeviceParameter);
                                    Thread.Sleep(1000);
                                    httpApi.showWelcome(cloverDeviceParameter);
                                    Trace.Log("***** Push the cancel in waitting form *****");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Covers the connectivity check and dialog; errors from the background
                            // task are handled inside the task.
                            Trace.Log("***** Begin Clover No Card Sale Exception *****" + Environment.NewLine + ex.ToString());
                            BL.MsgError(ex.Message, Int32.MaxValue);
                        }
                    }
                    else
                    {
                        BL.MsgInfo("Do not pay twice!", Int32.MaxValue);
                    }
                }
            }
        }




        /// <summary>
        /// For a total delete, refunds in full every Clover payment that carries a paymentId, and
        /// also the transaction-level cloverPayId. For other delete types, stores the Clover
        /// payment id in payment_Id for a later partial refund in PM_OnBeforeAddPayment.
        /// abortOperation is left unchanged, so the delete goes ahead even when a refund fails.
        /// </summary>
        public void PM_OnBeforeDeleteModifyTransaction(TCPOS.FrontEnd.BusinessLogic.Transaction transaction, TCPOS.FrontEnd.BusinessLogic.TransactionResumeData.DeleteTypes deleteType, Boolean interactive, ref Boolean abortOperation)
        {
            // One request object is shared by all refunds in this call; each sets the same
            // fullRefund flag.
            JsonObject refundRequest = new JsonObject();
            TransPayment[] payments = transaction.GetPayments(null);
            if (deleteType == TCPOS.FrontEnd.BusinessLogic.TransactionResumeData.DeleteTypes.Total)
            {
                foreach (TransPayment payitem in payments)
                {
                    // Only payments recorded through cloverTransToLocalDB carry the paymentId
                    // custom field, so other payments of the Clover type are skipped.
                    if (payitem.Data.ID == cloverConfig.clover_payment_id && payitem.GetCustomField("paymentId") != null)
                    {
                        try
                        {
                            // Each refund gets its own uuid.
                            string uuid = Guid.NewGuid().ToString();
                            refundRequest["fullRefund"] = true;
                            string pid = payitem.GetCustomField("paymentId").ToString();
                            Trace.Log("******** Refund paymentId ******** " + pid);
                            Trace.Log("******** Refund Request ******** " + refundRequest.ToString());
                            CloverFunction httpApi = new CloverFunction();
                            JsonObject refundResult =  httpApi.refund(cloverDeviceParameter, uuid, pid, refundRequest);
                            Trace.Log("******** Full Refund ********* " + refundResult.ToString());
                            // A reply without a "refund" field shows nothing, and the loop moves
                            // on to the next payment.
                            if (refundResult.ContainsField("refund"))
                            {
                                BL.MsgInfo("Full Refund success！", Int32.MaxValue);
                                Thread.Sleep(1000);
                                httpApi.showWelcome(cloverDeviceParameter);
                            }
                        }
                        catch (Exception e)
                        {
                            BL.MsgError(e.Message, Int32.MaxValue);
                            Trace.Log("******** Exception ********" + Environment.NewLine + e.Message);
                        }

                    }
                }
                // A transaction-level cloverPayId is refunded in full as well, separately from the
                // payment items.
                if (!string.IsNullOrEmpty(SafeConvert.ToString(transaction.GetCustomField("cloverPayId"))))
                {
                    Trace.Log("******** Kiosk Refund ********");
                    Trace.Log("******** Clover PayId *********" + Environment.NewLine + SafeConvert.ToString(transaction.GetCustomField("cloverPayId")));
                    try
                    {
                        string uuid = Guid.NewGuid().ToString();
                        refundRequest["fullRefund"] = true;
                        string pid = transaction.GetCustomField("cloverPayId").ToString();
                        Trace.Log("******** Kiosk Refund PaymentId ********" + Environment.NewLine + pid);
                        Trace.Log("******** Kiosk Refund Request *********" + Environment.NewLine + refundRequest.ToString());
                        CloverFunction httpApi = new CloverFunction();
                        JsonObject refundResult = httpApi.refund(cloverDeviceParameter, uuid, pid, refundRequest);
                        Trace.Log("******** Kiosk Full Refund ********" + Environment.NewLine + refundResult.ToString());
                        if (refundResult.ContainsField("refund"))
                        {
                            BL.MsgInfo("Full Refund success！", Int32.MaxValue);
                            Thread.Sleep(1000);
                            httpApi.showWelcome(cloverDeviceParameter);
                        }
                    }
                    catch (Exception e)
                    {
                        BL.MsgError(e.Message, Int32.MaxValue);
                        Trace.Log("******** Exception ********" + Environment.NewLine + e.Message);
                    }
                }
            }
            else
            {
                // For a non-total delete no refund is sent here; the id is only remembered for the
                // negative payment that follows.
                Trace.Log("******** Reund is partial refund ********");
                foreach (TransPayment payitem in payments)
                {
                    if (payitem.Data.ID == cloverConfig.clover_payment_id)
                    {
                        // If several Clover payments exist, the last one wins; unlike the total
                        // branch, paymentId is not checked for null, so a Clover payment without
                        // it raises NullReferenceException here.
                        payment_Id = payitem.GetCustomField("paymentId").ToString();
                        Trace.Log("******** partial refund payment_Id ********" + Environment.NewLine + payment_Id);
                    }
                }
                // A transaction-level cloverPayId, when present, overrides the id taken from the
                // payments.
                if (!string.IsNullOrEmpty(SafeConvert.ToString(transaction.GetCustomField("cloverPayId"))))
                {
                    payment_Id = transaction.GetCustomField("cloverPayId").ToString();
                }
            }
        }

        /// <summary>
        /// Adds a single-price article line to the current transaction at the given unit price,
        /// then refreshes the display and recalculates the totals; a zero price adds nothing.
        /// </summary>
        public void AddArticle(decimal UnitPrice, int quantity, int articleID)
        {
            TCPOS.FrontEnd.DataClasses.DbPrice dbPrice = new TCPOS.FrontEnd.DataClasses.DbPrice();
            dbPrice.Price = UnitPrice;
            if (dbPrice.Price != 0)
            {
                // The article is built with a one-element price array holding the given price, and
                // its unit and total price are then set directly; quantity 1 at 1.50 gives a total
                // of 1.50.
                TCPOS.FrontEnd.DataClasses.DbPrice[] prices = new TCPOS.FrontEnd.DataClasses.DbPrice[] { dbPrice };
                TransArticle tarticle = new TransArticle(BL.CurrentTransaction, BL.DB.GetArticleByID(articleID), prices);
                tarticle.Quantity = quantity;
                tarticle.UnitPrice = UnitPrice;
                tarticle.TotalPrice = quantity * UnitPrice;
                BL.CurrentTransaction.AddItem(tarticle);
                BL.RefreshTransactionItems(false);
                BL.CurrentTransaction.CalculateTransTotal();
            }
        }

        /// <summary>
        /// Returns true if the text contains, anywhere, three digits (optionally in parentheses),
        /// three digits and four digits with optional dashes or spaces, e.g. "123-456-7890"; the
        /// pattern has no anchors, so longer text around the digits still matches.
        /// </summary>
        public bool regexMobile(string phone)
        {
            Regex regex = new Regex(@"\(?\d{3}\)?-? *\d{3}-? *-?\d{4}");
            return regex.IsMatch(phone);
        }

        public bool regexEmail(string mail)
        {
            Regex regex = new Regex(@"^(\w)+(\.\w)*@(\w)+((\.\w+)+)$");
            return regex.IsMatch(mail);
        }

        /// <summary>
        /// Timer callback: asks the terminal for connectivity and shows a modal message when the
        /// reply lacks a "connected" field or the call throws. A "connected" field with any value
        /// shows nothing. Because the timer auto-resets, Elapsed can fire again while an earlier
        /// dialog is still open.
        /// </summary>
        public void checkConnect(object sender, ElapsedEventArgs e)
        {
            CloverFunction httpApi = new CloverFunction();
            try
            {
                JsonObject result = httpApi.verifyConnectivity(cloverDeviceParameter);
                if (!result.ContainsField("connected"))
                {
                    // The message shown is the terminal reply's own "message" text.
                    CheckConnectMessageBoxForm messageBoxForm = new CheckConnectMessageBoxForm(result["message"].ToString(), 2, 3);
                    messageBoxForm.ShowDialog();
                }
            }
            catch (Exception)
            {
                // Any exception, including a failed HTTP call, shows a fixed prompt to check the
                // terminal connection.
                CheckConnectMessageBoxForm messageBoxForm = new CheckConnectMessageBoxForm("Please Check Credit Card Terminal Connection!", 2, 3);
                messageBoxForm.ShowDialog();
            }
        }

        /// <summary>
        /// Finds Chrome's executable path from the registry: it takes the last HKEY_CLASSES_ROOT
        /// subkey whose name contains CHROMEHTML in any case, reads that key's open command and
        /// returns the text between its first pair of quotes. It returns an empty string when no
        /// such key exists, and null when the command value is missing or has no quote.
        /// </summary>
        public string GetChromePath()
        {
            RegistryKey key = Registry.ClassesRoot;
            string path = "";
            string keyValue = "";
            foreach (var item in key.GetSubKeyNames())
            {
                if (item.ToUpper().Contains("CHROMEHTML"))
                {
                    keyValue = item;
                }
            }
            if (!string.IsNullOrEmpty(keyValue))
            {
                path = Registry.GetValue(@"HKEY_CLASSES_ROOT\" + keyValue + @"\shell\open\command", null, null) as string;
                if (path != null)
                {
                    // For a command of "\"C:\\x\\chrome.exe\" --args", splitting on quotes gives
                    // an empty first piece and C:\x\chrome.exe as the second.
                    string[] pathArray = path.Split('"');
                    path = pathArray.Length >= 2 ? pathArray[1] : null;
                }
            }
            return path;
        }

        /// <summary>
        /// Turns a successful Clover pay reply into a TransPayment on the current transaction,
        /// storing the card details as custom fields that receipts and refunds read later. Once
        /// nothing remains to pay, it resets the terminal and runs the total key to finish the
        /// transaction.
        /// </summary>
        public void cloverTransToLocalDB(JsonObject payResult)
        {
            CloverFunction httpApi = new CloverFunction();
            // Reads the nested payment.cardTransaction object; the reply must contain both for the
            // casts to succeed.
            var cardType = ((JsonObject)((JsonObject)payResult["payment"])["cardTransaction"])["cardType"].ToString();
            Trace.Log("***** Clover Card Type *****" + Environment.NewLine + cardType);
            decimal pAmount = Convert.ToDecimal(((JsonObject)payResult["payment"])["amount"]);
            Trace.Log("***** Amount From PayResult *****" + Environment.NewLine + pAmount.ToString());
            decimal pTipAmount = Convert.ToDecimal(((JsonObject)payResult["payment"])["tipAmount"]);
            Trace.Log("***** TipAmount From PayResult *****" + Environment.NewLine + pTipAmount.ToString());
            decimal pTaxAmount = Convert.ToDecimal(((JsonObject)payResult["payment"])["taxAmount"]);
            Trace.Log("***** TaxAmount From PayResult *****" + Environment.NewLine + pTaxAmount.ToString());
            TransPayment payment = new TransPayment(BL.CurrentTransaction, BL.DB.GetPaymentByID(cloverConfig.clover_payment_id));
            // The payment amount is amount plus tip, converted from hundredths: 1000 and 150 give
            // 11.50, matching the tip article added earlier.
            payment.Amount = (pAmount + pTipAmount) / 100;
            Trace.Log("***** TransPayment payment.Amount *****" + Environment.NewLine + payment.Amount.ToString());
            Trace.Log("***** GetDecimalAmount *****" + Environment.NewLine + ((pAmount) / 100).ToString());
            // Transaction date, till and shop codes are stored alongside the Clover ids for later
            // lookup.
            payment.SetCustomField("tranDate", BL.CurrentTransaction.TransDate.ToString("yyyyMMddHHmmss"));
            payment.SetCustomField("tillNo", BL.DB.TillCode.ToString());
            payment.SetCustomField("shopCode", BL.DB.ShopCode.ToString());
            payment.SetCustomField("externalPaymentId", ((JsonObject)payResult["payment"])["externalPaymentId"].ToString());
            // The Clover payment id stored here is what PM_OnBeforeDeleteModifyTransaction later
            // refunds.
            payment.SetCustomField("paymentId", ((JsonObject)payResult["payment"])["id"].ToString());
            payment.SetCustomField("cardType", cardType);
            // Stores the raw sum of amount, tip and tax in hundredths, e.g. 1000 + 150 + 80 =
            // 1230; the receipt handler compares this value against the payment amount.
            payment.SetCustomField("Amount", pAmount + pTipAmount + pTaxAmount);
            string first6 = SafeConvert.ToString(((JsonObject)((JsonObject)payResult["payment"])["cardTransaction"])["first6"]);
            string last4 = SafeConvert.ToString(((JsonObject)((JsonObject)payResult["payment"])["cardTransaction"])["last4"]);
            // Masked card number: first six digits, six asterisks, then the last four digits.
            payment.SetCustomField("CardNo", first6 + "******" + last4);
            payment.SetCustomField("EntryType", ((JsonObject)((JsonObject)payResult["payment"])["cardTransaction"])["entryType"].ToString());
            payment.SetCustomField("AuthCode", ((JsonObject)((JsonObject)payResult["payment"])["cardTransaction"])["authCode"].ToString());
            payment.SetCustomField("ReferenceId", ((JsonObject)((JsonObject)payResult["payment"])["cardTransaction"])["referenceId"].ToString());
            // The credit-card authorization is attached only when the configured Clover payment
            // type is CreditCard.
            if (BL.DB.GetPaymentByID(cloverConfig.clover_payment_id).Type == DbPayment.PaymentType.CreditCard)
            {
                payment.CreditCardAuthorization = new TCPOS.FrontEnd.Devices.SharedInterfaces.CreditCardAuthorization()
                {
                    Amount = payment.Amount,
                    AuthorizationDateTime = DateTime.Now,
                    CardIdentifier = cardType,
                    CardType = "credit_card",
                    Committed = true,
                };
                payment.CreditCardAuthorization.CardNumber = payment.GetCustomField("CardNo")?.ToString();
                payment.CreditCardAuthorization.AuthorizationNumber = payment.GetCustomField("CardNo")?.ToString();
                payment.CreditCardAuthorization.AskSignature = false;
                payment.CreditCardAuthorization.CashBackAmount = 0;
                payment.CreditCardAuthorization.IsDebitCard = false;
                payment.CreditCardAuthorization.IsMerchantCopyPrinted = true;
                payment.CreditCardAuthorization.MerchantCopy = new System.Collections.Specialized.StringCollection() { "" };
                payment.CreditCardAuthorization.ReceiptCopy = new System.Collections.Specialized.StringCollection() { "" };
                payment.CreditCardAuthorization.Type = TCPOS.FrontEnd.Devices.SharedInterfaces.CreditCardAuthorization.AuthorizationType.Sale;
                payment.CreditCardAuthorization.OpenDrawer = false;
                // The issuer is assigned from the completed authorization before the payment type
                // is set to CashOrCheck.
                BL.CCM.AssignCreditCardIssuer(payment.CreditCardAuthorization);
                payment.Data.Type = DbPayment.PaymentType.CashOrCheck;
            }
            // The payment is added before AmountToPay is checked, so the check includes this
            // payment.
            BL.CurrentTransaction.AddItem(payment);
            Trace.Log("*****  Sale_AmountToPay() *****" + Environment.NewLine + BL.CurrentTransaction.AmountToPay().ToString());
            // Exactly zero left to pay closes the transaction; any remainder leaves it open for
            // more payments.
            if (BL.CurrentTransaction.AmountToPay() == 0)
            {
                Trace.Log("***** CLOVER TRANS FINISH *****");
                Thread.Sleep(1000);
                httpApi.showWelcome(cloverDeviceParameter);
                BL.ProcessTotalKey();
            }
        }

        /// <summary>
        /// Sends a full refund for the payment id found in a pay reply's payment object, showing a
        /// message and resetting the terminal when the reply contains "refund", and showing and
        /// logging any exception.
        /// </summary>
        public void duplicatePayRefund(JsonObject payResult)
        {
            try
            {
                Trace.Log("******** Duplicate_Pay_Refund ********");
                JsonObject duplicateRefundReq = new JsonObject();
                CloverFunction httpApi = new CloverFunction();
                string uuid = Guid.NewGuid().ToString();
                duplicateRefundReq["fullRefund"] = true;
                // The reply must contain a payment object with an id, or the cast and ToString
                // throw and land in the catch below.
                string pid = ((JsonObject)payResult["payment"])["id"].ToString();
                Trace.Log("******** Duplicate_Pay_PaymentID ********" + Environment.NewLine + pid);
                Trace.Log("******** Duplicate_Pay_Refund_Request ********" + Environment.NewLine + duplicateRefundReq.ToString());
                JsonObject duplicateRefundRes = httpApi.refund(cloverDeviceParameter, uuid, pid, duplicateRefundReq);
                Trace.Log("******** Duplicate_Pay_Refund_Result ********" + Environment.NewLine + duplicateRefundRes.ToString());
                if (duplicateRefundRes.ContainsField("refund"))
                {
                    BL.MsgInfo("duplicate-pay refund success！", Int32.MaxValue);
                    Thread.Sleep(1000);
                    httpApi.showWelcome(cloverDeviceParameter);
                }
            }
            catch (Exception e)
            {
                BL.MsgError(e.Message, Int32.MaxValue);
                Trace.Log(e.Message);
            }
        }
    }
}
