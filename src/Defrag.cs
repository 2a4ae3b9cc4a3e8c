using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using FDO.Core.defraglib;
using System.Threading;
using System.Threading.Tasks;

namespace FDD.Core
{
    public class Defrag
    {
        #region Static

        private static Defrag _instance;
        public static Defrag Instance
        {
            get
            {
                // Created on first access.
                return _instance ?? (_instance = new Defrag());
            }
        }

        #endregion

        /// <summary>
        /// One display block covers this many clusters. For example, 1000 clusters with maxSize 300
        /// gives Ceiling(3.33) = 4.
        /// </summary>
        private int CalculateBlockSize(int mapLength, int maxSize)
        {
            //Number of clusters represented by one block of the map
            return (int)Math.Ceiling((decimal)mapLength / maxSize);
        }

        public ClusterStatus[] GetMap(string volume, int maxSize)
        {
            BitArray driveMap = IOWrapper.GetVolumeMap(volume);
            int blockSize = CalculateBlockSize(driveMap.Length, maxSize);

            // Rounds up, so the last block holds the clusters that are left over.
            int resultLength = (int)Math.Ceiling((decimal)driveMap.Length / blockSize);
            ClusterStatus[] mapToReturn = new ClusterStatus[resultLength];
            for (int i = 0; i < resultLength; i++)
            {
                int count = 0;
                for (int j = 0; j < blockSize && i * blockSize + j < driveMap.Length; j++)
                {
                    // A block is shown as used if any one of its clusters is in use.
                    count += driveMap[i * blockSize + j] ? 1 : 0;
                }

                if (count > 0)
                    mapToReturn[i] = ClusterStatus.NonFragmented;
                else
                    mapToReturn[i] = ClusterStatus.Empty;
            }

            return mapToReturn;
        }

        public List<Volume> GetVolumeList()
        {
            return DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed)
                .Select(x => new Volume() { Name = x.Name.TrimEnd('\\'), Description = x.VolumeLabel,TotalSize = x.TotalSize, TotalFree = x.TotalFreeSpace }).ToList();
        }

        public void DefragAction(Volume volume, int maxSize, Action<ClusterStatus[]> refreshAction, Action<string> statusAction, CancellationToken ct)
        {
            statusAction.Invoke("Getting file list...");
            //Build complete file list
            List<string> fileListStrings = DirSearch(volume.MainPath);
            statusAction.Invoke("Mapping files...");
            //Convert list of file paths to DefragFile
            DefragFile[] files = fileListStrings.Select(x => new DefragFile() { FilePath = x }).ToArray();
            statusAction.Invoke("Mapping drive...");

            //Get drive information
            BitArray driveMap = IOWrapper.GetVolumeMap(volume.Name);

            //Convert map to generic ClusterStatus Map
            ClusterStatus[] clusterMap = null;

            int refreshCounter = 10;

            //Defrag files
            foreach (var file in files)   
            {
                // Cancellation is checked once per file, so a move that has started runs to
                // completion.
                if (ct.IsCancellationRequested)
                    return;
                statusAction.Invoke("Processing file " + Path.GetFileName(file.FilePath));

                //Get current file map
                file.FileMap = IOWrapper.GetFileMap(file.FilePath);
                // Files whose map cannot be read are skipped and are never moved.
                if (file.FileMap == null)
                    continue;

                //Check if file is fragmented
                if (!file.IsFragmented())
                {
                    continue;
                }

                //Get current map of drive
                if (refreshCounter == 0)
                {
                    driveMap = IOWrapper.GetVolumeMap(volume.Name);
                    clusterMap = null;
                    refreshCounter = 10;
                }
                refreshCounter--;

                // The full-size map comes back through clusterMap so the next call can reuse it.
                var map = GetClusterMap(driveMap, files, file, maxSize, clusterMap, out clusterMap);

                refreshAction.Invoke(map);

                //Relocate
                Relocate(volume, file, driveMap);
            }

        }

