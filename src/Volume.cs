using System.IO;

namespace FDD.Core
{
    public class Volume
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public long TotalSize { get; set; }
        public long TotalFree { get; set; }

        /// <summary>
        /// Root folder of the volume: "C:" gives "C:\", a folder path gives that folder.
        /// </summary>
        public string MainPath
        {
            get { return Name.EndsWith(":") ? Name + Path.DirectorySeparatorChar : Name; }
        }
    }
}
