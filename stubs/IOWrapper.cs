// Stand-in for defraglib's IOWrapper, which wraps Windows' defragmentation calls
// (FSCTL_GET_VOLUME_BITMAP, FSCTL_GET_RETRIEVAL_POINTERS, FSCTL_MOVE_FILE) and needs Windows and an
// NTFS volume. Here a volume is a folder that holds a plain text layout, volume.map: the first line
// is the volume's number of clusters; each further line is a file's path relative to the folder, a
// tab, then the file's extents as pairs "first cluster" "cluster count", all separated by spaces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FDO.Core.defraglib
{
    public static class IOWrapper
    {
        private const string LayoutName = "volume.map";

        /// <summary>
        /// One bit per cluster of the volume, set where a file holds that cluster.
        /// </summary>
        public static BitArray GetVolumeMap(string volume)
        {
            int clusters;
            var layout = ReadLayout(volume, out clusters);
            return UsedClusters(layout, clusters);
        }

        /// <summary>
        /// The file's extents: row i is { VCN after extent i, LCN of extent i }. Null for a file that
        /// the layout of its folder, or of the nearest folder above it that has one, does not hold.
        /// </summary>
        public static long[,] GetFileMap(string path)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            while (folder != null && !File.Exists(Path.Combine(folder, LayoutName)))
                folder = Path.GetDirectoryName(folder);
            if (folder == null)
                return null;

            int clusters;
            var extents = FindFile(ReadLayout(folder, out clusters), folder, path);
            if (extents == null)
                return null;

            var map = new long[extents.Count, 2];
            long vcn = 0;
            for (int i = 0; i < extents.Count; i++)
            {
                vcn += extents[i].Count;
                map[i, 0] = vcn;
                map[i, 1] = extents[i].Lcn;
            }
            return map;
        }

        /// <summary>
        /// Moves count clusters of the file, from its cluster vcn on, to the volume's clusters from
        /// lcn on, and writes the layout back.
        /// </summary>
        public static void MoveFile(string volume, string path, long vcn, long lcn, int count)
        {
            int clusters;
            var layout = ReadLayout(volume, out clusters);
            var extents = FindFile(layout, volume, path);
            if (extents == null)
                throw new IOException(path + " is not on volume " + volume);

            var used = UsedClusters(layout, clusters);
            for (long i = lcn; i < lcn + count; i++)
                if (used[(int)i])
                    throw new IOException("Cluster " + i + " of volume " + volume + " is not free");

            var lcns = extents.SelectMany(x => Enumerable.Range(0, (int)x.Count).Select(i => x.Lcn + i)).ToList();
            for (int i = 0; i < count; i++)
                lcns[(int)vcn + i] = lcn + i;

            // Clusters that follow each other on the volume are written back as one extent.
            extents.Clear();
            foreach (var cluster in lcns)
            {
                if (extents.Count > 0 && extents[extents.Count - 1].Lcn + extents[extents.Count - 1].Count == cluster)
                    extents[extents.Count - 1] = (extents[extents.Count - 1].Lcn, extents[extents.Count - 1].Count + 1);
                else
                    extents.Add((cluster, 1));
            }

            var lines = layout.Select(x => x.Key + "\t" + string.Join(" ", x.Value.Select(e => e.Lcn + " " + e.Count)));
            File.WriteAllLines(Path.Combine(volume, LayoutName), new[] { clusters.ToString() }.Concat(lines));
        }

        private static Dictionary<string, List<(long Lcn, long Count)>> ReadLayout(string folder, out int clusters)
        {
            var lines = File.ReadAllLines(Path.Combine(folder, LayoutName));
            clusters = int.Parse(lines[0]);
            var layout = new Dictionary<string, List<(long Lcn, long Count)>>();
            foreach (var line in lines.Skip(1).Where(x => x.Length > 0))
            {
                var parts = line.Split('\t');
                var numbers = parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToArray();
                layout[parts[0]] = Enumerable.Range(0, numbers.Length / 2).Select(i => (numbers[2 * i], numbers[2 * i + 1])).ToList();
            }
            return layout;
        }

        private static BitArray UsedClusters(Dictionary<string, List<(long Lcn, long Count)>> layout, int clusters)
        {
            var map = new BitArray(clusters);
            foreach (var extent in layout.Values.SelectMany(x => x))
                for (long i = extent.Lcn; i < extent.Lcn + extent.Count; i++)
                    map[(int)i] = true;
            return map;
        }

        private static List<(long Lcn, long Count)> FindFile(Dictionary<string, List<(long Lcn, long Count)>> layout, string folder, string path)
        {
            var fullPath = Path.GetFullPath(path);
            return layout.Where(x => Path.GetFullPath(Path.Combine(folder, x.Key)) == fullPath).Select(x => x.Value).FirstOrDefault();
        }
    }
}
