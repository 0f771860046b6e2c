/*
 * End-to-end tests that run the setup executable through Scratch.Setup and assert its exit code
 * and the text it writes to result.txt in the scratch folder. The pattern shown is exit 0 with a
 * bare OK on success, exit 1 with an ERROR line naming the refusal, and exit 2 when the arguments
 * are rejected. The online cases start a StubServer for each test and pass its loopback URL with
 * /server, so every answer comes from that local process. They check the refusal messages, not a
 * completed install.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace GxSetup.Tests
{
    /// <summary>The jobs as a user runs them: gx-setup.exe /test DIR ...</summary>
    public class JobTests : Scratch
    {
        // The second lease is well formed, a base64 JSON payload, a dot and a base64 64-byte
        // signature, but the signature is not the vendor's.
        [Theory]
        [InlineData("{\"hello\": 1}", "ERROR This is not an activation file.")]
        [InlineData("{\"lease\": \"eyJhcHAiOiJsb3JzYWRleCIsImRldmljZSI6IngifQ==.AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA==\", \"package_key\": \"AAAA\"}",
            "ERROR The licence is not genuine.")]
        public void ActivationFileIsChecked(string content, string error)
        {
            // The file is written inside the scratch folder, so Dispose deletes it along with
            // everything else.
            string file = Path.Combine(Dir, "activation.json");
            File.WriteAllText(file, content);
            // Dir appears twice: first as Setup's folder for reading result.txt, then after /test
            // as the program's own argument. Exit 1 marks a refused activation file.
            Assert.Equal(1, Setup(out string result, Dir, "/test", Dir, "/activation", file));
            // Contains rather than Equal, so the check still passes if result.txt holds more than
            // the ERROR line.
            Assert.Contains(error, result);
        }

        [Fact]
        public void UninstallRemovesFolderShortcutsAndEntry()
        {
            // Builds under Dir what the uninstall job has to clear: a program folder holding an
            // empty executable, two shortcut files and an entry file. The contents are empty
            // because only existence is checked afterwards.
            string app = Path.Combine(Dir, "Programs", "gx-results-lorsadex");
            Directory.CreateDirectory(app); File.WriteAllText(Path.Combine(app, "gx-setup.exe"), "");
            string[] files = { Path.Combine(Dir, "Desktop", "galleRa results LORSADEX.lnk"), Path.Combine(Dir, "StartMenu", "galleRa results LORSADEX.lnk"), Path.Combine(Dir, "uninstall-entry.json") };
            foreach (string f in files) { Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f, ""); }
            // Success is exit 0 plus a result of exactly OK once the line end is trimmed.
            Assert.Equal(0, Setup(out string result, Dir, "/test", Dir, "/uninstall"));
            Assert.Equal("OK", result.Trim());
            Assert.False(Directory.Exists(app));
            // File.Exists serves as the predicate, so the test fails if any one of the three files
            // is still there.
            Assert.DoesNotContain(files, File.Exists);
        }

        [Fact]
        public void BadArgumentsExitWithTwo()
        {
            // With null as dir, Setup reads no result file, so only the exit code is compared.
            // Here /test is given no folder after it.
            Assert.Equal(2, Setup(out _, null, "/test"));
            // /server combined with /uninstall must be rejected as bad arguments.
            Assert.Equal(2, Setup(out _, Dir, "/test", Dir, "/server", "http://licence.example.org:80", "/uninstall"));
            // /server with /update but no /test must also give exit 2.
            Assert.Equal(2, Setup(out _, null, "/server", "http://licence.example.org:80", "/update"));
        }

        [Fact]
        public void InstallOnlineEndsAtTheRefusal()
        {
            using (StubServer s = new StubServer())
            {
                // The code is well formed, so the expected text is the refusal for a code that is
                // not accepted, together with exit 1.
                Assert.Equal(1, Setup(out string result, Dir, "/test", Dir, "/server", s.Url, "/code", "abcde-fghij-klmno-pqrst"));
                Assert.Contains("ERROR This licence code is not valid (wrong, ended or suspended).", result);
            }
        }

        [Fact]
        public void UpdateNeedsTheSavedCodeThenAsksTheServer()
        {
            using (StubServer s = new StubServer())
            {
                // On the first run no settings file exists under Dir, so the expected error is the
                // one about a missing saved code.
                Assert.Equal(1, Setup(out string result, Dir, "/test", Dir, "/server", s.Url, "/update"));
                Assert.Contains("ERROR No licence code is saved on this computer. Activate in the app first (Subscription).", result);
                // The path is built under Dir, so the test relies on the program looking for its
                // settings there when it runs with /test Dir.
                string settings = Path.Combine(Dir, "AppData", "galleRa Results LORSADEX by GarvodexX", "settings.json");
                Directory.CreateDirectory(Path.GetDirectoryName(settings));
                // Saves a code under lease.code so the second run gets past the saved-code check
                // and fails on the server's refusal instead.
                File.WriteAllText(settings, "{\"lease\": {\"code\": \"ABCDE-FGHIJ-KLMNO-PQRST\", \"lease\": \"x.y\"}}");
                Assert.Equal(1, Setup(out result, Dir, "/test", Dir, "/server", s.Url, "/update"));
                Assert.Contains("ERROR This licence code is not valid (wrong, ended or suspended).", result);
            }
        }
    }

    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests : Scratch
    {
        /// <summary>
        /// Converts hex to bytes two characters at a time. An odd trailing character is dropped by
        /// the integer division, so "0a1" gives the single byte 0x0a.
        /// </summary>
        private static byte[] Hex(string h) { return Enumerable.Range(0, h.Length / 2).Select(i => Convert.ToByte(h.Substring(i * 2, 2), 16)).ToArray(); }

        [Fact]
        public void Ed25519VerifiesRfc8032Test1()
        {
            // FromSpki takes base64 text, so the hex bytes are re-encoded before the call.
            var key = Ed25519.FromSpki(Convert.ToBase64String(Hex("302a300506032b6570032100" + "d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a")));
            byte[] sig = Hex("e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b");
            // The signed message is empty, and the signature must verify exactly as given.
            Assert.True(Ed25519.Verify(key, new byte[0], sig));
            // Flipping the lowest bit of the first signature byte must make the same check fail.
            sig[0] ^= 1;
            Assert.False(Ed25519.Verify(key, new byte[0], sig));
        }

        [Fact]
        public void GcmDecryptsTheZeroVectorAndRefusesABadTag()
        {
            byte[] data = Hex("00cea7403d4d606b6e074ec5d3baf39d18");
            byte[] tag = Hex("d0d1c8a799996bf0265b98b5d48ab919");
            // The data is passed with offset 1 and length 16, so its first byte is skipped and
            // only the 16 bytes after it are decrypted. The expected output is sixteen zero bytes.
            Assert.Equal(new byte[16], Gcm.Decrypt(new byte[32], new byte[12], data, 1, 16, tag));
            tag[15] ^= 1;
            // After a one-bit change in the tag, Decrypt must throw instead of returning data.
            Assert.ThrowsAny<Exception>(() => Gcm.Decrypt(new byte[32], new byte[12], data, 1, 16, tag));
        }

        [Theory]
        [InlineData("abcde fghij-klmno pqrst", "ABCDE-FGHIJ-KLMNO-PQRST")]
        [InlineData("ABCDE-FGHIJ-KLMNO-PQRS", "")]
        [InlineData(null, "")]
        public void NormCodeKeepsTwentyLettersAndDigits(string code, string expected)
        {
            // In these cases spaces and hyphens are both accepted as separators and the result is
            // upper case in hyphenated groups of five. Nineteen characters, or null, give an empty
            // string.
            Assert.Equal(expected, Core.NormCode(code));
        }

        [Fact]
        public void UnlockRefusesNonPackagesAndForeignSignatures()
        {
            string pkg = Path.Combine(Dir, "app.pkg"), zip = Path.Combine(Dir, "app.zip");
            File.WriteAllBytes(pkg, new byte[200]);
            // 200 zero bytes are rejected first as not being a package at all.
            Assert.Equal("This is not a galleRa package.", Assert.Throws<UserError>(() => Core.Unlock(pkg, "", new List<string>(), zip)).Message);
            // The ASCII magic followed by 196 zero bytes (200 in total) passes the header check,
            // so the refusal moves on to the signature.
            File.WriteAllBytes(pkg, Encoding.ASCII.GetBytes("GXR1").Concat(new byte[196]).ToArray());
            Assert.Equal("The package is not genuine (signature check failed).", Assert.Throws<UserError>(() => Core.Unlock(pkg, "", new List<string>(), zip)).Message);
            // A refused unlock must leave no output zip behind.
            Assert.False(File.Exists(zip));
        }
    }
}
