/*
 * Exercises, with xUnit, the parts of ClassLibraryUniversal that run without WinRT. A GIF is built
 * byte by byte and walked block by block through the parser types, each Parse called at the stream
 * position the test has reached, so a parser that reads one byte too many or too few breaks every
 * later assertion. UnbufferedStreamReader is fed from a MemoryStream that ReaderOf lets it drain
 * first, so the reads see both the data and the stream's end. Utility.Lock is checked for the
 * order of its callers, and XRUtils for its language fallback, which sets process-wide state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ClassLibraryUniversal;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ClassLibraryUniversal (001): the paths that run without WinRT: GIF block parsing, UnbufferedStreamReader, XRUtils strings.
    /// XRUtils keeps one language for the whole process: other tests that call XRUtils.Initialize belong in the collection "XRUtils".
    /// </summary>
    [Collection("XRUtils")]
    public class ClassLibraryUniversalTests
    {
        // A 3x2 GIF89a: global colour table of 4, NETSCAPE2.0 loop extension, graphic control extension (disposal 2,
        // transparent index 3, delay 0), comment, then a 2x2 interlaced image at (1,0) whose data comes in two sub-blocks.
        private static byte[] BuildGIF()
        {
            // Bytes are added in file order; every count below, the 12 bytes skipped and the delay
            // index 48, follows from these lengths, so adding or removing a byte here shifts them.
            List<byte> listGIF = new List<byte>();
            listGIF.AddRange(Encoding.ASCII.GetBytes("GIF89a"));
            listGIF.AddRange(new byte[] { 3, 0, 2, 0, 0xF1, 2, 0 });
            listGIF.AddRange(new byte[] { 0, 0, 0, 0xFF, 0, 0, 0, 0xFF, 0, 0xFF, 0xFF, 0xFF });
            listGIF.AddRange(new byte[] { 0x21, 0xFF, 11 });
            listGIF.AddRange(Encoding.ASCII.GetBytes("NETSCAPE2.0"));
            listGIF.AddRange(new byte[] { 3, 1, 0, 0, 0 });
            listGIF.AddRange(new byte[] { 0x21, 0xF9, 4, 0x09, 0, 0, 3, 0 });
            listGIF.AddRange(new byte[] { 0x21, 0xFE, 5 });
            listGIF.AddRange(Encoding.ASCII.GetBytes("hello"));
            listGIF.Add(0);
            listGIF.AddRange(new byte[] { 0x2C, 1, 0, 0, 0, 2, 0, 2, 0, 0x40 });
            listGIF.AddRange(new byte[] { 2, 2, 0x44, 0x01, 1, 0x05, 0 });
            listGIF.Add(0x3B);
            return listGIF.ToArray();
        }

        [Fact]
        public async Task GIFBlocksAreParsedInTheOrderOfTheFile()
        {
            byte[] abGIF = BuildGIF();
            Assert.True(GIFUtility.IsGIFFile(abGIF));
            // One leading byte before the signature is enough to make the check false, so the
            // signature must stand at offset 0.
            Assert.False(GIFUtility.IsGIFFile(Encoding.ASCII.GetBytes("xGIF89a")));

            // The walk of GIFDecoder.RetrieveData over the blocks
            MemoryStream stream = new MemoryStream(abGIF);
            Assert.True(GIFUtility.IsGIFFile(stream));
            // Seeking to 3 puts the stream just past the three-byte signature wherever IsGIFFile
            // left it, so the version check then leaves it at 6, where the logical screen
            // descriptor begins.
            stream.Seek(3, SeekOrigin.Begin);
            Assert.Equal("89a", "" + (char)stream.ReadByte() + (char)stream.ReadByte() + (char)stream.ReadByte());

            GIFDecoder gifDecoder = new GIFDecoder();
            LogicalScreenDescriptor.Parse(stream, gifDecoder);
            LogicalScreenDescriptor lsd = gifDecoder.LogicalDescriptor;
            Assert.Equal(3, lsd.usLogicalScreenWidth);
            Assert.Equal(2, lsd.usLogicalScreenHeight);
            Assert.True(lsd.bGlobalColorTableFlag);
            Assert.Equal(7, lsd.byteColorResolution);
            Assert.False(lsd.bSortFlag);
            Assert.Equal(1, lsd.byteGCLSize);
            Assert.Equal(2, lsd.byteBackgroundColorIndex);
            // The global colour table holds 1 << (byteGCLSize + 1) entries of 3 bytes: with
            // byteGCLSize 1 that is 4 entries, so 12 bytes are skipped, since no parser reads the
            // table here.
            stream.Seek(3 * (1 << (lsd.byteGCLSize + 1)), SeekOrigin.Current);

            ImageData imageData = new ImageData();
            // Each extension's Parse is given the stream just past its introducer 0x21 and its
            // label, so the test consumes these two bytes itself; the same holds for 0x2C before
            // ImageDescriptor.Parse.
            Assert.Equal(0x21, stream.ReadByte());
            Assert.Equal(0xFF, stream.ReadByte());
            await ApplicationExtension.Parse(stream, imageData);
            Assert.NotNull(imageData.applicationExtension);

            Assert.Equal(0x21, stream.ReadByte());
            Assert.Equal(0xF9, stream.ReadByte());
            GraphicControlExtension.Parse(stream, imageData);
            GraphicControlExtension gce = imageData.graphicalControlExtension;
            Assert.Equal(2, gce.byteDisposalMethod);
            Assert.True(gce.bTransparentColor);
            Assert.Equal(3, gce.byteTransparentColorIndex);
            Assert.Equal(10, gce.usDelay);      // a delay of 0 is played as 10
            // Counted from the builder: signature, descriptor and table make 25 bytes, the
            // application extension adds 19 to reach 44, and this extension's introducer, label,
            // size and packed byte fill 44 to 47, so the delay stands at 48.
            Assert.Equal(48u, gce.uiDelayIndex);   // where the delay stands in the file

            Assert.Equal(0x21, stream.ReadByte());
            Assert.Equal(0xFE, stream.ReadByte());
            await CommentExtension.Parse(stream, imageData);
            Assert.NotNull(imageData.commentExtension);

            Assert.Equal(0x2C, stream.ReadByte());
            // imageData is passed by ref, so the descriptor is read from the variable after the
            // call, whatever object it then holds.
            ImageDescriptor.Parse(stream, ref imageData);
            ImageDescriptor imageDescriptor = imageData.imageDescriptor;
            Assert.Equal(1, imageDescriptor.usLeftPosition);
            Assert.Equal(0, imageDescriptor.usTopPosition);
            Assert.Equal(2, imageDescriptor.usWidth);
            Assert.Equal(2, imageDescriptor.usHeight);
            Assert.False(imageDescriptor.bLocalColorTable);
            Assert.True(imageDescriptor.bInterlaceFlag);

            // The minimum code size byte is read before ReadDataBlock, which handles only the
            // length-prefixed sub-blocks.
            Assert.Equal(2, stream.ReadByte());     // LZW minimum code size
            List<byte> listImageData = new List<byte>();
            await GIFUtility.ReadDataBlock(stream, listImageData);
            // The sub-blocks of 2 and 1 bytes are joined without their length bytes, and the
            // closing 0 is consumed, so the next byte is the trailer 0x3B.
            Assert.Equal(new byte[] { 0x44, 0x01, 0x05 }, listImageData.ToArray());
            Assert.Equal(0x3B, stream.ReadByte());
        }

        private static async Task<UnbufferedStreamReader> ReaderOf(byte[] abData)
        {
            UnbufferedStreamReader unbufferedStreamReader = new UnbufferedStreamReader(new MemoryStream(abData));
            // Let the reader's buffer take the whole stream and see its end, as a closed connection does.
            for (int i = 0; i < 200 && unbufferedStreamReader.iAvailableDataSize < abData.Length; i++)
                await Task.Delay(10);
            // The loop gives up after 200 waits of 10 ms even when not every byte is buffered;
            // these 50 ms are waited in every case.
            await Task.Delay(50);
            return unbufferedStreamReader;
        }

        [Fact]
        public async Task UnbufferedStreamReaderReadsAMultipartHeaderUpToTheJPEGMarkThenStopsAtTheEnd()
        {
            byte[] abHeader = Encoding.ASCII.GetBytes("--myboundary\r\nContent-Type: image/jpeg\r\n\r\n");
            UnbufferedStreamReader unbufferedStreamReader = await ReaderOf(abHeader.Concat(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }).ToArray());

            Assert.Equal("--myboundary", await unbufferedStreamReader.ReadLineAsync());
            Assert.Equal("Content-Type: image/jpeg", await unbufferedStreamReader.ReadLineOrMarkAsync(0xFF));
            // The empty line between header and body is not handed out as a line of its own: the
            // next call already returns the mark, and reading goes on right after it.
            Assert.Equal(Encoding.UTF8.GetString(new byte[] { 0xFF }), await unbufferedStreamReader.ReadLineOrMarkAsync(0xFF));
            Assert.Equal(0xD8, await unbufferedStreamReader.ReadAsync());
            Assert.Equal(0xFF, await unbufferedStreamReader.ReadAsync());
            Assert.Equal(0xD9, await unbufferedStreamReader.ReadAsync());
            // Past the end a single-byte ReadAsync throws IOException, unlike the buffer overload,
            // which returns -1; WaitAsync makes a read that never completes fail after 10 seconds
            // instead of hanging the run.
            await Assert.ThrowsAsync<IOException>(() => unbufferedStreamReader.ReadAsync().WaitAsync(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public async Task UnbufferedStreamReaderHandsOutTheBytesBeforeTheMarkThenTheMark()
        {
            byte[] abHeader = Encoding.ASCII.GetBytes("Content-Type: image/jpeg");
            UnbufferedStreamReader unbufferedStreamReader = await ReaderOf(abHeader.Concat(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }).ToArray());

            // With no line ending before the mark, the text up to it still comes back as one line,
            // and the mark follows on the next call.
            Assert.Equal("Content-Type: image/jpeg", await unbufferedStreamReader.ReadLineOrMarkAsync(0xFF));
            Assert.Equal(Encoding.UTF8.GetString(new byte[] { 0xFF }), await unbufferedStreamReader.ReadLineOrMarkAsync(0xFF));
            Assert.Equal(0xD8, await unbufferedStreamReader.ReadAsync());
        }

        [Fact]
        public async Task UnbufferedStreamReaderHandsOutWhatIsBufferedAfterTheStreamEndedThenMinusOne()
        {
            UnbufferedStreamReader unbufferedStreamReader = await ReaderOf(Encoding.ASCII.GetBytes("Content-Length: 4\r\nABCD"));

            Assert.Equal("Content-Length: 4", await unbufferedStreamReader.ReadLineAsync());
            byte[] abJPEG = new byte[4];
            // After the stream has ended, the 4 bytes still buffered are all handed out; only the
            // following read gives -1.
            Assert.Equal(4, await unbufferedStreamReader.ReadAsync(abJPEG, 0, 4));
            Assert.Equal("ABCD", Encoding.ASCII.GetString(abJPEG));
            Assert.Equal(-1, await unbufferedStreamReader.ReadAsync(abJPEG, 0, 4));
        }

        [Fact]
        public async Task LockRunsTheSecondCallerOnlyAfterTheFirstHasFinished()
        {
            PCLMellavan.boolClass bLock = new PCLMellavan.boolClass(false);
            List<string> listOrder = new List<string>();
            // RunContinuationsAsynchronously keeps SetResult from running the first caller's
            // remaining code inline on the test thread, so the order recorded comes from Lock
            // alone.
            TaskCompletionSource<bool> tcsFirst = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            Task taskFirst = Utility.Lock(bLock, async () => { listOrder.Add("first in"); await tcsFirst.Task; listOrder.Add("first out"); });
            Task taskSecond = Utility.Lock(bLock, () => { listOrder.Add("second"); return (Task.CompletedTask); });
            // The 200 ms give the second caller time to run if Lock let it through early; the list
            // must still hold only the first entry.
            await Task.Delay(200);
            Assert.Equal(new[] { "first in" }, listOrder);
            tcsFirst.SetResult(true);
            await Task.WhenAll(taskFirst, taskSecond).WaitAsync(TimeSpan.FromSeconds(10));

            Assert.Equal(new[] { "first in", "first out", "second" }, listOrder);
            // The flag ends false, so the lock is free again once both callers have finished.
            Assert.False(bLock.bValue);
        }

        [Fact]
        public void FeedbackFormIsEmbeddedWhereEmailFeedbackReadsIt()
        {
            // typeof(Utility) picks the assembly the resource is read from, and the name must
            // match its manifest resource name exactly.
            using (StreamReader streamReader = new StreamReader(Utility.GetStreamFromResourceFile("ClassLibraryUniversal.Assets.Feedback.html", typeof(Utility))))
            {
                Assert.Contains("What would you like us to improve or add?", streamReader.ReadToEnd());
            }
        }

        [Fact]
        public void XRUtilsGivesTheStringOfTheChosenLanguageElseEnglishElseTheKey()
        {
            // tests/Strings.resx (English) and tests/Strings.de.resx hold the key "camera"
            XRUtils.Initialize(typeof(ClassLibraryUniversalTests), true, "de");
            // The German file supplies "camera"; a key only in the English file falls back to
            // English, and an unknown key comes back as itself.
            Assert.Equal("Kamera", XRUtils.GetString("camera"));
            Assert.Equal("Only in English", XRUtils.GetString("only_in_english"));
            Assert.Equal("no_such_key", XRUtils.GetString("no_such_key"));

            // A regional culture with no file of its own gets the string of its parent language.
            XRUtils.Initialize(typeof(ClassLibraryUniversalTests), true, "de-AT");
            Assert.Equal("Kamera", XRUtils.GetString("camera"));

            XRUtils.Initialize(typeof(ClassLibraryUniversalTests), true, "fr");
            // A language with no satellite at all gets the English string.
            Assert.Equal("Camera", XRUtils.GetString("camera"));
        }

        [Fact]
        public void LanguagesAreEnglishAndEachStringsSatellite()
        {
            // What the Language page lists: tests/Strings.resx and tests/Strings.de.resx
            XRUtils.Initialize(typeof(ClassLibraryUniversalTests), true, "de");

            // English leads as the neutral resources, then each satellite found; with de the only
            // satellite, the list is exactly en, de.
            Assert.Equal(new[] { "en", "de" }, XRUtils.GetLanguages().Select(ci => ci.Name));
        }
    }
}
