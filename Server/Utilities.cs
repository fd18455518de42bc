/*
 * Reads a text resource embedded in the program's assembly and returns its full contents.
 */
using System.IO;

namespace Server
{
  public static class Utilities
    {
        public static string ReadEmbededResource(string fileName)
        {
            // Passing typeof(Program) scopes the name to the Server namespace, so "version.txt"
            // looks up "Server.version.txt".
            using (Stream stream = typeof(Program).Assembly.GetManifestResourceStream(typeof(Program), fileName))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
