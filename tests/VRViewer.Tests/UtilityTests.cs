/*
 * Tests the utility classes directly, with no engine or frames: command-line parsing, salted
 * encryption and hashing, an ordered composite of disposables, a pool of memory streams, and two
 * TextMeshPro input validators. ParseCommandLine feeds the command-line tests by putting a fake
 * argument array behind Environment.GetCommandLineArgs and restoring the real one afterwards. The
 * validator tests pass characters through Validate one at a time by way of Type. Type keeps the
 * text and caret position between calls, as an input field would.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Telbenix.Utility;
using TMPro;
using Xunit;

namespace VRViewer.Tests
{
    /// <summary>
    /// Pure utility classes: no engine, no frames.
    /// </summary>
    public class UtilityTests
    {
        #region CommandLineParser

        /// <summary>
        /// Parse reads Environment.GetCommandLineArgs(), which the runtime serves from this field;
        /// it is swapped for the duration of one call (tests run serially).
        /// </summary>
        private static Dictionary<string, string> ParseCommandLine(params string[] args)
        {
            var field = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static);
            var saved = field.GetValue(null);
            // The program name comes first, as in a real argument array, so Parse sees only args
            // as parameters.
            field.SetValue(null, new[] { "viewer.exe" }.Concat(args).ToArray());
            try
            {
                return CommandLineParser.Parse();
            }
            finally
            {
                // Restored in finally, so a Parse that throws, as in the malformed cases, does not
                // leave the fake arguments behind for later tests.
                field.SetValue(null, saved);
            }
        }

        [Fact]
        public void CommandLine_PairsQuotesAndRepeatedKeys()
        {
            // No arguments after the program name give an empty map, not an exception.
            Assert.Empty(ParseCommandLine());

            // Ten arguments make five pairs, but port appears twice, so four keys remain; " -host
            // " is trimmed, so it is found as host.
            var map = ParseCommandLine(" -host ", "127.0.0.1", "-name", "\"a b\"", "-quote", "\"", "-port", "1", "-port", "7880");

            Assert.Equal(4, map.Count);
            Assert.Equal("127.0.0.1", map.GetParameterString("host"));
            // One pair of surrounding quotes is stripped; a lone quote stays.
            Assert.Equal("a b", map["name"]);
            Assert.Equal("\"", map["quote"]);
            // The last value of a repeated key wins.
            Assert.Equal(7880, map.GetParameterInt("port"));
            // 7880 fits in a ushort, whose maximum is 65535, so the int and ushort readers agree.
            Assert.Equal((ushort)7880, map.GetParameterUshort("port"));
            Assert.True(map.HasParameter("port"));
            Assert.False(map.HasParameter("missing"));
        }

        /// <summary>
        /// Each row gives part of the expected message and the arguments; a value that starts with
        /// '-' is read as the next key, so "-host -port 1" and "-n -5" leave a key with no value.
        /// </summary>
        [Theory]
        [InlineData("must start with '-'", "host", "1")]
        [InlineData("must not contain '='", "-host=1")]
        [InlineData("empty key is not allowed", "-", "1")]
        [InlineData("key 'host' has no value", "-host")]
        [InlineData("key 'host' has no value", "-host", "-port", "1")]
        [InlineData("key 'n' has no value", "-n", "-5")]
        public void CommandLine_MalformedInputThrows(string message, params string[] args)
        {
            var exception = Assert.Throws<Exception>(() => ParseCommandLine(args));
            Assert.Contains(message, exception.Message);
        }

        [Theory]
        [InlineData("true", true)]
        [InlineData("TRUE", true)]
        [InlineData("1", true)]
        [InlineData("Yes", true)]
        [InlineData("False", false)]
        [InlineData("0", false)]
        [InlineData("NO", false)]
        public void CommandLine_BoolSpellings(string value, bool expected)
        {
            // The spellings match regardless of case: true, 1 and yes read as true, and false, 0
            // and no read as false.
            Assert.Equal(expected, ParseCommandLine("-flag", value).GetParameterBool("flag"));
        }

        [Fact]
        public void CommandLine_ConversionErrors()
        {
            // "maybe" is no boolean spelling and 70000 overflows a ushort; reading flag as an int
            // also fails, and a missing key throws instead of returning null.
            var map = ParseCommandLine("-flag", "maybe", "-port", "70000");

            Assert.Contains("cannot be converted to a boolean", Assert.Throws<Exception>(() => map.GetParameterBool("flag")).Message);
            Assert.Contains("cannot be converted to an ushort", Assert.Throws<Exception>(() => map.GetParameterUshort("port")).Message);
            Assert.Contains("cannot be converted to an integer", Assert.Throws<Exception>(() => map.GetParameterInt("flag")).Message);
            Assert.Contains("'missing' parameter not found", Assert.Throws<Exception>(() => map.GetParameterString("missing")).Message);
        }

        #endregion

        #region Cryptography

        /// <summary>
        /// A repeatable salt made of the 32-byte SHA-256 of seed in base64, the same length as a
        /// generated one, so seeds a and b give different salts.
        /// </summary>
        private static string FixedSalt(string seed) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(seed)));

        [Fact]
        public void Cryptography_SaltIs32RandomBytes()
        {
            var salt = Cryptography.GenerateBase64Salt();

            Assert.Equal(32, Convert.FromBase64String(salt).Length);
            // Two calls that differ show the salt is random, not fixed.
            Assert.NotEqual(salt, Cryptography.GenerateBase64Salt());
        }

        [Fact]
        public void Cryptography_RoundTripNeedsTheSameSalt()
        {
            var plain = Encoding.UTF8.GetBytes("{\"autoEnter\":true}");

            var encrypted = Cryptography.Encrypt(plain, "password", FixedSalt("a"));

            Assert.NotEqual(plain, encrypted);
            Assert.Equal(plain, Cryptography.Decrypt(encrypted, "password", FixedSalt("a")));
            // The key depends on the salt as well as the password, so the same password with salt
            // b cannot undo what salt a encrypted.
            var exception = Assert.Throws<Exception>(() => Cryptography.Decrypt(encrypted, "password", FixedSalt("b")));
            Assert.Equal("failed to decrypt", exception.Message);
        }

        [Fact]
        public void Cryptography_HexIsUpperCase()
        {
            // Each byte becomes two upper-case hex digits, so 0x0a gives 0A; null gives an empty
            // string.
            Assert.Equal("0AFF", Cryptography.ToHexString(new byte[] { 0x0a, 0xff }));
            Assert.Equal(string.Empty, Cryptography.ToHexString(null));
            // The expected values are the MD5 and SHA-256 digests of "abc", in upper case.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Cryptography.GetMD5ToHexString("abc"));
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", Cryptography.GetSHA256ToHexString("abc"));
        }

        #endregion

        #region SafeCompositeDisposable

        /// <summary>
        /// Adds its name to a shared log when disposed, so a test can see which items were disposed
        /// and in what order.
        /// </summary>
        private sealed class Probe : IDisposable
        {
            private readonly List<string> _log;
            private readonly string _name;

            public Probe(List<string> log, string name)
            {
                this._log = log;
                this._name = name;
            }

            public void Dispose() => this._log.Add(this._name);
        }

        [Fact]
        public void SafeComposite_DisposesFirstsThenLastsOnce()
        {
            var log = new List<string>();
            var composite = new SafeCompositeDisposable();
            composite.AddLast(new Probe(log, "last1"));
            composite.AddFirst(new Probe(log, "first1"));
            composite.Add(new Probe(log, "last2"));
            composite.AddFirst(new Probe(log, "first2"));

            // AddFirst items go first, newest first (first2 before first1), then the last items in
            // the order added, with Add counting as AddLast; the second Dispose adds nothing to
            // the log.
            composite.Dispose();
            composite.Dispose();

            Assert.Equal(new[] { "first2", "first1", "last1", "last2" }, log);
            Assert.True(composite.IsDisposed);
        }

        [Fact]
        public void SafeComposite_AddedAfterDisposeIsDisposedAtOnce()
        {
            var log = new List<string>();
            var composite = new SafeCompositeDisposable();
            // Disposed before anything is added, so each add below disposes its item at once
            // instead of keeping it.
            composite.Dispose();

            composite.AddFirst(new Probe(log, "first"));
            composite.AddLast(new Probe(log, "last"));

            Assert.Equal(new[] { "first", "last" }, log);
            // A disposed composite counts and enumerates as empty.
            Assert.Equal(0, composite.Count);
            Assert.Empty(composite);
        }

        [Fact]
        public void SafeComposite_RemoveAndClearDispose()
        {
            var log = new List<string>();
            var a = new Probe(log, "a");
            // The collection initializer calls Add for each item, in the order a, b, c.
            var composite = new SafeCompositeDisposable { a, new Probe(log, "b"), new Probe(log, "c") };
            var enumerated = new List<IDisposable>();
            foreach (var disposable in composite)
            {
                enumerated.Add(disposable);
            }

            // Enumerating walks a snapshot and disposes nothing.
            Assert.Equal(3, enumerated.Count);
            Assert.Same(a, enumerated[0]);
            Assert.Empty(log);
            // Remove disposes what it takes out, and returns false the second time because a is
            // already gone.
            Assert.True(composite.Remove(a));
            Assert.False(composite.Remove(a));
            Assert.Equal(new[] { "a" }, log);
            Assert.Equal(2, composite.Count);

            // Clear disposes b and c but, unlike Dispose, leaves the composite usable.
            composite.Clear();

            Assert.Equal(new[] { "a", "b", "c" }, log);
            Assert.Empty(composite);
            Assert.False(composite.IsDisposed);
        }

        #endregion

        #region MemoryStreamPool

        [Fact]
        public void MemoryStreamPool_ReleasedStreamComesBackEmpty()
        {
            var pool = new MemoryStreamPool(2);
            var stream = pool.Get();
            // The stream holds three bytes at position 3, yet the next Get hands it back with
            // length and position 0.
            stream.Write(new byte[] { 1, 2, 3 });

            pool.Release(stream);
            var again = pool.Get();

            Assert.Same(stream, again);
            Assert.Equal(0, again.Length);
            Assert.Equal(0, again.Position);
        }

        [Fact]
        public void MemoryStreamPool_KeepsNoMoreThanItsSize()
        {
            var pool = new MemoryStreamPool(2);
            // Three streams are taken from a pool of size 2, so releasing all three keeps two and
            // disposes the third.
            var streams = new[] { pool.Get(), pool.Get(), pool.Get() };

            foreach (var stream in streams)
            {
                pool.Release(stream);
            }

            Assert.Equal(2, pool.CurrentPoolSize);
            // The one over the size is disposed instead of kept.
            Assert.Throws<ObjectDisposedException>(() => streams[2].WriteByte(1));

            // A pooled stream goes back once, however often it is disposed.
            var pooled = pool.GetPooled(out var pooledStream);
            // GetPooled leaves one stream in the pool and the first Dispose brings it back to two.
            // A second return would meet a full pool, which disposes the stream as shown above, so
            // CanWrite being true shows it went back only once.
            pooled.Dispose();
            pooled.Dispose();
            Assert.Equal(2, pool.CurrentPoolSize);
            Assert.True(pooledStream.CanWrite);
        }

        #endregion

        #region TMPro validators

        /// <summary>
        /// Starts from empty text and caret 0 and passes each character through Validate, which may
        /// change text and pos by ref; the returned characters are joined so a test can see what
        /// each keystroke gave back.
        /// </summary>
        private static (string text, int pos, string returned) Type(TMP_InputValidator validator, string typed)
        {
            var text = string.Empty;
            var pos = 0;
            var returned = new StringBuilder();
            foreach (var ch in typed)
            {
                returned.Append(validator.Validate(ref text, ref pos, ch));
            }
            return (text, pos, returned.ToString());
        }

        [Fact]
        public void DigitValidator_KeepsDigitsOnly()
        {
            var (text, pos, returned) = Type(new TMP_DigitValidator(), "a1-2 3");

            Assert.Equal("123", text);
            Assert.Equal(3, pos);
            // A rejected character returns '\0' and an accepted one returns itself.
            Assert.Equal("\0" + "1" + "\0" + "2" + "\0" + "3", returned);
        }

        [Fact]
        public void PhoneNumberValidator_FormatsTenDigits()
        {
            var validator = new TMP_PhoneNumberValidator();

            // The x is dropped, the ten digits are laid out as (123) 456-7890, and the caret ends
            // after the last character.
            var (text, pos, _) = Type(validator, "12x34567890");

            Assert.Equal("(123) 456-7890", text);
            Assert.Equal(text.Length, pos);

            // An eleventh digit is accepted but not appended.
            Assert.Equal('1', validator.Validate(ref text, ref pos, '1'));
            Assert.Equal("(123) 456-7890", text);
        }

        #endregion
    }
}
