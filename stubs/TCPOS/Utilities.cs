// Stand-in of the TCPOS FrontEnd host API (TCPOS.Utilities, TCPOS.Debug, TCPOS.DbHelper): only what Plugin.Clover calls.
// JSON text work is handed on to Newtonsoft.Json; the DB runs its SQL for real on SQLite through Mono.Data.Sqlite.
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TCPOS.FrontEnd.DataClasses;

namespace TCPOS.Utilities
{
    public class JsonObject
    {
        private readonly JObject obj;

        public JsonObject() : this(new JObject()) { }
        public JsonObject(JObject obj) { this.obj = obj; }

        // Parsed whole numbers come back as int, nested objects as JsonObject, true/false as "true"/"false" text.
        public object this[string name]
        {
            get
            {
                JToken token = obj[name];
                if (token == null || token.Type == JTokenType.Null) return null;
                if (token is JObject o) return new JsonObject(o);
                if (token.Type == JTokenType.Integer) { long l = (long)token; return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l; }
                if (token.Type == JTokenType.Boolean) return new JsonBoolean((bool)token);
                return token is JValue v ? v.Value : token;
            }
            set { obj[name] = value is JsonObject o ? o.obj : value as JToken ?? JToken.FromObject(value); }
        }

        public bool ContainsField(string name) { return obj[name] != null; }
        public decimal GetDecimal(string name) { return Convert.ToDecimal(this[name]); }
        public override string ToString() { return obj.ToString(Newtonsoft.Json.Formatting.None); }

        private class JsonBoolean : JValue
        {
            public JsonBoolean(bool value) : base(value) { }
            public override string ToString() { return (bool)Value ? "true" : "false"; }
        }
    }

    public class JsonArray : System.Collections.Generic.List<object> { }

    public static class JsonParser
    {
        public static JsonObject Parse(string text)
        {
            var reader = new JsonTextReader(new StringReader(text)) { FloatParseHandling = FloatParseHandling.Decimal, DateParseHandling = DateParseHandling.None };
            return new JsonObject(JObject.Load(reader));
        }
    }

    public class XmlStringWriter
    {
        private readonly StringBuilder text = new StringBuilder();
        private readonly XmlWriter writer;

        public XmlStringWriter() { writer = XmlWriter.Create(text, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }); }
        public void WriteStartElement(string name) { writer.WriteStartElement(name); }
        public void WriteField(string name, object value) { writer.WriteElementString(name, Convert.ToString(value)); }
        public void WriteEndElement() { writer.WriteEndElement(); }
        public override string ToString() { writer.Flush(); return text.ToString(); }
    }
}

namespace TCPOS.Debug
{
    public static class Trace
    {
        // The host's log: trace.log in the working directory.
        public static void Log(string message)
        {
            lock (typeof(Trace)) File.AppendAllText("trace.log", DateTime.Now.ToString("HH:mm:ss.fff ") + message + Environment.NewLine);
        }
    }
}

namespace TCPOS.DbHelper
{
    [AttributeUsage(AttributeTargets.Field)]
    public class DbFieldAttribute : Attribute
    {
        public readonly string Name;
        public DbFieldAttribute(string name) { Name = name; }
    }

    public class LocalDBClassBase { }

    public static class SafeConvert
    {
        public static string ToString(object value) { return Convert.ToString(value); }
    }

    // The till's database: a SQLite file, with the host's tables from tcpos.sql.
    public class Database
    {
        private readonly string file;
        private readonly int tillId;

        public Database(string file, int tillId) { this.file = file; this.tillId = tillId; }

        public DbTill Till { get { return SelectObject<DbTill>("select * from tills where id = " + tillId, false); } }
        public DbShop Shop { get { return SelectObject<DbShop>("select s.* from shops s join tills t on t.shop_id = s.id where t.id = " + tillId, false); } }
        public string TillCode { get { return Till.Code; } }
        public string ShopCode { get { return Shop.Code; } }
        public DbArticle GetArticleByID(int id) { return SelectObject<DbArticle>("select * from articles where id = " + id, false); }
        public DbPayment GetPaymentByID(int id) { return SelectObject<DbPayment>("select * from payments where id = " + id, false); }

        public void Execute(string sql)
        {
            using (var connection = Open())
            using (var command = new SqliteCommand(sql, connection)) command.ExecuteNonQuery();
        }

        // Runs the query and fills T's [DbField] fields from the first row; null when there is no row.
        public T SelectObject<T>(string sql, bool useCache) where T : LocalDBClassBase, new()
        {
            using (var connection = Open())
            using (var command = new SqliteCommand(sql, connection))
            using (var reader = command.ExecuteReader())
            {
                if (!reader.Read()) return null;
                var result = new T();
                foreach (FieldInfo field in typeof(T).GetFields())
                {
                    var dbField = field.GetCustomAttribute<DbFieldAttribute>();
                    object value = dbField == null ? DBNull.Value : reader[dbField.Name];
                    if (value == DBNull.Value) continue;
                    field.SetValue(result, field.FieldType.IsEnum ? Enum.ToObject(field.FieldType, value) : Convert.ChangeType(value, field.FieldType));
                }
                return result;
            }
        }

        private SqliteConnection Open()
        {
            var connection = new SqliteConnection("Data Source=" + file);
            connection.Open();
            return connection;
        }
    }
}