        private ClusterStatus[] GetClusterMap(BitArray driveMap, DefragFile[] fileList, DefragFile currentFile, int maxSize, ClusterStatus[] originalMap, out ClusterStatus[] originalMapReturn)
        {
            // Reuses the full-size map handed back through originalMapReturn on the previous call,
            // so it is allocated only after a refresh.
            var tempMap = (originalMap == null) ? new ClusterStatus[driveMap.Length] : originalMap;

            Parallel.For(0, tempMap.Length, (i) =>
            {
                tempMap[i] = driveMap[i] ? ClusterStatus.NonFragmented : ClusterStatus.Empty;
            });

            //Convert filemap to a bitmap
            Parallel.For(0, fileList.Length, (i) =>
            {
                var file = fileList[i];
                if(file.FileMap != null)
                {
                    foreach (var cluster in file.GetClusterArray())
                    {
                        ClusterStatus status;

                        if (file.FilePath == currentFile.FilePath)
                            status = ClusterStatus.Active;
                        else if (file.IsFragmented())
                            status = ClusterStatus.Fragmented;
                        else
                            status = ClusterStatus.NonFragmented;
                            
                        tempMap[cluster] = status;
                    }
                }
            });

            //Shrink the map
            var blockSize = CalculateBlockSize(tempMap.Length, maxSize);

            //Convert the number of blocks to a list of fixed size blocks
            int resultLength = (int)Math.Ceiling((decimal)tempMap.Length / blockSize);
            ClusterStatus[] mapToReturn = new ClusterStatus[resultLength];
            for (int i = 0; i < resultLength; i++)
            {
                ClusterStatus mapResult = ClusterStatus.Empty;
                for (int j = 0; j < blockSize && (i * blockSize) + j < tempMap.Length; j++)
                {
                    int c = (i * blockSize) + j;

                    // Fragmented or Active stays once a block reaches it. Otherwise the last
                    // used cluster in the block decides, and a block is Empty only if all its
                    // clusters are.
                    if (mapResult != ClusterStatus.Fragmented && mapResult != ClusterStatus.Active && tempMap[c] != ClusterStatus.Empty)
                        mapResult = tempMap[c];
                }
                mapToReturn[i] = mapResult;
            }
            originalMapReturn = tempMap;
            return mapToReturn;
        }

        private bool Relocate(Volume volume, DefragFile file, BitArray driveMap)
        {
            //Find spot to move the file
            long spot = FindSpot(driveMap,file);

            //Check if a spot has been found
            if(spot == -1)
            {
                //No spot was found
                return false;
            }

            //Checks out, moving file
            try
            {
                IOWrapper.MoveFile(volume.Name, file.FilePath, 0, spot,(int)file.GetClusterCount());
                //Mark the spot as taken, so that no later file is sent to it
                long spotEnd = spot + file.GetClusterCount();
                for (long i = spot; i < spotEnd; i++)
                    driveMap[(int)i] = true;
                return true;
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Find a gap in the disk where the file can move
        /// </summary>
        private long FindSpot(BitArray driveMap, DefragFile file)
        {
            int sizeToFind = (int)file.GetClusterCount();

            for (long i = 0; i < driveMap.Length; i++)
            {
                if (CheckSpot(driveMap, i, sizeToFind))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Checks if there is room for the file to be moved to a certain location
        /// </summary>
        private bool CheckSpot(BitArray driveMap, long spotStart, int spotSize)
        {
            // Rejects a run that would extend past the end of the map before any bit is read.
            if (spotStart + spotSize > driveMap.Length)
                return false;

            for (int i = (int)spotStart; i < spotStart + spotSize; i++)
            {
                if (driveMap[i])//The spot is already occupied
                    return false;
            }
            return true;
        }

        private List<string> DirSearch(string sDir)
        {
            List<string> files = new List<string>();
            
            //Ignores specific bins
            if (sDir.Contains(@"Recycle.Bin") || sDir.Contains(@"Windows"))
                return files;

            try
            {
                // Paths longer than 260 characters are left out.
                string[] allFiles = Directory.GetFiles(sDir).Where(x => x.Length <= 260).ToArray();
                Parallel.For(0, allFiles.Length,(i) =>
                {
                    FileAttributes att;
                    try
                    {
                        att = File.GetAttributes(allFiles[i]);
                    }
                    catch (System.Exception)
                    {
                        //Only this file is left out
                        return;
                    }
                    if ((att & FileAttributes.System) != FileAttributes.System
                    && (att & FileAttributes.Compressed) != FileAttributes.Compressed
                    && (att & FileAttributes.Offline) != FileAttributes.Offline
                    && (att & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint
                    && (att & FileAttributes.SparseFile) != FileAttributes.SparseFile
                    && (att & FileAttributes.ReadOnly) != FileAttributes.ReadOnly
                    )
                        lock(files)
                        files.Add(allFiles[i]);
                });

                foreach (string fileName in Directory.GetDirectories(sDir))
                {
                    files.AddRange(DirSearch(fileName));
                }
            }
            catch (System.Exception)
            {
            	
            }

            return files;
        }
    }
}
