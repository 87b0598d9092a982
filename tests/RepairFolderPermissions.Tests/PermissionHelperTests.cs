/*
 * Checks two things about PermissionHelper through the lines it passes to LogAction. A missing
 * folder gives false and no log lines. The PermissionIneritance flag chooses the logged recursion
 * strategy and which folder is processed first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace RepairFolderPermissions.Tests
{
    public class PermissionHelperTests
    {
        [Fact]
        public void ApplyPermissionsOnAMissingFolderReturnsFalseAndLogsNothing()
        {
            var log = new List<string>();
            var helper = new PermissionHelper("Everyone") { LogAction = log.Add };

            // The random name is never created, so the folder does not exist.
            Assert.False(helper.ApplyPermissions(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())));
            Assert.Empty(log);
        }

        /// <summary>
        /// With inheritance on, top is processed first; with it off, the deepest folder c comes
        /// first.
        /// </summary>
        [Theory]
        [InlineData(true, "Recurse after changing permissions", "top")]
        [InlineData(false, "Recurse before changing permissions", "c")]
        public void PermissionIneritancePicksTheStrategyAndTheFirstFolder(bool inheritance, string strategy, string first)
        {
            // The folders form a chain top/b/c, so "first" is either the top or the deepest
            // folder.
            var top = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "top");
            Directory.CreateDirectory(Path.Combine(top, "b", "c"));
            var log = new List<string>();
            var helper = new PermissionHelper("Everyone") { LogAction = log.Add, PermissionIneritance = inheritance };
            try
            {
                helper.ApplyPermissions(top);
            }
            catch (Exception)
            {
                // Where the platform has no access control the first security write throws; only
                // what was logged before it is read.
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(top), true);
            }

            // The strategy line must be the first thing logged, before any "Processing " line.
            Assert.Equal("Setting recursion strategy: " + strategy, log[0]);
            // The path after the "Processing " prefix is cut down to its last name so the
            // temporary parent folders do not matter.
            var firstProcessed = log.First(l => l.StartsWith("Processing ")).Substring("Processing ".Length);
            Assert.Equal(first, Path.GetFileName(firstProcessed));
        }
    }
}
