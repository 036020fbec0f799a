/*
 * Tests History<string>, a list of recent entries, together with its file round trip and
 * HistoryWalker, plus the regex that takes a file path off a command line. History keeps the
 * newest entry first, moves a re-added or touched entry to the front, and trims itself to MaxSize.
 * The walker steps through those entries and starts again from the newest when the history
 * changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CyvaRia;
using Xunit;

namespace Tests
{
    public class HistoryTests
    {
        /// <summary>
        /// Projects the stored values in order, newest first, so whole lists can be compared.
        /// </summary>
        static string[] Values(History<string> history)
        {
            return history.Items.Select(i => i.val).ToArray();
        }

        [Fact]
        public void KeepsTheNewestFirstWithinItsSizeAndRoundTripsThroughItsFile()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // Loading from a path with no file gives an empty history rather than failing.
            History<string> history = History<string>.Load(path);
            Assert.Equal(0, history.Size);
            history.MaxSize = 3;
            foreach (string sql in new[] { "a", "b", "c", "b", "d" })
                history.Add(sql);
            // Trace: a, b, c gives c,b,a. Re-adding b moves it to the front as b,c,a. Then d
            // pushes a out past MaxSize 3, leaving d,b,c.
            Assert.Equal(new[] { "d", "b", "c" }, Values(history));

            // Touch moves an existing entry to the front. Touching an absent one leaves the list
            // unchanged.
            history.Touch("c");
            history.Touch("zzz");
            Assert.Equal(new[] { "c", "d", "b" }, Values(history));
            history.Remove("d");
            Assert.Equal(new[] { "c", "b" }, Values(history));
            // Lowering MaxSize trims the oldest entries at once.
            history.MaxSize = 1;
            Assert.Equal(new[] { "c" }, Values(history));

            history.Add("e");
            history.Save();
            try
            {
                History<string> loaded = History<string>.Load(path);
                Assert.Equal(new[] { "e" }, Values(loaded));
                // The entry's date survives the file round trip along with its value.
                Assert.Equal(history.Items.First().date, loaded.Items.First().date);
                loaded.Clear();
                Assert.Equal(0, loaded.Size);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void WalkerStopsAtBothEndsAndStartsAgainOnAChange()
        {
            History<string> history = History<string>.Load(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            var walker = new HistoryWalker<string>(history);
            // On an empty history the walker stands at both ends at once and cannot move.
            Assert.True(walker.CurrentIsTheOldest && walker.CurrentIsTheNewest);
            Assert.False(walker.MoveToOlder());

            history.Add("old");
            history.Add("new");
            // The first step older lands on the newest entry, so a new walker starts before it.
            Assert.True(walker.MoveToOlder());
            Assert.Equal("new", walker.Current);
            Assert.True(walker.CurrentIsTheNewest);
            Assert.True(walker.MoveToOlder());
            Assert.Equal("old", walker.Current);
            Assert.True(walker.CurrentIsTheOldest);
            Assert.False(walker.MoveToOlder());
            Assert.Equal("old", walker.Current);
            Assert.True(walker.MoveToNewer());
            Assert.Equal("new", walker.Current);
            Assert.False(walker.MoveToNewer());

            // Adding an entry restarts the walker. Otherwise this step older would have reached
            // 'old' again, not the new entry.
            history.Add("newest");
            Assert.True(walker.MoveToOlder());
            Assert.Equal("newest", walker.Current);
        }

        [Fact]
        public void CommandLinePatternTakesThePathAfterTheExe()
        {
            // Built as MainWindow builds it from the exe's path.
            string exe = @"C:\Program Files (x86)\SdfBrowser.exe";
            // The pattern allows an optionally quoted exe path, then whitespace, then the argument
            // with optional quotes and trailing spaces. The capture must end in a character that
            // is neither a space nor a quote, so the surrounding quotes and spaces are dropped.
            string pattern = String.Format("^\\s*\"?{0}\"?\\s+\"?(\\S.+[^\\s\"])\"?\\s*$", Regex.Escape(exe));

            Assert.Equal(@"D:\my data\a.sdf", RegexCaptures.ExtractOne(pattern, "\"C:\\Program Files (x86)\\SdfBrowser.exe\" \"D:\\my data\\a.sdf\"", RegexOptions.IgnoreCase));
            Assert.Equal(@"D:\my data\a.sdf-auto", RegexCaptures.ExtractOne(pattern, @"c:\program files (x86)\sdfbrowser.exe D:\my data\a.sdf-auto ", RegexOptions.IgnoreCase));
            // With no argument after the exe the pattern does not match, and ExtractOne gives
            // null.
            Assert.Null(RegexCaptures.ExtractOne(pattern, "\"C:\\Program Files (x86)\\SdfBrowser.exe\"", RegexOptions.IgnoreCase));
            Assert.Equal("Ddl", "ddl".Capitalize());
        }
    }
}
