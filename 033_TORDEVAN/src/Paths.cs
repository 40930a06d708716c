using System.IO;

namespace TORDEVAN
{
    /// <summary>Path helpers shared by the modules.</summary>
    public static class Paths
    {
        //  A name made fit for one folder level: characters a file name cannot hold become '_'.
        public static string Sanitize(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }
    }
}
