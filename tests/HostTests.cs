/*
 * xUnit tests that check the plug-in through the host's events and objects. The first goes through
 * Program.Start with a fresh temporary DB. It checks the settings the plug-in has read and its
 * connection timer. The others take a plug-in from Till and call its BL directly or the plug-in's
 * own checks. They cover the receipt elements added to Clover payments, the tax on a price moved
 * below zero, the phone, e-mail and Chrome-path checks, and the OAuth key opening a URL through a
 * Chrome.exe found on PATH. The working directory, a registry key and PATH are changed
 * process-wide by these tests.
 */
using System;
using System.IO;
using Microsoft.Win32;
using TCPOS.FrontEnd.BusinessLogic;
using Xunit;

namespace Plugin.Clover.Tests
{
    public class HostTests
    {
        [Fact]
        public void LoadReadsTheSettingsAndStartsTheConnectionTimer()
        {
            // Start reads tcpos.sql and clover_payment.sql by relative name, so they must sit in
            // the test binaries' folder.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // A new file name on each run makes Start create the schema and sample rows afresh.
            var plugin = Program.Start(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"), 4443);
            Assert.True(plugin.aTimer.Enabled);
            plugin.aTimer.Enabled = false;
            // One hour in milliseconds: 60 * 60 * 1000 = 3,600,000.
            Assert.Equal(60 * 60 * 1000, plugin.aTimer.Interval);
            // 2, 9 and app-1 come from the clover_payment row that Start inserts; the token,
            // merchant and device come from its shop and till rows.
            Assert.Equal(2, plugin.cloverConfig.clover_payment_id);
            Assert.Equal(9, plugin.cloverConfig.tip_article_id);
            Assert.Equal("app-1", plugin.cloverConfig.app_id);
            Assert.Equal("test-token", plugin.cloverDeviceParameter.api_token);
            Assert.Equal("merchant-1", plugin.cloverDeviceParameter.merchant_id);
            Assert.Equal("test-device", plugin.cloverDeviceParameter.clover_device_id);
            // The port comes from the update Start runs on every start, not from the inserted till
            // row, whose port is empty.
            Assert.Equal("localhost:4443", plugin.cloverDeviceParameter.clover_ip + ":" + plugin.cloverDeviceParameter.clover_port);
        }

        [Fact]
        public void ReceiptShowsCloverInfoAndPartialRefunds()
        {
            BLogic BL = new Till().Plugin.BL;
            BL.AddArticle(1);
            // The Clover fields are set by hand, so the receipt is built without a terminal.
            var sale = new TransPayment(BL.CurrentTransaction, BL.DB.GetPaymentByID(2)) { Amount = 12.50m };
            sale.SetCustomField("Amount", 1364m);
            sale.SetCustomField("cardType", "VISA");
            sale.SetCustomField("CardNo", "411111******1111");
            sale.SetCustomField("EntryType", "KEYED");
            sale.SetCustomField("AuthCode", "123456");
            sale.SetCustomField("ReferenceId", "R1");
            var refund = new TransPayment(BL.CurrentTransaction, BL.DB.GetPaymentByID(2)) { Amount = -5m };
            refund.SetCustomField("Amount", 1364m);
            refund.SetCustomField("cardType", "VISA");
            // Of the four payments, the counts asserted below let only the sale give Clover-Info
            // and only the -5 refund give Partial-Refund; whole and cash must add neither.
            var whole = new TransPayment(BL.CurrentTransaction, BL.DB.GetPaymentByID(2)) { Amount = -20m };
            whole.SetCustomField("Amount", 10m);
            var cash = new TransPayment(BL.CurrentTransaction, BL.DB.GetPaymentByID(1)) { Amount = 12.50m };
            foreach (var payment in new[] { sale, refund, whole, cash }) BL.CurrentTransaction.AddItem(payment);
            Transaction closed = BL.CurrentTransaction;
            // ProcessTotalKey replaces CurrentTransaction, so the receipt is read from the
            // reference kept in closed.
            BL.ProcessTotalKey();

            // Carriage returns are removed so the newlines and six-space indents match on any
            // platform; Amount shows the custom field 1364, not the payment's 12.50.
            Assert.Contains("<Clover-Info>\n      <Amount>1364</Amount>\n      <CardType>VISA</CardType>\n      <CardNo>411111******1111</CardNo>\n      <EntryType>KEYED</EntryType>\n      <AuthCode>123456</AuthCode>\n      <ReferenceId>R1</ReferenceId>", closed.Receipt.Replace("\r", ""));
            Assert.Contains("<Partial-Refund>\n      <Amount>-5</Amount>\n      <CardType>VISA</CardType>", closed.Receipt.Replace("\r", ""));
            // Splitting on a tag gives one piece more than it has matches, so Length - 1 counts
            // them.
            Assert.Equal(1, closed.Receipt.Split(new[] { "<Clover-Info>" }, StringSplitOptions.None).Length - 1);
            Assert.Equal(1, closed.Receipt.Split(new[] { "<Partial-Refund>" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void PriceChangedBelowZeroGetsItsTax()
        {
            BLogic BL = new Till().Plugin.BL;
            BL.AddArticle(1);
            BL.AddArticle(2);
            BL.ChangePrice(0, 8m);
            // The host sets TotalPrice to -10 and totals 8 - 10 = -2 before raising the price
            // event; the -11 and -3 asserted below must come from the plug-in's handler, which
            // adds Beer's 10 % VAT (-10 × 1.10 = -11) and totals again, while 8 stays as set.
            BL.ChangePrice(1, -10m);
            Assert.Equal(8m, ((TransArticle)BL.CurrentTransaction.Items[0]).TotalPrice);
            Assert.Equal(-11m, ((TransArticle)BL.CurrentTransaction.Items[1]).TotalPrice);
            Assert.Equal(-3m, BL.CurrentTransaction.Total);
        }

        [Fact]
        public void PhoneEmailAndChromePathChecks()
        {
            var plugin = new Till().Plugin;
            Assert.True(plugin.regexMobile("(555) 123-4567"));
            Assert.False(plugin.regexMobile("555-12"));
            Assert.True(plugin.regexEmail("anna.b@shop.example.com"));
            Assert.False(plugin.regexEmail("anna@shop"));
            // The default value is a quoted executable followed by arguments; the assert expects
            // only the path inside the quotes.
            using (var key = Registry.ClassesRoot.CreateSubKey(@"ChromeHTML\shell\open\command"))
                key.SetValue("", "\"/opt/google/chrome/Chrome.exe\" --single-argument %1");
            Assert.Equal("/opt/google/chrome/Chrome.exe", plugin.GetChromePath());
        }

        [Fact]
        public void OAuthKeyOpensTheAuthorizePageInChrome()
        {
            var plugin = new Till().Plugin;
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            // A shell script named Chrome.exe that writes its arguments into the file url, put
            // first on PATH so the plug-in starts it.
            File.WriteAllText(Path.Combine(dir, "Chrome.exe"), "#!/bin/sh\necho \"$@\" > " + dir + "/url\n");
            System.Diagnostics.Process.Start("chmod", "+x " + dir + "/Chrome.exe").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
            plugin.BL.PressKey(2272, 1);
            // Polled because the script may run after PressKey returns.
            Till.WaitFor(() => File.Exists(Path.Combine(dir, "url")) && File.ReadAllText(Path.Combine(dir, "url")) != "");
            // The URL joins the clover_payment row's base URL, app id and callback.
            Assert.Equal("https://clover.example/oauth/authorize?client_id=app-1&redirect_uri=https://pos.example/callback", File.ReadAllText(Path.Combine(dir, "url")).Trim());
        }
    }
}
