/*
 * Checks how paths of the form \%NAME%\rest are resolved: first from values stored in
 * Constants.Directories, then from the environment. The constructor makes a folder containing
 * sample.bin and stores it as SAMPLEDIR, so each test resolves its paths against its own folder.
 * The IO helpers, ConflictChecker and BinaryExists all resolve paths through these same values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Agent.Core.Common;
using Agent.Core.Configuration;
using Agent.Core.Softwares;
using Belrabex.Utilities;
using Xunit;

namespace Agent.Core.Tests
{
    public class DirectoriesAndIOTests
    {
        private readonly string _folder;
        private readonly string _file;

        public DirectoriesAndIOTests()
        {
            TestEnvironment.Ensure();
            _folder = TestEnvironment.NewFolder("io");
            _file = Path.Combine(_folder, "sample.bin");
            File.WriteAllText(_file, "sample");
            Constants.Directories.SetValues(new Dictionary<string, string> {{"SAMPLEDIR", _folder}});
        }

        [Fact]
        public void DirectoriesResolveStoredValuesThenTheEnvironment()
        {
            // "SampleDir" finds the stored SAMPLEDIR, so the lookup ignores case. A name that is
            // not stored is taken from the environment, and Temp gives an empty string here.
            Assert.Equal(_folder, Constants.Directories.GetPath("SampleDir"));
            Environment.SetEnvironmentVariable("AGENT_TEST_ONLY_DIR", "/from/environment");
            Assert.Equal("/from/environment", Constants.Directories.GetPath("AGENT_TEST_ONLY_DIR"));
            Assert.Equal(string.Empty, Constants.Directories.Temp);

            // GenerateEnvs contains the process environment, including variables set by the test,
            // plus APPDATA taken from the ApplicationData special folder.
            var envs = Constants.GenerateEnvs();
            Assert.Equal(Environment.GetEnvironmentVariable("HOME"), envs["HOME"]);
            Assert.Equal("/from/environment", envs["AGENT_TEST_ONLY_DIR"]);
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), envs["APPDATA"]);
        }

        [Fact]
        public void FilesAndFoldersAreFoundThroughTheirVariable()
        {
            Assert.True(IO.FileExists(@"\%SAMPLEDIR%\sample.bin"));
            Assert.False(IO.FileExists(@"\%SAMPLEDIR%\missing.bin"));
            Assert.True(IO.DirectoryExists(@"\%SAMPLEDIR%"));
            Assert.True(IO.DirectoryExists(_folder));
            Assert.False(IO.DirectoryExists(Path.Combine(_folder, "missing")));
            // The resolved path keeps the backslash from the pattern: the folder followed by
            // "\sample.bin".
            Assert.Equal(_folder + @"\sample.bin", IO.GetParsedPath(@"\%SAMPLEDIR%\sample.bin"));

            // CheckInfection reports the resolved location when the file exists, and an empty
            // location when it does not.
            Assert.True(IO.CheckInfection(@"\%SAMPLEDIR%\sample.bin", out var location));
            Assert.Equal(_folder + @"\sample.bin", location);
            Assert.False(IO.CheckInfection(@"\%SAMPLEDIR%\missing.bin", out location));
            Assert.Equal(string.Empty, location);
        }

        [Fact]
        public void AConflictingFolderIsOneWhoseFilesAreInUse()
        {
            var file = Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, "App")).FullName, "app.dat");
            File.WriteAllText(file, "in use");
            // IsRunning is true while a file in the folder is held open with FileShare.None, and
            // false once the handle is closed.
            var checker = new ConflictChecker {dirName = @"\%SAMPLEDIR%\App"};

            using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.True(checker.IsRunning(out _));
            Assert.False(checker.IsRunning(out _));
        }

        [Fact]
        public void BinaryExistsComparesTheChecksum()
        {
            var md5 = SecurityUtility.CalculateChecksum(_file);

            // The checksum comparison ignores case, and "<empty>" accepts any existing file. When
            // a third argument is given, a path without a variable is resolved against that
            // folder.
            Assert.True(IO.BinaryExists(@"\%SAMPLEDIR%\sample.bin", md5.ToUpper(), null));
            Assert.True(IO.BinaryExists(@"\%SAMPLEDIR%\sample.bin", "<empty>", null));
            Assert.False(IO.BinaryExists(@"\%SAMPLEDIR%\sample.bin", "0123456789abcdef0123456789abcdef", null));
            Assert.True(IO.BinaryExists(@"\sample.bin", md5, _folder));

            // The same name in the base and the X86 folder: the one whose checksum matches counts.
            var x86 = TestEnvironment.NewFolder("x86");
            File.WriteAllText(Path.Combine(x86, "sample.bin"), "x86 build");
            // Both BASE_PATH and BASE_PATH_X86 contain sample.bin with different content. Each
            // checksum matches one of the two files, so both calls succeed.
            Constants.Directories.SetValues(new Dictionary<string, string> {{"BASE_PATH", _folder}, {"BASE_PATH_X86", x86}});
            Assert.True(IO.BinaryExists(@"\sample.bin", SecurityUtility.CalculateChecksum(Path.Combine(x86, "sample.bin")), null));
            Assert.True(IO.BinaryExists(@"\sample.bin", md5, null));
        }
    }
}
