/*
 * Holds per-device Clover connection data as string fields on a LocalDBClassBase subclass, each
 * tagged with a DbField column name: merchant, token, device and POS identifiers, and network
 * address.
 */
using System.Windows.Forms;
using TCPOS.Utilities;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.DbHelper;

namespace Plugin.Clover.FrontEnd
{
    public class CloverDeviceParameter : LocalDBClassBase
    {
        #region Properties
        [DbField("merchantid")]
        public string merchant_id;
        [DbField("apitoken")]
        public string api_token;
        [DbField("clover_device_id")]
        public string clover_device_id;
        [DbField("clover_pos_id")]
        public string clover_pos_id;
        [DbField("clover_ip")]
        public string clover_ip;
        /// <summary>
        /// The port is kept as a string like the IP, so any numeric use needs a parse.
        /// </summary>
        [DbField("clover_port")]
        public string clover_port;
        #endregion
        #region Constructors
        public CloverDeviceParameter() : base() {}
        #endregion
    }
}
