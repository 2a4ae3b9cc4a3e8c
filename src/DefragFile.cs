using System.Collections.Generic;

namespace FDD.Core
{
    public class DefragFile
    {
        public string FilePath { get; set; }

        /// <summary>
        /// Extents of the file as IOWrapper.GetFileMap gives them: row i holds the VCN after
        /// extent i and the LCN of extent i. Null when the map can't be read.
        /// </summary>
        public long[,] FileMap { get; set; }

        /// <summary>
        /// True when the clusters of the file are not one contiguous run. An extent that starts
        /// right where the one before it ends continues the run.
        /// </summary>
        public bool IsFragmented()
        {
            long startVcn = 0;
            for (int i = 0; i < FileMap.GetLength(0) - 1; i++)
            {
                if (FileMap[i + 1, 1] != FileMap[i, 1] + FileMap[i, 0] - startVcn)
                    return true;
                startVcn = FileMap[i, 0];
            }
            return false;
        }

        /// <summary>
        /// The volume cluster (LCN) of each cluster of the file, in file order.
        /// </summary>
        public long[] GetClusterArray()
        {
            List<long> clusters = new List<long>();
            long startVcn = 0;
            for (int i = 0; i < FileMap.GetLength(0); i++)
            {
                for (long vcn = startVcn; vcn < FileMap[i, 0]; vcn++)
                    clusters.Add(FileMap[i, 1] + vcn - startVcn);
                startVcn = FileMap[i, 0];
            }
            return clusters.ToArray();
        }

        public long GetClusterCount()
        {
            return GetClusterArray().Length;
        }
    }
}
