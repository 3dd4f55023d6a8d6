/*
 * Builds ID3v2 tags in memory, writes each to a temporary file and reads it back with clsMP3v2Tag,
 * checking frame ids, decoded text, genres, lengths, pictures and raw content. Frame, Text and
 * Picture assemble the frame bytes. WriteAndRead puts a 10-byte header in front of them, then
 * creates one clsMP3v2Tag after another on a shared FileStream until getTag throws "No more tags".
 * The tests rely on each getTag leaving the stream at the next frame, so the frames come back in
 * file order. The genre test calls clsMP3Genre.Genre directly, with no file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BinaryLib;
using Xunit;

namespace BinaryLib.Tests
{
    public class Mp3Tests
    {
        /// <summary>
        /// Image payloads for the two APIC frames; saveImage must write back exactly these bytes.
        /// </summary>
        static readonly byte[] Jpeg = { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9 };
        static readonly byte[] Png = { 0x89, (byte)'P', (byte)'N', (byte)'G', 0xFF, 1 };

        /// <summary>
        /// APIC content: encoding byte 0, the MIME type ended by 0, picture type byte 3, an empty
        /// description ended by 0, then the image itself.
        /// </summary>
        static byte[] Picture(string mime, byte[] image)
        {
            return new byte[] { 0 }.Concat(Encoding.ASCII.GetBytes(mime)).Concat(new byte[] { 0, 3, 0 }).Concat(image).ToArray();
        }

        /// <summary>
        /// A text frame: its encoding byte 0, then the text.
        /// </summary>
        static byte[] Text(string value)
        {
            return new byte[] { 0 }.Concat(Encoding.ASCII.GetBytes(value)).ToArray();
        }

        /// <summary>
        /// One frame: the id, the content length as big-endian bytes trimmed to sizeBytes (4 for
        /// v2.3, 3 for v2.2), two zero flag bytes when flags is set, then the content.
        /// </summary>
        static byte[] Frame(string id, byte[] content, int sizeBytes, bool flags)
        {
            // On a little-endian machine Reverse turns BitConverter's bytes into big-endian order,
            // and Skip drops the high bytes; a 12-byte content with sizeBytes 3 gives 00 00 0C.
            byte[] size = BitConverter.GetBytes(content.Length).Reverse().Skip(4 - sizeBytes).ToArray();
            return Encoding.ASCII.GetBytes(id).Concat(size).Concat(flags ? new byte[2] : new byte[0]).Concat(content).ToArray();
        }

        /// <summary>
        /// Writes the frames behind a 10-byte ID3 header with some padding after them, and reads
        /// them back frame by frame until "No more tags".
        /// </summary>
        static List<clsMP3v2Tag> WriteAndRead(byte version, int idBytes, params byte[][] frames)
        {
            string file = Path.GetTempFileName();
            // Sixteen zero bytes follow the frames as padding, and the reader is expected to stop
            // there.
            byte[] body = frames.SelectMany(f => f).Concat(new byte[16]).ToArray();
            // Header: ID3, the version byte, revision 0, flags 0, then four size bytes with only
            // the last one set to the body length.
            File.WriteAllBytes(file, new byte[] { (byte)'I', (byte)'D', (byte)'3', version, 0, 0, 0, 0, 0, (byte)body.Length }.Concat(body).ToArray());
            List<clsMP3v2Tag> read = new List<clsMP3v2Tag>();
            FileStream fs = new FileStream(file, FileMode.Open);
            try
            {
                // Skips the 10-byte header so that the first reader starts at the first frame.
                fs.Position = 10;
                while (true)
                {
                    // idBytes is the frame id length; the third argument is the flag byte count, 2
                    // for four-letter ids and 0 for v2.2, matching what Frame writes.
                    clsMP3v2Tag tag = new clsMP3v2Tag(ref fs, idBytes, idBytes == 4 ? 2 : 0);
                    try
                    {
                        // getTag signals the end of the frames by throwing with the message "No
                        // more tags"; the filter lets any other exception fail the test.
                        tag.getTag();
                    }
                    catch (Exception e) when (e.Message == "No more tags")
                    {
                        return read;
                    }
                    read.Add(tag);
                }
            }
            finally
            {
                // Runs whether reading ends normally or by an exception, so the temporary file is
                // always closed and deleted.
                fs.Close();
                File.Delete(file);
            }
        }

        [Fact]
        public void ReadsTheFramesOfAnId3v23Tag()
        {
            // A compressed frame: its size counts the 4 bytes of the uncompressed size.
            byte[] compressed = Frame("PRIV", new byte[] { 0, 0, 0, 9, 7, 8 }, 4, true);
            // Byte 9 is the second flag byte, and its top bit marks the frame compressed, so the
            // reader takes the first four content bytes as the uncompressed size and RawContent
            // keeps only 7, 8.
            compressed[9] = 0x80;
            List<clsMP3v2Tag> frames = WriteAndRead(3, 4,
                Frame("TIT2", Text("Song title"), 4, true),
                Frame("TPE1", Text("A/B"), 4, true),
                Frame("TCON", Text("(17)(20)"), 4, true),
                Frame("TLEN", Text("3723000"), 4, true),
                Frame("APIC", Picture("image/jpeg", Jpeg), 4, true),
                compressed,
                Frame("TIME", Text("1230"), 4, true),
                Frame("TCON", Text(""), 4, true),
                Frame("APIC", Picture("image/png", Png), 4, true));

            Assert.Equal(new[] { "TIT2", "TPE1", "TCON", "TLEN", "APIC", "PRIV", "TIME", "TCON", "APIC" }, frames.Select(f => f.Tag));
            Assert.Equal(new[] { "Song title" }, frames[0].Decoded);
            Assert.Equal(new[] { "A", "B" }, frames[1].Decoded);
            // The test drops null entries before comparing; (17)(20) must give Rock and
            // Alternative.
            Assert.Equal(new[] { "Rock", "Alternative" }, frames[2].Decoded.Where(g => g != null));
            // 3723000 milliseconds is 3723 seconds, that is 1 hour, 2 minutes and 3 seconds, shown
            // as 1:02:03.
            Assert.Equal(new[] { "1:02:03" }, frames[3].Decoded);

            // One temporary file serves both pictures, so the PNG check also expects saveImage to
            // replace the earlier contents.
            string image = Path.GetTempFileName();
            Assert.True(frames[4].saveImage(image));
            Assert.Equal(Jpeg, File.ReadAllBytes(image));
            Assert.True(frames[8].saveImage(image));
            Assert.Equal(Png, File.ReadAllBytes(image));
            File.Delete(image);

            Assert.Equal(new byte[] { 7, 8 }, frames[5].RawContent);
            // TIME maps to the database column Time through the frame's fe entry.
            Assert.Equal("Time", frames[6].fe.dbColumnName);
            // An empty TCON decodes to one empty string rather than to no entries.
            Assert.Equal(new[] { "" }, frames[7].Decoded);
        }

        [Fact]
        public void ReadsAThreeLetterFrameOfAnId3v22Tag()
        {
            // Three-letter ids, three size bytes and no flag bytes, so WriteAndRead reads with
            // idBytes 3 and no flags.
            List<clsMP3v2Tag> frames = WriteAndRead(2, 3, Frame("TT2", Text("Old song"), 3, false),
                Frame("TP1", Text("Cy/Di"), 3, false), Frame("TCO", Text("(17)"), 3, false));
            // TT2 maps to the database column Song.
            Assert.Equal(("TT2", "Song", "Old song"), (frames[0].Tag, frames[0].fe.dbColumnName, frames[0].Decoded[0]));
            Assert.Equal(new[] { "Cy", "Di" }, frames[1].Decoded);
            Assert.Equal(new[] { "Rock" }, frames[2].Decoded.Where(g => g != null));
        }

        [Fact]
        public void GenresByNumberAndCode()
        {
            // Two-letter codes RX and CR resolve to names, while 192 and free text come back
            // unchanged.
            Assert.Equal(new[] { "Remix", "Cover", "192", "Free text" },
                new[] { "RX", "CR", "192", "Free text" }.Select(clsMP3Genre.Genre));
        }
    }
}
