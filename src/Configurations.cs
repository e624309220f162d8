namespace LMANHelper
{
    using System;
    using System.IO;
    using System.Xml.Serialization;

    public static class Configurations
    {
        /// <summary>
        /// The exe's folder, always ending in a separator; mono-service gives it without one.
        /// </summary>
        public static readonly string AppMainPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;

        public static ConfigParameters con;

        public static void ReadConfigParametersFromFile()
        {
            using (FileStream file = File.OpenRead(AppMainPath + "LMANConfig.xml"))
            {
                con = (ConfigParameters)new XmlSerializer(typeof(ConfigParameters)).Deserialize(file);
            }
            // A Windows service runs in System32, so a relative folder is taken beside the exe.
            con.TIBApplicationLogFolderPath = Path.Combine(AppMainPath, con.TIBApplicationLogFolderPath);
            Directory.CreateDirectory(con.TIBApplicationLogFolderPath);
        }
    }
}
