using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace OblaZa.Tests
{
    public class SpaceAnalyzerTests
    {
        [Fact]
        public void SizesRollUpAndLinksAreNotWalked()
        {
            using (var folder = new TestFolder())
            {
                var root = Path.Combine(folder.Root, "disk");
                folder.File("disk/a/x.bin", 100); folder.File("disk/a/b/y.bin", 300); folder.File("disk/z.bin", 50);
                // The 5000-byte file is reachable only through the link, so it must count toward
                // nothing, while the link itself counts once in Links.
                folder.File("outside/huge.bin", 5000); folder.Link(Path.Combine(folder.Root, "outside"), "disk/link");
                var result = SpaceAnalyzer.Scan(new[] { root }, CancellationToken.None, null);
                Assert.True(result.Complete);
                var top = Assert.Single(result.Roots);
                Assert.Equal(root, top.Path); Assert.Null(top.Parent);
                // 450 = 100 + 300 + 50, and only z.bin lies directly in the root.
                Assert.Equal(3, top.Files); Assert.Equal(450, top.Bytes); Assert.Equal(1, top.DirectFiles); Assert.Equal(50, top.DirectBytes);
                var a = Assert.Single(top.Children);
                Assert.Same(top, a.Parent); Assert.Equal(400, a.Bytes); Assert.Equal(2, a.Files); Assert.Equal(1, a.DirectFiles); Assert.Equal(100, a.DirectBytes);
                Assert.Equal(300, Assert.Single(a.Children).Bytes);
                Assert.Equal(new long[] { 300, 100, 50 }, result.Largest.Select(f => f.Bytes));
                Assert.Equal(3, result.Files); Assert.Equal(450, result.Bytes); Assert.Equal(1, result.Links); Assert.Equal(0, result.Errors);
            }
        }

        [Fact]
        public void LargestKeepsTheTwoHundredBiggestAcrossTrims()
        {
            using (var folder = new TestFolder())
            {
                // 2503 is prime and does not divide 7919, so the 2500 sizes are distinct and
                // non-zero, names f+size never collide, and the sizes arrive in no order.
                var sizes = Enumerable.Range(1, 2500).Select(i => i * 7919 % 2503).ToList();
                foreach (var size in sizes) folder.File("disk/f" + size, size);
                var result = SpaceAnalyzer.Scan(new[] { Path.Combine(folder.Root, "disk") }, CancellationToken.None, null);
                Assert.Equal(sizes.OrderByDescending(n => n).Take(200).Select(n => (long)n), result.Largest.Select(f => f.Bytes));
            }
        }

        [Fact]
        public void UnlistableFolderCountsAnError()
        {
            using (var folder = new TestFolder())
            {
                // This folder is never created, so listing the root fails.
                var result = SpaceAnalyzer.Scan(new[] { Path.Combine(folder.Root, "gone") }, CancellationToken.None, null);
                Assert.Equal(1, result.Errors); Assert.Equal(1, result.Roots[0].Errors);
            }
        }

        [Fact]
        public void StoppedScanKeepsWhatWasReadAndIsIncomplete()
        {
            using (var folder = new TestFolder())
            {
                for (int i = 0; i < 1500; i++) folder.File("disk/f" + i, 1);
                var stop = new CancellationTokenSource();
                // The first progress report cancels the scan; the asserts pin that it comes after
                // 1000 files and that those files stay counted.
                var result = SpaceAnalyzer.Scan(new[] { Path.Combine(folder.Root, "disk") }, stop.Token, (files, path) => stop.Cancel());
                Assert.False(result.Complete);
                Assert.Equal(1000, result.Files); Assert.Equal(1000, result.Roots[0].Bytes);
            }
        }
    }
}
