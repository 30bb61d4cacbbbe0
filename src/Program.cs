/*
 * Runs one of two jobs chosen by the first argument. "insert" keeps an SPSQLInsertion alive until
 * Enter is read, then stops it. "reclassify" or "declassify" with a file path reads a list of
 * SPDeclassification records and passes it to SPREDEClassification with the profiles. Any other
 * argument list prints usage and returns 2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using DistributionServer;

namespace SharePointClassifier
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "";
            if (command == "insert" && args.Length == 1)
            {
                SPSQLInsertion insertion = new SPSQLInsertion();
                Console.WriteLine("Uploading the result cache; press Enter to stop.");
                // ReadLine returns null at end of input, so with redirected empty input the upload
                // is stopped at once.
                Console.ReadLine();
                insertion.StopSQLInsertion();
                return 0;
            }
            if ((command == "reclassify" || command == "declassify") && args.Length == 2)
            {
                List<SPDeclassification> selected;
                using (StreamReader reader = new StreamReader(args[1]))
                {
                    selected = (List<SPDeclassification>)new XmlSerializer(typeof(List<SPDeclassification>)).Deserialize(reader);
                }
                string profileFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).TrimEnd('\\') + "\\Profiles";
                // Every *.xml in Profiles beside the program is parsed only when the callee first
                // reads Value. A missing folder or a malformed file therefore throws then, not
                // here.
                Lazy<List<XMLManager.Profile>> profiles = new Lazy<List<XMLManager.Profile>>(() => Directory.GetFiles(profileFolder, "*.xml")
                    .Select(path => (XMLManager.Profile)XMLManager.XMLParser.ParseXML(path, typeof(XMLManager.Profile))).ToList());
                SPREDEClassification classification = new SPREDEClassification();
                if (command == "reclassify")
                {
                    classification.ClassifySelectedSP(selected, profiles);
                }
                else
                {
                    classification.DeClassifySP(selected, profiles);
                }
                return 0;
            }
            Console.Error.WriteLine("Usage: SharePointClassifier.exe insert | reclassify FILE | declassify FILE");
            return 2;
        }
    }
}
