/*
 * Keeps one process-wide settings object holding the last used coordinate system and zone, stored
 * as XML under the common application data folder. The first read of SystemSettings creates an
 * instance with defaults and then, if the file exists, replaces it with the deserialized copy.
 * Every property setter writes the whole current instance back to the file. A flag stops those
 * writes while deserialization itself is calling the setters.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace GarviTor.Revo.GardaNia.Settings
{
    public class GardaNiaSettings
    {
        #region Data Members

        /// <summary>
        /// Resolves to the machine-wide application data folder, then a company subfolder and a
        /// folder named by ApplicationGroupTitle, ending in "System Settings.xml".
        /// </summary>
        private static readonly string s_SystemSettingsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GarviTor", GardaNiaInfo.ApplicationGroupTitle, "System Settings.xml");

        private static GardaNiaSettings m_Instance = null;

        /// <summary>
        /// The deserializer assigns properties through their setters, and without this flag each
        /// assignment would rewrite the file from the default instance during loading.
        /// </summary>
        private static bool m_LoadingFromFile = false;

        private string m_CoordinateSystem; // The last used coordinate system

        private string m_CoordinateSystemZone; // The last used coordinate system zone

        #endregion

        #region Instance

        [XmlIgnore]
        // Really only present in the system settings are we care about the "Instance" routine
        public static GardaNiaSettings SystemSettings
        {
            get
            {
                // If loading throws, the exception reaches the caller but m_Instance already holds
                // the defaults, so later reads return those without retrying the file.
                if (m_Instance == null)
                {
                    m_Instance = new GardaNiaSettings();

                    AttemptLoadFromFile();
                }

                return m_Instance;
            }
        }

        #endregion

        #region Public Properties

        public string CoordinateSystem
        {
            get
            {
                return m_CoordinateSystem;
            }
            set
            {
                m_CoordinateSystem = value;

                // Each assignment rewrites the entire file, so setting both properties writes it
                // twice.
                AttemptSaveToFile();
            }
        }

        public string CoordinateSystemZone
        {
            get
            {
                return m_CoordinateSystemZone;
            }
            set
            {
                m_CoordinateSystemZone = value;

                AttemptSaveToFile();
            }
        }

        #endregion

        #region Constructor

        // Hide the constructor so the user has to rely on the "Instance" routine
        private GardaNiaSettings()
        {
            // Establish some defaults
            m_CoordinateSystem = "UtmWgs1984";
            // These values remain when no file exists or when the XML omits an element, because
            // the deserializer starts from a freshly constructed object.
            m_CoordinateSystemZone = "WGS1984UTMZone30N";
            
        }

        #endregion

        #region Private File Routines

        private static void AttemptLoadFromFile()
        {
            if (File.Exists(s_SystemSettingsFilePath))
            {
                m_LoadingFromFile = true;
                TextReader tr = null;
        
                try
                {

                    // Create an XmlSerializer for the GardaNiaSettings type.
                    XmlSerializer serializer = new XmlSerializer(typeof(GardaNiaSettings));
                    tr = new StreamReader(s_SystemSettingsFilePath);

                    // Read the settings.
                    var appSettings = (GardaNiaSettings) serializer.Deserialize(tr);

                    // The default instance created by SystemSettings is discarded here in favour
                    // of the loaded one.
                    m_Instance = appSettings;
                }
                finally
                {
                    if (tr != null)
                        tr.Close();

                    // Cleared in finally so that a failed read does not leave saving disabled.
                    m_LoadingFromFile = false;
                }
            }
        }

        private static void AttemptSaveToFile()
        {
            if (m_LoadingFromFile == false)
            {
                TextWriter tw = null;
                try
                {
                    // Creates any missing folders on the path and does nothing if they already
                    // exist.
                    Directory.CreateDirectory(Path.GetDirectoryName(s_SystemSettingsFilePath));

                    // Create an XmlSerializer for the GardaNiaSettings type.
                    XmlSerializer serializer = new XmlSerializer(typeof(GardaNiaSettings));
                    // Replaces any existing file contents.
                    tw = new StreamWriter(s_SystemSettingsFilePath);

                    // Serialize the settings instance.
                    serializer.Serialize(tw, m_Instance);
                }
                finally
                {
                    if (tw != null)
                        tw.Close();
                }
            }
        }

        #endregion

    }
}
