/*
 * Runs the extension end to end: each test registers Legendas230.dll through Explorer.exe under
 * mono, then lists or clicks the menu for a video file in its own fresh temporary folder. Setting
 * MONO_REGISTRY_PATH inside that folder gives each test its own registry, and Dispose deletes the
 * registry along with the video, so no registration carries over to another test. Explorer fails
 * the test on a timeout or a non-zero exit code. Download turns the output into lines, one for
 * each argument the helper was started with, and the tests compare those lines with the expected
 * hash, path, number and mode.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Legendas230.Tests {
    /// <summary>The jobs from their start: bin/Explorer.exe as a child process, with a registry of the test's own.</summary>
    public class ExplorerTests : IDisposable {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Dll = Path.Combine(Bin, "Legendas230.dll");
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly string video;

        public ExplorerTests() {
            video = Path.Combine(folder, "meu filme.avi");
        }

        public void Dispose() {
            Directory.Delete(folder, true);
        }

        private string Explorer(params string[] args) {
            // Each argument is wrapped in double quotes so that paths with spaces, such as the
            // video's, reach Explorer.exe as one argument. Redirecting standard output so it can
            // be returned requires UseShellExecute to be off.
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Bin, "Explorer.exe") }.Concat(args).Select(a => "\"" + a + "\""))) {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(folder, "registry");
            using (Process explorer = Process.Start(start)) {
                // The output ends when PerfectMatch.exe, which shares it, has ended too.
                Task<string> output = explorer.StandardOutput.ReadToEndAsync();
                // Wait returns false if the stream has not ended after 60 seconds; the child is
                // then killed so that the test does not hang.
                if (!output.Wait(60000)) {
                    explorer.Kill();
                    Assert.Fail("Explorer.exe " + args[0] + " took over a minute");
                }
                // The output has ended, but the exit code can only be read once the process itself
                // has exited.
                explorer.WaitForExit();
                Assert.Equal(0, explorer.ExitCode);
                return output.Result;
            }
        }

        private string[] Download(string verb, byte[] data) {
            File.WriteAllBytes(video, data);
            Explorer("register", Dll);
            // Each line the helper prints is one of its arguments; RemoveEmptyEntries drops the
            // empty piece after the final newline.
            return Explorer("click", verb, video).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void RegisterOffersTheEntriesAndUnregisterTakesThemAway() {
            Explorer("register", Dll);
            Assert.Contains("sub_menu_legendas_ingles_top_10", Explorer("menu", video));
            Explorer("unregister", Dll);
            // With no handler left, the menu prints only this sentence; Trim removes its line
            // break.
            Assert.Equal("The menu is empty.", Explorer("menu", video).Trim());
        }

        [Fact]
        public void DownloadStartsTheHelperWithTheHashOfASmallFile() {
            // The words 2^36 and 3; under 64 KiB both passes read them: 16 + 2 * (2^36 + 3) = 0x2000000016.
            byte[] data = BitConverter.GetBytes(1L << 36).Concat(BitConverter.GetBytes(3L)).ToArray();
            // The hash is printed as 16 hex digits, and the path comes back with its space
            // replaced by an asterisk.
            Assert.Equal(new[] { "0000002000000016", video.Replace(' ', '*'), "36", "top" }, Download("sub_menu_legendas_europa_top_10", data));
        }

        [Fact]
        public void DownloadOfALargeFileSumsItsFirstAndLast64KiB() {
            // 200 KiB of zeros but the words 1 at the start, 7 in the middle (read by neither pass) and
            // 2 at the end: 204800 + 1 + 2 = 0x32003.
            byte[] data = new byte[204800];
            data[0] = 1;
            // Byte 100000 lies past the first 65536 bytes and before 204800 - 65536 = 139264,
            // where the last 64 KiB start.
            data[100000] = 7;
            // 204792 is 204800 - 8, the first byte of the last 8-byte word.
            data[204792] = 2;
            Assert.Equal(new[] { "0000000000032003", video.Replace(' ', '*'), "6", "melhor" }, Download("sub_menu_legendas_brasil_melhor_legenda", data));
        }
    }
}
