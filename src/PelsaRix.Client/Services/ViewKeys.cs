namespace PelsaRix.Client.Services
{
    /// <summary>
    /// Category for views - determines which category content pane and top nav they show
    /// </summary>
    public enum PageCategory
    {
        /// <summary>
        /// HomeTool is 0 and so the default value of PageCategory.
        /// </summary>
        HomeTool,    // Home + Tool category views (share content pane + top nav)
        EcuService,  // EcuServicesMenu + child views (share content pane + top nav)
        Support,     // Support category views (share content pane + top nav)
        Info         // Info category views (share content pane + top nav)
    }

    /// <summary>
    /// Constants for all view keys used in navigation
    /// </summary>
    public static class ViewKeys
    {
        // Category views
        public const string Home = "Home";
        /// <summary>
        /// Every value equals its constant name, which keeps each key unique; a new key should
        /// follow the same pattern.
        /// </summary>
        public const string EcuServicesMenu = "EcuServicesMenu";
        public const string UpdateRequired = "UpdateRequired";

        // Account views
        public const string SignIn = "SignIn";
        public const string SignUp = "SignUp";

        // Info views
        public const string About = "About";

        // Support views
        public const string Help = "Help";
        public const string TicketList = "TicketList";
        /// <summary>
        /// A view like this one receives its parameter, such as a ticket ID, through NavigateTo.
        /// </summary>
        public const string TicketDetail = "TicketDetail";

        // ECU Services views
        public const string MyBalance = "MyBalance";
        public const string HexComparator = "HexComparator";
        public const string EcuOtpClone = "EcuOtpClone";
        public const string EcuImmoOff = "EcuImmoOff";
        /// <summary>
        /// The groupings in this class are comments only and have no effect on which pane or
        /// category a view uses.
        /// </summary>
        public const string CreateTicket = "CreateTicket";
        public const string RequestOriFiles = "RequestOriFiles";

        // File views
        public const string OriFiles = "OriFiles";
        public const string EcuCloningInfo = "EcuCloningInfo";
        public const string Documentation = "Documentation";
        public const string DtcSearch = "DtcSearch";
        public const string DumpStringSearch = "DumpStringSearch";
        public const string EcuMcuInfo = "EcuMcuInfo";

        // Settings view
        public const string Settings = "Settings";

        // VAG File Repository
        public const string VagFlashRepository = "VagFlashRepository";

        // Immobilizer Files search
        public const string ImmobilizerFiles = "ImmobilizerFiles";

        // DAMOS Calibration Module search
        public const string DamosCalibration = "DamosCalibration";
    }
}
