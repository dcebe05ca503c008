/*
 * Runs the chainer executable under mono against a package that wixl builds fresh for each test,
 * then checks what the run left behind: the copied files in the cache folder, the chainer log and
 * the MSI log. Every process starts in a temporary working folder, and its SystemRoot points at a
 * Windows folder inside it, so the cache is written there. xUnit creates a new instance per test,
 * so the constructor rebuilds the folder, the package and its cab each time.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace iChain.Tests
{
    public class iChainTests
    {
        const string ProductCode = "{12345678-1234-1234-1234-123456789ABC}"; // as in chained.wxs

        /// <summary>
        /// Single throws unless exactly one AssemblyMetadata attribute has the key iChainExe.
        /// </summary>
        static readonly string s_sExePath = typeof(iChainTests).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "iChainExe").Value!;

        // A fresh working folder with SystemRoot inside it, and the package to chain in its own folder.
        readonly string m_sWorkDir = Directory.CreateTempSubdirectory("ichain").FullName;
        string SourceDir => Path.Combine(m_sWorkDir, "source");
        string Package => Path.Combine(SourceDir, "chained.msi");
        /// <summary>
        /// Must agree with ProductCode, since the chainer is expected to name the cache folder
        /// after the package's product code.
        /// </summary>
        string CacheDir => Path.Combine(m_sWorkDir, "Windows", "Installer", "_" + ProductCode);
        /// <summary>
        /// An empty string for a missing log lets tests assert that nothing was logged.
        /// </summary>
        string ChainLog => ReadLog(@"\iProInstLogs\iChain.log");
        string MsiLog => ReadLog(@"\iProInstLogs\iChainMsi.log");

        public iChainTests()
        {
            Directory.CreateDirectory(SourceDir);
            // wixl must exit with 0, or the test fails here.
            Assert.Equal(0, Run("wixl", "-o", Package, Path.Combine(AppContext.BaseDirectory, "chained.wxs")));
            // AssertCached expects this cab to be copied with the package, and deleting it makes
            // caching fail.
            File.WriteAllText(Path.Combine(SourceDir, "IntelHS.cab"), "cab");
        }

        int Run(string sFileName, params string[] args)
        {
            var startInfo = new ProcessStartInfo(sFileName, args) { WorkingDirectory = m_sWorkDir };
            startInfo.Environment["SystemRoot"] = Path.Combine(m_sWorkDir, "Windows");
            using var p = Process.Start(startInfo)!;
            // A process still running after 60 seconds fails the test instead of hanging it.
            Assert.True(p.WaitForExit(60000), sFileName + " did not exit");
            return p.ExitCode;
        }

        int RunChain(params string[] args)
        {
            // Puts the executable path first, so mono receives it ahead of the chainer's own
            // arguments.
            return Run("mono", new[] { s_sExePath }.Concat(args).ToArray());
        }

        string ReadLog(string sName)
        {
            string sPath = Path.Combine(m_sWorkDir, sName);
            return File.Exists(sPath) ? File.ReadAllText(sPath) : "";
        }

        void AssertCached()
        {
            Assert.Equal(File.ReadAllBytes(Package), File.ReadAllBytes(Path.Combine(CacheDir, "chained.msi")));
            Assert.Equal("cab", File.ReadAllText(Path.Combine(CacheDir, "IntelHS.cab")));
        }

        void AssertInstalledFromCache(string sUILevel, string sCommandLine)
        {
            string sLog = MsiLog;
            Assert.Contains("=== Installing package: " + Path.Combine(CacheDir, "chained.msi") + " ===", sLog);
            Assert.Contains("UI level: " + sUILevel, sLog);
            // The trailing newline makes the expected text the end of the logged command line, not
            // just a prefix of it.
            Assert.Contains("Command line: " + sCommandLine + "\n", sLog);
            // Requiring the commit to be the last line shows that nothing was logged after it.
            Assert.EndsWith("=== Transaction committed ===\n", sLog);
        }

        /// <summary>
        /// Both rows expect the same command line: UI=2 becomes the UI level, and INSTALLDIR comes
        /// out quoted whether or not it was given with quotes.
        /// </summary>
        [Theory]
        [InlineData("2", "UI=2", "INSTALLDIR=/opt/chained")]
        [InlineData("3", "INSTALLDIR=\"/opt/chained\"")]
        public void ChainInstall_CachesPackageAndInstallsItFromTheCacheInTheParentTransaction(string sUILevel, params string[] options)
        {
            Assert.Equal(0, RunChain(new[] { "5", Package }.Concat(options).ToArray()));

            AssertCached();
            Assert.Contains("Joining Transaction", ChainLog);
            AssertInstalledFromCache(sUILevel, "ICHAIN=TRUE INSTALLDIR=\"/opt/chained\"");
        }

        [Fact]
        public void CacheOnly_CachesAndInstallsNothingAndFailsWhenItCannotCache()
        {
            Assert.Equal(0, RunChain("5", Package, "UI=2", "/CacheOnly"));

            AssertCached();
            Assert.DoesNotContain("Joining Transaction", ChainLog);
            Assert.Equal("", MsiLog);

            File.Delete(Path.Combine(SourceDir, "IntelHS.cab"));
            // With the cab gone, caching fails and /CacheOnly exits with 1.
            Assert.Equal(1, RunChain("5", Package, "UI=2", "/CacheOnly"));
        }

        [Fact]
        public void CacheFailure_StartsItselfAgainWithCacheOnlyThenGoesOnWithTheInstall()
        {
            File.Delete(Path.Combine(SourceDir, "IntelHS.cab"));

            // The exit code is not checked; only the logs are.
            RunChain("5", Package, "UI=2");

            string sLog = ChainLog;
            Assert.Contains("Args: \"5\" \"" + Package + "\" \"UI=2\" /CacheOnly", sLog);
            Assert.Contains("Already Elevated and Cache still fails. Rollback Install.", sLog);
            // The child's failure must be logged before the parent logs that the child exited.
            Assert.True(sLog.IndexOf("Elevated Child exited.") > sLog.IndexOf("Already Elevated"));
            Assert.Contains("Elevated Lauch returned Success. Continue Install.", sLog);
            // No INSTALLDIR option was given, so the property stays empty.
            AssertInstalledFromCache("2", "ICHAIN=TRUE INSTALLDIR=");
        }

        [Fact]
        public void BadInput_IsLoggedAndNothingIsInstalled()
        {
            // With no arguments, the array index exception is logged and the run exits with 1.
            Assert.Equal(1, RunChain());
            Assert.Contains("Exception in Chainer: Index was outside the bounds of the array.", ChainLog);

            string sNotAnMsi = Path.Combine(SourceDir, "notes.msi");
            File.WriteAllText(sNotAnMsi, "not a package");
            Assert.Equal(1, RunChain("5", sNotAnMsi));
            Assert.Contains("Source MSI: " + sNotAnMsi + "\nException in Chainer:", ChainLog);
            // The bad package fails before anything is created under Windows.
            Assert.False(Directory.Exists(Path.Combine(m_sWorkDir, "Windows")));

            // With 0 as the first argument, TransactionFromHandle fails and no MSI log is written.
            Assert.Equal(1, RunChain("0", Package, "UI=2"));
            Assert.Contains("TransactionFromHandle Exception:", ChainLog);
            Assert.Equal("", MsiLog);
        }
    }
}
