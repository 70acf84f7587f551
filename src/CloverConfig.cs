/*
 * Holds Clover payment settings as public fields on a LocalDBClassBase subclass, each tagged with
 * a DbField column name.
 */
using TCPOS.DbHelper;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.Utilities;

namespace Plugin.Clover.FrontEnd
{
    public class CloverConfig : LocalDBClassBase
    {
        #region Properties
        [DbField("id")]
        public int id;
        [DbField("clover_payment_id")]
        public int clover_payment_id;
        [DbField("tip_article_id")]
        public int tip_article_id;
        [DbField("time_out")]
        public int time_out;
        [DbField("auth_url")]
        public string auth_url;
        [DbField("callback_url")]
        public string callback_url;
        /// <summary>
        /// The column name appid differs from the field name app_id, so the attribute string, not
        /// the field name, must match the table.
        /// </summary>
        [DbField("appid")]
        public string app_id;
        [DbField("check_connect_interval")]
        public int checkConnectInterval;
        #endregion
        #region Constructor
        public CloverConfig() : base() { }
        #endregion
    }
}
