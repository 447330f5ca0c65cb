using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace OblaZa.Tests
{
    public class DiskOptimizerTests
    {
        [Fact]
        public async Task AnalyzeRelaysTheOptimisersLinesInOrder()
        {
            TestFolder.StubsOnPath();
            var before = Directory.GetFiles(Path.GetTempPath());
            var lines = new List<string>();
            var result = await DiskOptimizer.RunAsync(TestFolder.Program, "C:", false, lines.Add);
            Assert.True(result.Success); Assert.Equal(0, result.ExitCode);
            Assert.Contains("C:", lines[0]);
            var percents = lines.Where(l => l.Contains("%")).Select(l => int.Parse(new string(l.Where(char.IsDigit).ToArray()))).ToList();
            Assert.Equal(new[] { 0, 25, 50, 75, 100 }, percents);
            Assert.Empty(Directory.GetFiles(Path.GetTempPath()).Except(before));
        }

        [Theory]
        [InlineData("C:", true)]
        [InlineData("c:", true)]
        [InlineData("/", false)]
        [InlineData("C:\\", false)]
        [InlineData("CC:", false)]
        [InlineData("C", false)]
        [InlineData("C:'", false)]
        [InlineData("1:", false)]
        public void OnlyALetterAndAColonIsAVolume(string volume, bool valid) { Assert.Equal(valid, DiskOptimizer.ValidVolume(volume)); }

        [Fact]
        public async Task BadVolumeIsRefusedBeforeAnythingStarts()
        {
            var missingProgram = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "none.exe");
            var error = await Assert.ThrowsAsync<ArgumentException>(() => DiskOptimizer.RunAsync(missingProgram, "/", true, line => { }));
            Assert.Equal("请选择本地盘符。", error.Message);
        }

        [Fact]
        public void WorkerWithWrongArgumentsRunsNothing()
        {
            using (var folder = new TestFolder())
            {
                var output = Path.Combine(folder.Root, "out.txt");
                Assert.Equal(2, DiskOptimizer.RunWorker(new[] { "--disk-worker", "C:", "defragment", output }, "OblaZa.exe"));
                Assert.Equal(2, DiskOptimizer.RunWorker(new[] { "--disk-worker", "/", "analyze", output }, "OblaZa.exe"));
                Assert.Equal(2, DiskOptimizer.RunWorker(new[] { "--disk-worker", "C:", "analyze" }, "OblaZa.exe"));
                Assert.False(File.Exists(output));
            }
        }
    }
}
