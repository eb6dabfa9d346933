/*
 * Runs GEMHealer against a real token library and the heal library under stubs, with no two tests
 * at once. xUnit builds a new instance for each test, so the constructor gives each one a temp
 * folder as its current directory. WriteCard puts a card file there named after the reader,
 * holding the PIN the card accepts and its state. Each test then calls Initialize before the card
 * calls, and Dispose uninitializes, restores the previous folder and deletes the temp one.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

// The token library's state belongs to the process, so no two tests may use it at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HSGEMHealV2.Tests
{
    /// <summary>
    /// These tests drive GEMHealer through the real token library (libsofthsm2) and the heal
    /// library's stand-in (stubs/libgemheal.so). Each test works in a fresh folder of its own,
    /// where the stand-in finds the card files that the test writes.
    /// </summary>
    public class GEMHealerTests : IDisposable
    {
        private const string TokenLibrary = "/usr/lib/softhsm/libsofthsm2.so";
        private const string Reader = "Reader 0";
        /// <summary>
        /// Matches the PIN the tests write into card files; "9999" is the wrong PIN.
        /// </summary>
        private const string Pin = "1234";

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint C_InitializePtr(IntPtr initArgs);

        /// <summary>
        /// Climbs four folders up from the test build output to reach the repository's stubs
        /// folder.
        /// </summary>
        private static readonly string HealLibrary = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/libgemheal.so"));

        private readonly string _previousFolder = Directory.GetCurrentDirectory();
        private readonly string _cards = Directory.CreateTempSubdirectory("gemheal-cards-").FullName;
        private readonly GEMHealer _healer = new GEMHealer(TokenLibrary, HealLibrary);

        public GEMHealerTests()
        {
            // Card files are found by their relative name, so the current folder must be this
            // test's own folder.
            Directory.SetCurrentDirectory(_cards);
        }

        public void Dispose()
        {
            // Runs even when the test never initialized.
            _healer.Uninitialize();
            Directory.SetCurrentDirectory(_previousFolder);
            Directory.Delete(_cards, true);
        }

        private string WriteCard(string content)
        {
            // The file name is the reader name, so "Reader 9" has no file behind it.
            string path = Path.Combine(_cards, Reader);
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void InitializeAndUninitialize()
        {
            Assert.True(_healer.Initialize());
            Assert.True(_healer.Initalized);

            // The token library is already initialized by the first instance and answers so.
            GEMHealer second = new GEMHealer(TokenLibrary, HealLibrary);
            Assert.True(second.Initialize());
            Assert.True(second.Uninitialize());

            Assert.True(_healer.Uninitialize());
            Assert.False(_healer.Initalized);

            // Now the second instance starts the token library, so the first one must not
            // finalize it after initializing once more.
            Assert.True(second.Initialize());
            // The second instance now owns the token library's start.
            Assert.True(_healer.Initialize());
            Assert.True(_healer.Uninitialize());
            IntPtr token = NativeLibrary.Load(TokenLibrary);
            C_InitializePtr cInitialize = Marshal.GetDelegateForFunctionPointer<C_InitializePtr>(NativeLibrary.GetExport(token, "C_Initialize"));
            // A direct C_Initialize must still find the library initialized, proving the first
            // instance did not finalize it; the exact code is pinned.
            Assert.Equal(0x191u, cInitialize(IntPtr.Zero));
            NativeLibrary.Free(token);
            Assert.True(second.Uninitialize());
        }

        [Fact]
        public void InitializeFailsCleanly()
        {
            // This library loads but lacks the heal exports, so Initialize must fail and leave
            // Initalized false.
            GEMHealer noHealExports = new GEMHealer(TokenLibrary, TokenLibrary);
            Assert.False(noHealExports.Initialize());
            Assert.False(noHealExports.Initalized);

            // A text file cannot load as a native library.
            GEMHealer noTokenLibrary = new GEMHealer(WriteCard("1234 ok"), HealLibrary);
            Assert.False(noTokenLibrary.Initialize());
            Assert.False(noTokenLibrary.Initalized);

            // The vendor's install folder does not exist on this machine.
            Assert.False(new GEMHealer().Initialize());
        }

        [Fact]
        public void GemAnalyzeCardReportsDamagedCard()
        {
            WriteCard("1234 damaged");
            Assert.True(_healer.Initialize());

            int modified = 0;
            Assert.Equal(0u, _healer.GemAnalyzeCard(Reader, Pin, ref modified));
            Assert.Equal(1, modified);
        }

        [Fact]
        public void GemAnalyzeCardErrorCodes()
        {
            WriteCard("1234 damaged");
            int modified = 0;
            // A call before Initialize returns this code without reading the card.
            Assert.Equal(0x190u, _healer.GemAnalyzeCard(Reader, Pin, ref modified));

            Assert.True(_healer.Initialize());
            // A blank reader name and an empty PIN both give the same code.
            Assert.Equal(7u, _healer.GemAnalyzeCard(" ", Pin, ref modified));
            Assert.Equal(7u, _healer.GemAnalyzeCard(Reader, "", ref modified));
            Assert.Equal((uint)GEMResult.CKR_SLOT_NAME_INVALID, _healer.GemAnalyzeCard("Reader 9", Pin, ref modified));
            // A PIN that differs from the card file's gives this code.
            Assert.Equal(0xA0u, _healer.GemAnalyzeCard(Reader, "9999", ref modified));
        }

        [Fact]
        public void GemHealRepairsCard()
        {
            WriteCard("1234 damaged");
            Assert.True(_healer.Initialize());

            int modified = 0;
            Assert.Equal(0u, _healer.GemHeal(Reader, Pin, ref modified));
            // After healing, analysis reports nothing modified.
            Assert.Equal(0u, _healer.GemAnalyzeCard(Reader, Pin, ref modified));
            Assert.Equal(0, modified);
        }

        [Fact]
        public void GemAnalyzeAndHealCardHealsOnlyDamagedCard()
        {
            WriteCard("1234 damaged");
            Assert.True(_healer.Initialize());

            bool healed = false;
            Assert.Equal(0u, _healer.GemAnalyzeAndHealCard(Reader, Pin, ref healed));
            Assert.True(healed);

            // The card is now whole, so healed is set back to false rather than left as it was.
            Assert.Equal(0u, _healer.GemAnalyzeAndHealCard(Reader, Pin, ref healed));
            Assert.False(healed);
        }

        [Fact]
        public void GemAnalyzeAndHealCardWrongPin()
        {
            WriteCard("1234 damaged");
            Assert.True(_healer.Initialize());

            // Starts true to show a failed call clears it.
            bool healed = true;
            Assert.Equal(0xA0u, _healer.GemAnalyzeAndHealCard(Reader, "9999", ref healed));
            Assert.False(healed);
        }
    }
}
