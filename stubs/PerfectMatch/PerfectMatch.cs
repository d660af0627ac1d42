// Stand-in for the subtitle helper PerfectMatch.exe, which the extension starts from its own folder.
// The real helper fetches subtitles from a web service that can't be had here; this one only prints
// the arguments that it was started with, one a line.
using System;

namespace PerfectMatch {
    public static class Program {
        public static void Main(string[] args) {
            foreach (string arg in args) {
                Console.WriteLine(arg);
            }
        }
    }
}
