/*
 * Holds fixed strings used across the client: a test address, a file name, a separator line, page
 * identifiers, and the labels for the home and ECU menus. They are public static fields rather
 * than const or readonly, so any code can reassign them while the app runs, and every reader then
 * sees the new value.
 */
namespace PelsaRix.Client.Models
{
    public class Constants
    {
        public static string UrlTestCns = "http://www.google.com/";

        public static string EndFileName = "PelsaRix.bin";

        public static string Tirez = "-------------------------------------------------";

        public static string EcuMenuPageId = "EcuMenuPageId";
        /// <summary>
        /// The stored identifier is "EcuOtpClonePageId", which is not the field's own name.
        /// </summary>
        public static string EcuServicesMenuPageId = "EcuOtpClonePageId";

        #region Menusitems

        /// <summary>
        /// Labels for home menu entries; the comment at ServicesInstallations starts the services
        /// and installations group.
        /// </summary>
        public static class MenuHome
        {
            public static string ECU = "ECU";
            public static string BSI = "BSI";
            public static string AIRBAG = "AIRBAG";
            public static string TCU = "TCU";
            public static string FilesChecker = "ECU File Analyzer";
            public static string Autodata = "AUTODATA";
            public static string VenteOutils = "Vente outils";
                 //Services / Installations
            public static string ServicesInstallations = "Services / Installations";
            public static string Services = "Services";
            public static string CloningInfos = "ECU Cloning Infos";
            public static string DtcSearch = "Dtc Search";
            public static string DumpStringSearcher = "ECU Dump Finder";
            public static string EcuInfos = "ECU Infos";
            public static string ToolsCompareEcu = "Tools Compare";
            public static string Clone = "Clone";
            public static string Tutorial = "Tutorial";
            public static string DashCorrection = "Dash Correction";
            public static string SGO_FRF_files = "SGO/FRF files";
            
            public static string Pinouts = "Pinouts";
            public static string TechSupport = "Tech Support";
            public static string GekoAccount = "GEKO account";
            public static string ForumsAccount = "Forum account";
            public static string Renolink = "Renolink";
        }

        /// <summary>
        /// Labels for ECU menu entries, grouped by blank lines: solutions and files, versions,
        /// clone and IMMO OFF entries, tuning options, checksum entries, then tickets and mileage.
        /// </summary>
        public static class MenuEcu
        {
            //MenuEcu
            public static string Solutions = "ECU Solutions";
            public static string Support = "Support";
            public static string OriFiles = "Ori Files";
            
            public static string V42app = "V42";
            public static string V46_OFF = "v46";

            public static string EcuCloning = "ECU CLONE";
            public static string Simos18Off = "Simos18 IMMO OFF";
            public static string Pcr21Off = "Pcr 2.1 IMMO OFF";
            public static string Md1ImmoOff = "MD1 IMMO OFF";

            public static string DtcOff = "DTC OFF";
            public static string Stage1_CrackleMap = "Stage 1";
            public static string EgrDpfAdblue = "DPF EGR SCR";
            
            public static string x17EepCs = "Checksum x17";
            public static string OFFx17fls = "x17 OFF";
            
            public static string NewTicket = "New Ticket";
            public static string MileageVerification = "Veriication Kilometrage";
        }

        #endregion
    }
}
