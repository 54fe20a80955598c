/***************************************************************************\
 *  CSettings - Class
 * 
 *  This class reads and writes the programs settings information to and
 *  from the windows registry.
\***************************************************************************/
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Serial2LANProxy
{
    /// <summary>
    /// Every setting is held in static fields under one HKEY_LOCAL_MACHINE key. Values load on the
    /// first getter call and are written to the registry only by Save.
    /// </summary>
    class CSettings
    {
        /********************************\
         *  Declarations
        \********************************/
        #region Declarations

            // Registry Hives
            protected const string m_sDefaultRegistryKey = @"Software\Valrilix Technologies\Serial2LANProxy";

            // Private variables that store program settings from the registry.
            protected static bool   m_bLoaded               = false;        // Boolean; settings have been loaded at least once.
            protected static bool   m_bShowPopup            = true;         // Boolean; Show popup noticifications.
            protected static bool   m_bAutoDetect           = true;         // Boolean; Whether to auto detect ports or not.
            protected static uint   m_nMaxPorts             = 1;            // Integer; Number of ports to use.
            /// <summary>
            /// The array has a fixed MAX_COM slots, and only the first m_nMaxPorts are read,
            /// written and shown.
            /// </summary>
            protected static string[] m_sSerialPorts        = new string[MAX_COM];  // String; Serial port(s).
            protected static string m_sSupportEmail         = "";           // String; Support email address.
            protected static string m_sClientEmail          = "";           // String; Client email address.
            protected static string m_sEmailServer          = "";           // String; SMTP client email server address.
            protected static int    m_nSerialBaud           = 9600;         // Integer; Serial port(s) baud rate.

            protected static List<string> m_sPortNames      = new List<string>();   // String; List of port names of connected USB ports

            // LAN Proxy Settings
            protected static bool   m_bUseProxyServer        = false;       // Boolean; Use a proxy server
            protected static string m_sProxyType             = "Default";   // String; Type of proxy server
            protected static string m_sProxyServerAddress    = "";          // String; Network address of proxy server
            protected static int    m_nProxyServerPort       = 8080;        // Port; Port address of proxy server
            protected static bool   m_bUseProxyAuthentication= false;       // Boolean; Use proxy server authentication?
            protected static string m_sProxyServerUsername   = "";          // String; Proxy server username
            protected static string m_sProxyServerPassword   = "";          // String; Proxy server password


            // Pointer to system tray form
            public static frmSystemTray SystemTrayForm;

            // Maximum number of serial ports
            public const ushort MAX_COM = 20;
        #endregion
        /********************************\
         *  Methods
        \********************************/
        #region Methods
            /********************************************************************************\
             * Save()
             * 
            \********************************************************************************/
            public static bool Save()
            {
                // Any failure, such as lacking rights to write under HKEY_LOCAL_MACHINE, shows a
                // Retry/Cancel box. Retry makes Save return false and Cancel makes it return true.
                // Holding Shift when the box is built adds the exception text.
                try
                {
                    // Create/Open the registry key where the settings will be stored
                    RegistryKey rkDefaultSubKey = Registry.LocalMachine.CreateSubKey(m_sDefaultRegistryKey);
                    if (rkDefaultSubKey == null)
                        return false;

                    // Save the settings to the key.
                    rkDefaultSubKey.SetValue("ShowPopup", m_bShowPopup);
                    // Stored as 2 or 1 rather than as a flag. Load treats only 2 as on, so both
                    // sides must change together.
                    rkDefaultSubKey.SetValue("AutoDetect", m_bAutoDetect ? 2 : 1);
                    // Port 0 is written as "SerialPort" and port i as "SerialPort" plus i, the
                    // names Load reads. For example, three ports give SerialPort, SerialPort1 and
                    // SerialPort2. SetValue throws on a null entry, and entries stay null until
                    // Load runs or a value is set, so such a save ends in the error box.
                    for (uint i=0; i<m_nMaxPorts; i++)
                        rkDefaultSubKey.SetValue("SerialPort" + (i == 0 ? "" : ("" + i)), m_sSerialPorts[i]);
                        
                    rkDefaultSubKey.SetValue("SupportEmail", m_sSupportEmail);
                    rkDefaultSubKey.SetValue("ClientEmail", m_sClientEmail);
                    rkDefaultSubKey.SetValue("EmailServer", m_sEmailServer);
                    rkDefaultSubKey.SetValue("SerialBaud", m_nSerialBaud);

                    // Bools are written as text, while AutoDetect above is written as a number.
                    rkDefaultSubKey.SetValue("UseProxyServer", m_bUseProxyServer);
                    rkDefaultSubKey.SetValue("ProxyType", m_sProxyType);
                    rkDefaultSubKey.SetValue("ProxyServerAddress", m_sProxyServerAddress);
                    rkDefaultSubKey.SetValue("ProxyServerPort", m_nProxyServerPort);
                    rkDefaultSubKey.SetValue("UseProxyAuthentication", m_bUseProxyAuthentication);
                    rkDefaultSubKey.SetValue("ProxyServerUsername", m_sProxyServerUsername);
                    // The password is kept encrypted for this machine (DPAPI), not as text.
                    rkDefaultSubKey.SetValue("ProxyServerPassword", Convert.ToBase64String(ProtectedData.Protect(
                        Encoding.UTF8.GetBytes(m_sProxyServerPassword), null, DataProtectionScope.LocalMachine)));

                    return true;
                }
                catch (Exception ex)
                {
                    // Catch all possible exceptions
                    return !(System.Windows.Forms.MessageBox.Show("The new settings could not be saved.\nMake sure you have enough rights to save changes to this computer." +
                        ((Control.ModifierKeys & Keys.Shift) != 0 ? "\n\n" + ex.ToString() : ""),
                        "Save settings", MessageBoxButtons.RetryCancel, MessageBoxIcon.Question) == DialogResult.Retry);
                }
            }

            /********************************************************************************\
             * Load()
             * 
            \********************************************************************************/
            protected static void Load()
            {
                int     nInt;
                bool    bBool;

                // Open the registry key where the settings are stored
                RegistryKey rkDefaultSubKey = Registry.LocalMachine.OpenSubKey(m_sDefaultRegistryKey);
                object  vValue;

                // Every slot is cleared, not just the first m_nMaxPorts. Slots past the port
                // count, or all of them when the key is missing, then read as "" rather than
                // keeping old names.
                for (uint i=0; i<MAX_COM; i++)
                    m_sSerialPorts[i] = "";

                // Load the default values if the registry key is not found
                if (rkDefaultSubKey == null)
                {
                    // With no key only the baud is reset. Every other setting keeps its current
                    // value, which on the first load is its field initializer.
                    m_nSerialBaud           = 9600;
                }
                else
                {

                    // Load the settings from the key.
                    vValue = rkDefaultSubKey.GetValue("ShowPopup");
                    // SetValue stores a bool as the text "True" or "False", which is why the flags
                    // are read back with bool.TryParse. A value that does not parse gets the same
                    // default as a missing one.
                    m_bShowPopup            = (vValue != null ? (bool.TryParse(vValue.ToString(), out bBool) ? bBool : true) : true );
                    vValue = rkDefaultSubKey.GetValue("MaxPorts");
                    // A missing or unparsable MaxPorts gives 1. The int is cast to uint, so a
                    // negative value wraps instead of reaching the zero check: -1 becomes
                    // 4294967295 and is then clamped to MAX_COM, 20.
                    m_nMaxPorts             = (uint) (vValue != null ? (int.TryParse(vValue.ToString(), out nInt) ? nInt : 1) : 1 );
                    if (m_nMaxPorts <= 0)
                        m_nMaxPorts = 1;
                    if (m_nMaxPorts > MAX_COM)
                        m_nMaxPorts = MAX_COM;

                    vValue = rkDefaultSubKey.GetValue("AutoDetect");
                    // AutoDetect is kept as a number. 2 means on, any other number means off, and
                    // a missing or non-numeric value means on.
                    m_bAutoDetect           = (vValue != null ? (int.TryParse(vValue.ToString(), out nInt) ? nInt == 2 : true) : true );

                    vValue = rkDefaultSubKey.GetValue("SerialPort");
                    // On the first load with auto-detect on, the stored ports are not read, so
                    // every slot stays empty and detection is forced. The accessors call Load only
                    // while m_bLoaded is false, so in that case only a later Load called from
                    // elsewhere reads the ports.
                    if (m_bLoaded || !m_bAutoDetect)  // To force auto-detect port
                    {
                        m_sSerialPorts[0] = vValue == null ? "" : vValue.ToString();
                        for (uint i = 1; i < m_nMaxPorts; i++)
                            {
                            vValue = rkDefaultSubKey.GetValue("SerialPort" + i);
                            m_sSerialPorts[i] = vValue == null ? "" : vValue.ToString();
                            }
                        }

                    vValue = rkDefaultSubKey.GetValue("SupportEmail");
                    m_sSupportEmail         = (vValue != null ? vValue.ToString() : "");
                    vValue = rkDefaultSubKey.GetValue("ClientEmail");
                    m_sClientEmail          = (vValue != null ? vValue.ToString() : "");
                    vValue = rkDefaultSubKey.GetValue("EmailServer");
                    m_sEmailServer          = (vValue != null ? vValue.ToString() : "");
                    vValue = rkDefaultSubKey.GetValue("SerialBaud");
                    // The baud is written as a number and read back through its text. Anything
                    // that does not parse gives 9600.
                    m_nSerialBaud           = (vValue != null ? (int.TryParse(vValue.ToString(), out nInt) ? nInt : 9600) : 9600 );

                    vValue = rkDefaultSubKey.GetValue("UseProxyServer");
                    m_bUseProxyServer       = (vValue != null ? (bool.TryParse(vValue.ToString(), out bBool) ? bBool : false) : false );
                    vValue = rkDefaultSubKey.GetValue("ProxyType");
                    // A missing ProxyType gives an empty string, not the initial "Default".
                    m_sProxyType            = (vValue != null ? vValue.ToString() : "");
                    vValue = rkDefaultSubKey.GetValue("ProxyServerAddress");
                    m_sProxyServerAddress   = (vValue != null ? vValue.ToString() : "");
                    vValue = rkDefaultSubKey.GetValue("ProxyServerPort");
                    // A missing or non-numeric port gives 0, not the initial 8080.
                    m_nProxyServerPort      = (vValue != null ? (int.TryParse(vValue.ToString(), out nInt) ? nInt : 0) : 0 );
                    vValue = rkDefaultSubKey.GetValue("UseProxyAuthentication");
                    m_bUseProxyAuthentication= (vValue != null ? (bool.TryParse(vValue.ToString(), out bBool) ? bBool : false) : false );
                    vValue = rkDefaultSubKey.GetValue("ProxyServerUsername");
                    m_sProxyServerUsername  = (vValue != null ? vValue.ToString() : "");
                    vValue = rkDefaultSubKey.GetValue("ProxyServerPassword");
                    m_sProxyServerPassword  = (vValue != null ? vValue.ToString() : "");
                    // If the stored text is not Base64, it is kept as the password. If it is
                    // Base64 but cannot be decrypted, for example a value written on another
                    // computer, the Base64 text itself is kept as the password.
                    try
                    {
                        m_sProxyServerPassword = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                            Convert.FromBase64String(m_sProxyServerPassword), null, DataProtectionScope.LocalMachine));
                    }
                    catch (FormatException)
                    {
                        // Not encrypted: a password saved as text before; Save() encrypts it.
                    }
                    catch (CryptographicException)
                    {
                    }

                }
                
                // Set settings as loaded
                m_bLoaded = true;

                // Update Port Names
                BuildPortNames();
            }

            /********************************************************************************\
             * BuildPortNames()
             * 
             * Create an array of all port names that are configured for a supported
             * device.
            \********************************************************************************/
            public static void BuildPortNames()
            {
                // The list is cleared first, so repeated calls rebuild it instead of adding the
                // same names again.
                m_sPortNames.Clear();

                // Serial Converter 2-Wire
                RegistryKey rkDevice;
                object vValue;
                // If the device key is absent, OpenSubKey returns null and the
                // NullReferenceException on the next call is swallowed. That device type then
                // simply adds no names.
                try
                {
                    rkDevice = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\VID_0F14&PID_0005");
                    string[] sUniqueIdentifiers = rkDevice.GetSubKeyNames();
                    foreach (string sUniqueIdentifier in sUniqueIdentifiers)
                    {
                        // An instance without a Device Parameters key or PortName value is skipped
                        // without stopping the scan of the others.
                        try
                        {
                            RegistryKey rkParameters = rkDevice.OpenSubKey(sUniqueIdentifier + @"\Device Parameters");
                            vValue = rkParameters.GetValue("PortName");
                            if (vValue != null)
                            {
                                m_sPortNames.Add(vValue.ToString());
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }

                // Extended Beep Controller
                try
                {
                    // This is the same scan for the second device type. Names from both go into
                    // one list, the first device's names first.
                    rkDevice = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\VID_0F14&PID_0014");
                    string[] sUniqueIdentifiers = rkDevice.GetSubKeyNames();
                    foreach (string sUniqueIdentifier in sUniqueIdentifiers)
                    {
                        try
                        {
                            RegistryKey rkParameters = rkDevice.OpenSubKey(sUniqueIdentifier + @"\Device Parameters");
                            vValue = rkParameters.GetValue("PortName");
                            if (vValue != null)
                            {
                                m_sPortNames.Add(vValue.ToString());
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            #region Public Accessors
                /********************************************************************\
                 * Property:    PortNames           Read-Only
                 * 
                 * Purpose:     Provides full array of port names configured for a
                 *              supported device.
                \********************************************************************/
                public static List<string> PortNames() { return m_sPortNames; }
            #endregion
        #endregion
        /********************************\
         *  Accessors
        \********************************/
        #region Accessors
            /********************************************************************\
             * Property:    ShowPopup
             * 
             * Purpose:     Provides public accessor to show popup notifications.
            \********************************************************************/
            public static bool ShowPopup
            {
                get
                {
                    // If the settings have not been loaded, load them
                    if (m_bLoaded == false)
                        Load();
                    return(m_bShowPopup);
                }
                set
                {
                    // Setters neither load nor set m_bLoaded. A value set before any getter has
                    // run can therefore be replaced by the stored value when the first getter
                    // triggers Load.
                    m_bShowPopup = value;
                }
            }

            /********************************************************************\
             * Property:    AutoDetect
             * 
             * Purpose:     Provides public accessor to use serial port auto
             *              detect function.
            \********************************************************************/
            public static bool AutoDetect
            {
                get
                {
                    // If the settings have not been loaded, load them
                    if (m_bLoaded == false)
                        Load();
                    return(m_bAutoDetect);
                }
                set
                {
                    m_bAutoDetect = value;
                }
            }
            /********************************************************************\
             * Property:    MaxPorts
             * 
             * Purpose:     Provides public accessor to the number of serial ports
             *              which will be used simultaneously.
            \********************************************************************/
            public static uint MaxPorts
            {
                // There is no setter, so only Load changes this, and Load keeps it within 1 to
                // MAX_COM.
                get
                {
                    // If the settings have not been loaded, load them
                    if (m_bLoaded == false)
                        Load();
                    return (m_nMaxPorts);
                }
            }

            /********************************************************************\
             * Property:    SerialPorts
             * 
             * Purpose:     Provides public accessor to list of serial ports which will
             *              be used simultaneously.
            \********************************************************************/
            public static string SerialPorts()
            {
                // Unlike the other getters, this does not call Load, so before the first load it
                // returns "". Ports after the first are shown without their first three
                // characters, and empty ones are left out: "COM3", "COM7", "" give "COM3 + 7". A
                // later entry shorter than three characters makes Substring throw.
                string sPorts = "";
                for (uint i = 0; i < m_nMaxPorts; i++)
                {
                    if (i > 0)
                        sPorts += m_sSerialPorts[i] != "" ? " + " + m_sSerialPorts[i].Substring(3) : "";
                    else
                        sPorts += m_sSerialPorts[i];
                }
                return (sPorts).Trim();
            }
            /********************************************************************\
             * Property:    SerialPort
             * 
             * Purpose:     Provides public accessor to serial port to be used.
            \********************************************************************/
            public static string SerialPort(uint Index)
            {
                // If the settings have not been loaded, load them
                if (m_bLoaded == false)
                    Load();
                // An index past the port count falls back to port 0 instead of throwing.
                if (Index >= m_nMaxPorts || Index >= MAX_COM)
                    Index = 0;
                return (m_sSerialPorts[Index]);
            }
            public static void SerialPort(uint Index, string value)
            {
                // Out-of-range indices are ignored, and "Auto Detect" is not stored, so choosing
                // it leaves the previous port in the slot.
                if (Index < m_nMaxPorts && Index < MAX_COM)
                    {
                    if (value != "Auto Detect")
                        m_sSerialPorts[Index] = value;
                    }
                return;
            }

            /********************************************************************\
             * Property:    SupportEmail
             * 
             * Purpose:     Provides public accessor to support email address.
            \********************************************************************/
            public static string SupportEmail
            {
                get
                {
                    // If the settings have not been loaded, load them
                    if (m_bLoaded == false)
                        Load();
                    return (m_sSupportEmail);
                }
                set
                {
                    m_sSupportEmail = value;
                }
            }

            /********************************************************************\
             * Property:    ClientEmail
             * 
             * Purpose:     Provides public accessor to client email address.
            \********************************************************************/
            public static string ClientEmail
            {
                get
                {
                    // If the settings have not been loaded, load them
                    if (m_bLoaded == false)
                        Load();
                    return (m_sClientEmail);
                }
                set
                {
                    m_sClientEmail = value;
                }
            }
            /********************************************************************\
             * Property:    EmailServer
             * 
             * Purpose:     Provides public accessor to email server.
            \********************************************************************/
            public static string EmailServer
            {
                get
                {
                    // If the settings have not been loaded, load them
                    if (m_bLoaded == false)
                        Load();
                    return (m_sEmailServer);
                }
                set
                {
                    m_sEmailServer = value;
                }
            }

            /********************************************************************\
             * Property:    SerialBaud
             * 
             * Purpose:     Provides public accessor to configured serial baud.
            \********************************************************************/
            public static int SerialBaud
            {
                get
                {
                    // If the settings have not been loaded, load them
                    if (m_bLoaded == false)
                        Load();
                    return (m_nSerialBaud);
                }
                set
                {
                    m_nSerialBaud = value;
                    // The new baud also goes to the tray form when one is set. The stored setting
                    // changes either way.
                    if (SystemTrayForm != null)
                        SystemTrayForm.SerialBaud = value;
                }
            }

            /********************************************************************\
             * Property:    UseProxyServer
             * 
             * Purpose:     Provides public accessor to use a proxy server.
            \********************************************************************/
            public static bool UseProxyServer
            {
                get
                {
                    // If the settings have not been loaded, load them
                    if (m_bLoaded == false)
                        Load();
                    return (m_bUseProxyServer);
                }
                set    { m_bUseProxyServer = value; }
            }

            /********************************************************************\
             * Property:    ProxyType
             * 
             * Purpose:     Provides public accessor to proxy server type.
            \********************************************************************/
            public static string ProxyType
            {
                get
                {
                    // If the settings have not been loaded, load them
                    if (m_bLoaded == false)
                        Load();
                    return (m_sProxyType);
                }
                set    { m_sProxyType = value; }
            }

            /********************************************************************\
             * Property:    ProxyServerAddress
             * 
             * Purpose:     Provides public accessor to proxy server network address.
            \********************************************************************/
            public static string ProxyServerAddress
            {
                get
                {
                    // If the settings have not been loaded, load them
                    if (m_bLoaded == false)
                        Load();
                    return (m_sProxyServerAddress);
                }
                set    { m_sProxyServerAddress = value; }
            }

            /********************************************************************\
             * Property:    ProxyServerPort
             * 
             * Purpose:     Provides public accessor to proxy server port number.
            \********************************************************************/
            public static int ProxyServerPort
            {
                get
                {
                    // If the settings have not been loaded, load them
                    if (m_bLoaded == false)
                        Load();
                    return (m_nProxyServerPort);
                }
                set    { m_nProxyServerPort = value; }
            }

            /********************************************************************\
             * Property:    UseProxyAuthentication
             * 
             * Purpose:     Provides public accessor to use proxy authentication?
            \********************************************************************/
            public static bool UseProxyAuthentication
            {
                get
                {
                    // If the settings have not been loaded, load them
                    if (m_bLoaded == false)
                        Load();
                    return (m_bUseProxyAuthentication);
                }
                set    { m_bUseProxyAuthentication = value; }
            }

            /********************************************************************\
             * Property:    ProxyServerUsername
             * 
             * Purpose:     Provides public accessor to proxy server username
            \********************************************************************/
            public static string ProxyServerUsername
            {
                get
                {
                    // If the settings have not been loaded, load them
                    if (m_bLoaded == false)
                        Load();
                    return (m_sProxyServerUsername);
                }
                set    { m_sProxyServerUsername = value; }
            }

            /********************************************************************\
             * Property:    ProxyServerPassword
             * 
             * Purpose:     Provides public accessor to proxy server password
            \********************************************************************/
            public static string ProxyServerPassword
            {
                get
                {
                    // If the settings have not been loaded, load them
                    if (m_bLoaded == false)
                        Load();
                    return (m_sProxyServerPassword);
                }
                set    { m_sProxyServerPassword = value; }
            }
        #endregion
    }
}
