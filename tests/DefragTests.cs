using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FDD.Core;
using Xunit;

namespace FDD.Core.Tests
{
    public class DefragTests
    {
        // Writes a volume folder: its volume.map and an empty file for each file it names.
        private static string MakeVolume(string layout, params string[] otherFiles)
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "volume.map"), layout);
            foreach (var line in layout.Split('\n').Skip(1).Where(x => x.Length > 0))
                File.WriteAllText(Path.Combine(folder, line.Split('\t')[0]), "");
            foreach (var file in otherFiles)
                File.WriteAllText(Path.Combine(folder, file), "");
            return folder;
        }

        private static List<ClusterStatus[]> Run(string folder, CancellationToken ct, List<string> status = null)
        {
            var maps = new List<ClusterStatus[]>();
            Defrag.Instance.DefragAction(new Volume() { Name = folder }, 100, maps.Add, x => status?.Add(x), ct);
            return maps;
        }

        [Fact]
        public void GetVolumeListGivesThisMachinesFixedDrives()
        {
            var volumes = Defrag.Instance.GetVolumeList();

            Assert.NotEmpty(volumes);
            Assert.All(volumes, x => Assert.True(Directory.Exists(x.MainPath) && x.TotalFree <= x.TotalSize));
        }

        [Fact]
        public void GetMapShrinksTheVolumeToMaxSizeBlocks()
        {
            // 10 clusters in at most 4 blocks: 3 clusters a block, the last block holds cluster 9 alone.
            var folder = MakeVolume("10\na\t4 1 9 1\n");

            Assert.Equal(new[] { ClusterStatus.Empty, ClusterStatus.NonFragmented, ClusterStatus.Empty, ClusterStatus.NonFragmented }, Defrag.Instance.GetMap(folder, 4));
        }

        [Fact]
        public void DefragActionMovesAFragmentedFileIntoTheFirstFreeRun()
        {
            // "whole" is in two extents that follow each other, one run; "unmapped" has no map.
            var folder = MakeVolume("12\nfrag\t0 1 3 1\nwhole\t1 1 2 1\n", "unmapped");
            var status = new List<string>();

            var maps = Run(folder, CancellationToken.None, status);

            Assert.Equal("12\nfrag\t4 2\nwhole\t1 1 2 1\n", File.ReadAllText(Path.Combine(folder, "volume.map")));
            Assert.Contains("Processing file frag", status);
            Assert.Equal(new[] { ClusterStatus.Active, ClusterStatus.NonFragmented, ClusterStatus.NonFragmented, ClusterStatus.Active }, Assert.Single(maps).Take(4));
        }

        [Fact]
        public void DefragActionSendsEachFragmentedFileToItsOwnRun()
        {
            // Both files would go to cluster 4 if the first move were not marked on the drive map.
            var folder = MakeVolume("12\na\t0 1 2 1\nb\t1 1 3 1\n");

            Run(folder, CancellationToken.None);

            var runs = File.ReadAllLines(Path.Combine(folder, "volume.map")).Skip(1).Select(x => x.Split('\t')[1]);
            Assert.Equal(new[] { "4 2", "6 2" }, runs.OrderBy(x => x));
        }

        [Theory]
        [InlineData("6\nfrag\t0 2 3 2\n", false)] // no free run of 4 clusters
        [InlineData("12\nfrag\t0 1 3 1\n", true)] // cancelled before the first file
        public void DefragActionLeavesTheFileWhereItIs(string layout, bool cancelled)
        {
            var folder = MakeVolume(layout);

            Run(folder, new CancellationToken(cancelled));

            Assert.Equal(layout, File.ReadAllText(Path.Combine(folder, "volume.map")));
        }
    }
}
