/*
 * Moves a finished record file into DDCModule\SPCache\<profile>\Success or \Failed beside the
 * executable, creating that folder first. Success files are always renamed to .spcs whatever
 * extension is passed, while failed files take the given extension.
 */
using System.IO;
using System.Reflection;

namespace DAL
{
    /// <summary>Hands records to the insert job: DDCModule\SPCache\&lt;profile&gt;\Success\ and \Failed\ beside the program.</summary>
    public static class SPDbManager
    {
        public static void LoadSPDataSuccessIntoFile(string path, string profileName, string extension)
        {
            MoveIntoCache(path, profileName, "Success", ".spcs");
        }

        public static void LoadSPDataFailedIntoFile(string path, string profileName, string extension)
        {
            MoveIntoCache(path, profileName, "Failed", extension);
        }

        private static void MoveIntoCache(string path, string profileName, string folder, string extension)
        {
            string cachePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).TrimEnd('\\') + "\\DDCModule\\SPCache\\" + profileName + "\\" + folder + "\\";
            Directory.CreateDirectory(cachePath);
            // The base name is kept, so tmp\r1.dat sent to Success becomes ...\Success\r1.spcs. An
            // existing file of that name makes File.Move throw IOException.
            File.Move(path, cachePath + Path.GetFileNameWithoutExtension(path) + extension);
        }
    }
}
