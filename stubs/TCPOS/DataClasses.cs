// Stand-in of the TCPOS FrontEnd host API (TCPOS.FrontEnd.DataClasses, TCPOS.FrontEnd.Devices): only what Plugin.Clover calls.
using System;
using System.Collections.Specialized;
using TCPOS.DbHelper;

namespace TCPOS.FrontEnd.DataClasses
{
    public class DbTill : LocalDBClassBase
    {
        [DbField("id")] public int ID;
        [DbField("code")] public string Code;
    }

    public class DbShop : LocalDBClassBase
    {
        [DbField("id")] public int ID;
        [DbField("code")] public string Code;
    }

    public class DbArticle : LocalDBClassBase
    {
        [DbField("id")] public int ID;
        [DbField("description")] public string Description;
        [DbField("price")] public decimal Price;
        [DbField("vat_percent")] public decimal VatPercent;
    }

    public class DbPayment : LocalDBClassBase
    {
        public enum PaymentType { CashOrCheck = 0, CreditCard = 1 }

        [DbField("id")] public int ID;
        [DbField("description")] public string Description;
        [DbField("type")] public PaymentType Type;
    }

    public class DbPrice
    {
        public decimal Price;
    }

    public class KeyData
    {
        public int FunctionCode;
        public int FunctionParameter;
    }
}

namespace TCPOS.FrontEnd.Devices.SharedInterfaces
{
    public class CreditCardAuthorization
    {
        public enum AuthorizationType { Sale, Refund }

        public decimal Amount;
        public DateTime AuthorizationDateTime;
        public string CardIdentifier;
        public string CardType;
        public bool Committed;
        public string CardNumber;
        public string AuthorizationNumber;
        public bool AskSignature;
        public decimal CashBackAmount;
        public bool IsDebitCard;
        public bool IsMerchantCopyPrinted;
        public StringCollection MerchantCopy;
        public StringCollection ReceiptCopy;
        public AuthorizationType Type;
        public bool OpenDrawer;
    }
}
