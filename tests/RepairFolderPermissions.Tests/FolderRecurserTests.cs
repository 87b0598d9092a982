/*
 * Checks that FolderRecurser calls its folder and file callbacks once per item, in the order
 * RecurseFirst selects. It builds a tree top/a/b with one file in each folder, records each call
 * as "D name" or "F name", and compares the joined list.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace RepairFolderPermissions.Tests
{
    public class FolderRecurserTests
    {
        /// <summary>
        /// With RecurseFirst off, each folder is reported before anything under it and its files
        /// after its subfolders; with it on, b.txt and b come first and top comes last.
        /// </summary>
        [Theory]
        [InlineData(false, "D top,D a,D b,F b.txt,F a.txt,F top.txt")]
        [InlineData(true, "F b.txt,D b,F a.txt,D a,F top.txt,D top")]
        public void ProcessFolderHandlesEachFolderOnceInTheOrderRecurseFirstPicks(bool recurseFirst, string expected)
        {
            // The random folder above top is what the finally block deletes, so the whole tree is
            // removed even if processing throws.
            var top = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "top");
            var deepest = Path.Combine(top, "a", "b");
            Directory.CreateDirectory(deepest);
            File.WriteAllText(Path.Combine(top, "top.txt"), "");
            File.WriteAllText(Path.Combine(top, "a", "a.txt"), "");
            File.WriteAllText(Path.Combine(deepest, "b.txt"), "");
            var actions = new List<string>();
            try
            {
                var recurser = new FolderRecurser(f => actions.Add("D " + Path.GetFileName(f)),
                                                  f => actions.Add("F " + Path.GetFileName(f)));
                recurser.RecurseFirst = recurseFirst;
                recurser.ProcessFolder(top);
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(top), true);
            }

            Assert.Equal(expected, string.Join(",", actions));
        }
    }
}
