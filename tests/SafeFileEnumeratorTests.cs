/*
 * Checks SafeFileEnumerator's recursive searches on a temporary tree. Only entries named exactly
 * like the pattern should come back, from every depth, in a fixed order.
 */
using System.IO;
using Xunit;

namespace SyleRen.Tests
{
    public class SafeFileEnumeratorTests
    {
        [Fact]
        public void FindsMatchesInNestedFolders()
        {
            // A random name under the temporary folder keeps each run's tree apart from others.
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(root, "a", "b", "match"));
            Directory.CreateDirectory(Path.Combine(root, "match"));
            File.WriteAllText(Path.Combine(root, "a", "b", "match.exe"), "");
            File.WriteAllText(Path.Combine(root, "match.exe"), "");
            // other.exe has a different name, so it must not appear among the file results.
            File.WriteAllText(Path.Combine(root, "a", "other.exe"), "");

            // Assert.Equal compares the sequences in order, so the match two levels down must come
            // before the one at the root.
            Assert.Equal(new[] { Path.Combine(root, "a", "b", "match.exe"), Path.Combine(root, "match.exe") },
                SyleRen.SafeFileEnumerator.EnumerateFiles(root, "match.exe", SearchOption.AllDirectories));
            Assert.Equal(new[] { Path.Combine(root, "a", "b", "match"), Path.Combine(root, "match") },
                SyleRen.SafeFileEnumerator.EnumerateDirectories(root, "match", SearchOption.AllDirectories));
            Directory.Delete(root, true);
        }
    }
}
