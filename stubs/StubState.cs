// Stand-in support, not product code: the state folder that the stand-ins of one machine share
// (radio states, Bluetooth servers, the Wi-Fi networks in the air). The setting STUBS_STATE_DIR
// names it; by default it is connect2-stubs under the temp folder. FoxTool.c finds it the same way.
using System;
using System.IO;

namespace Stubs
{
    internal static class StubState
    {
        public static string Folder(string name)
        {
            string root = Environment.GetEnvironmentVariable("STUBS_STATE_DIR");
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(Path.GetTempPath(), "connect2-stubs");
            }
            string path = Path.Combine(root, name);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
