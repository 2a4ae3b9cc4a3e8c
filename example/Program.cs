/*
 * Prints every volume with its free and total bytes, then, given a volume name argument, shows
 * that volume's block map, defragments it while printing each new map and status line, and shows
 * the map afterwards.
 */
using System;
using System.Linq;
using System.Threading;
using FDD.Core;

namespace FDD.Example
{
    class Program
    {
        /// <summary>
        /// Caps the number of blocks a map is shrunk to, so each printed map is at most 64
        /// characters.
        /// </summary>
        private const int MaxSize = 64;

        // One character a block: Empty, NonFragmented, Fragmented, Active.
        private static string Show(ClusterStatus[] map)
        {
            // Indexes by enum value, so the string's order must match ClusterStatus: Fragmented
            // (2) gives 'F'.
            return new string(map.Select(x => ".#FA"[(int)x]).ToArray());
        }

        static void Main(string[] args)
        {
            foreach (var volume in Defrag.Instance.GetVolumeList())
                Console.WriteLine("{0} ({1}): {2} of {3} bytes free", volume.Name, volume.Description, volume.TotalFree, volume.TotalSize);

            if (args.Length == 0)
                return;

            var cts = new CancellationTokenSource();
            // Setting e.Cancel keeps Ctrl+C from ending the process, so the run stops through the
            // token and the final map still prints.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; cts.Cancel(); };

            Console.WriteLine("Map:   " + Show(Defrag.Instance.GetMap(args[0], MaxSize)));
            Defrag.Instance.DefragAction(new Volume() { Name = args[0] }, MaxSize,
                map => Console.WriteLine("Map:   " + Show(map)), Console.WriteLine, cts.Token);
            Console.WriteLine("After: " + Show(Defrag.Instance.GetMap(args[0], MaxSize)));
        }
    }
}
