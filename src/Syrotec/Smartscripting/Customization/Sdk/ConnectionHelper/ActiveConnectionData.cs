/*
 * Holds one parsed TCP connection: both endpoints, the owning process, and flags telling which
 * configured port ranges its ports fall in. LocalServerConnection builds instances and hands them
 * out as IActiveConnectionData.
 */
#region Using Directive


#endregion

namespace Syrotec.Smartscripting.Customization.Sdk.ConnectionHelper
{
    internal class ActiveConnectionData : IActiveConnectionData
    {
        #region Public Members

        public string LocalAddress { get; set; }

        public int LocalAddressPort { get; set; }

        public string ForeignAddress { get; set; }

        public int ForeignAddressPort { get; set; }

        public bool IsLocalServer { get; set; }

        public bool IsWaSecoPort { get; set; }

        public bool IsSecoWaPort { get; set; }

        public int ProcessId { get; set; }

        public string ProcessOwner { get; set; }

        #endregion Public Members

        #region Constructor

        /// <summary>
        /// Internal, so only this assembly creates instances. Strings start empty rather than null,
        /// and ProcessOwner stays empty whenever no owner is resolved.
        /// </summary>
        internal ActiveConnectionData()
        {
            LocalAddress = string.Empty;
            ForeignAddress = string.Empty;
            ProcessOwner = string.Empty;
        }

        #endregion Constructor
    }
}
