using System.IO;
using System.Text;
using System;

namespace BinaryLib
{
    /// <summary>
    /// One ID3v2 frame is read from an open stream positioned at the frame header. lbl is the size
    /// of the frame ID (3 or 4 bytes) and flg is the size of the flag field (0 when there are no
    /// flags).
    /// </summary>
    public class clsMP3v2Tag
    {
        #region Class Variables
        private FileStream mp3;			// mp3 file
        private long offset;			// where is the tag
        private long frameLength;		// frame length
        private int tagLblSize;         // how many bytes is each tag
        private int tagFlgSize;         // how many bytes are the flags

        private string tag;				// tag name
        private long taglength;			// length of tag
        private byte[] raw;				// the raw contents
        private string content;			// the translated content
        private byte[] rawContent;		// the rawContent to overwrite with images/objects

        private bool isimage = false;	// some content is an image 
        private string imagetype;		// and the type is ...
        private string imagename;		// its name	
        private string[] decodedValue;	// decoded values (could be array)
        private bool isdecoded = false;

        private byte[] tagFlags = new byte[2];
        private long uncompressSize;    // how big the frame should get decompressed
        
        private bool isencrypted;       // frame is encrypted
        private bool iscompressed = false;  // frame is compressed
        private bool isgroup;           // frame is in the group that defines encryption rules

        private byte encryptedByte;     // which encryption method ( not defined in the spec )

        public frameEntry fe;

        private long imaglen;
        #endregion

        #region Property Methods
        public long ImageLen
        {
            get { return imaglen; }
            set { imaglen = value; }
        }

        public byte EncryptionType
        {
            get
            {
                return encryptedByte;
            }
            set
            {
                encryptedByte = value;
            }
        }

        public bool IsGroup
        {
            get 
            {
                return isgroup;
            }
            set
            {
                isgroup = value;
            }
        }

        public bool IsEncrypted
        {
            get
            {
                return isencrypted;
            }
            set
            {
                isencrypted = value;
            }
        }

        public long UncompressedSize
        {
            get
            {
                return uncompressSize;
            }
            set
            {
                uncompressSize = value;
            }
        }

        public bool IsCompressed
        {
            get
            {
                return iscompressed;
            }
            set
            {
                iscompressed = value;
            }
        }


		public string[] Decoded
		{
			get
			{
				return decodedValue;
			}
			set
			{
				decodedValue = value;
			}
		}

		public bool IsDecoded
		{
			get
			{
				return isdecoded;
			}
			set
			{
				isdecoded = value;
			}
		}

		public string ImageName
		{
			get
			{
				return imagename;
			}
			set
			{
				imagename = value;
			}
		}
		
		public string ImageType
		{
			get
			{
				return imagetype;
			}
			set
			{
				imagetype = value;
			}
		}

		public bool IsImage
		{
			get
			{
				return isimage;
			}
			set
			{
				isimage = value;
			}
		}

		public byte[] RawContent
		{
			get
			{
				return rawContent;
			}
			set
			{
				rawContent = value;
			}
		}

		public string Content
		{
			get
			{
				return content;
			}
			set
			{
				content = value;
			}
		}

        public long FrameLength
        {
            get
            {
                return frameLength;
            }
            set
            {
                frameLength = value;
            }
        }

		public long Length
		{
			get
			{
				return taglength;
			}
			set
			{
				taglength = value;
			}
		}

		public string Tag
		{
			get
			{
				return tag;
			}
			set
			{
				tag = value;
			}
		}
		
		public long Offset
		{
			get
			{
				return offset;
			}
			set
			{
				offset = value;
			}
		}
		#endregion

        #region Constructors etc..
        public clsMP3v2Tag()
        {
        }

        /// <summary>
        /// The stream is shared, not copied. Offset records where this frame's header begins.
        /// </summary>
        public clsMP3v2Tag(ref FileStream fs, int lbl, int flg)
        {
            mp3 = fs;
            Offset = mp3.Position;
            tagLblSize = lbl;
            tagFlgSize = flg;
        }

        public void setFile(ref FileStream fs, int lbl, int flg)
        {
            mp3 = fs;
            Offset = mp3.Position;
            tagLblSize = lbl;
            tagFlgSize = flg;
        }

        /// <summary>
        /// Reads the header and body of one frame and returns the stream position after it, which
        /// is the start of the next frame.
        /// </summary>
        public long getTag()
        {
            raw = new byte[tagLblSize];

            if (mp3.Read(raw, 0, tagLblSize) != tagLblSize)
                throw new Exception("Cannot read tag name");

            // there's always some blank space()
            if (raw[0] == 0x00)
                throw new Exception("No more tags");

            Tag = xlate(raw);

            raw = new byte[4];

            // A 3-byte ID goes with a 3-byte size, which is read into the low three bytes of a
            // 4-byte buffer so that cvtLen can decode both formats.
            if (tagLblSize == 3)
                mp3.Read(raw, 1, 3);
            else
                mp3.Read(raw, 0, 4);

            //taglength
            Length = cvtLen(raw);

            if (tagFlgSize > 0)
            {
                if (mp3.Read(tagFlags, 0, 2) != 2)
                    throw new Exception("Cannot read tag flags");

                //first byte is irrelevant
                tagFlags[0] = 0x00;
                //sorry bit nasty this...convert bit patterns to frame status
                iscompressed = ((tagFlags[1] & 0x80) == 0 ? false : true);
                isencrypted = ((tagFlags[1] & 0x40) == 0 ? false : true);
                isgroup = ((tagFlags[1] & 0x20) == 0 ? false : true);

                //ignore the rest of the beginning flag byte
                //ignore the rest of the ending flag byte

                //if compressed get the uncompressed size
                UncompressedSize = 0;
                if (IsCompressed)
                {
                    mp3.Read(raw, 0, 4);
                    UncompressedSize = cvtLen(raw);
                    // These 4 bytes count in the frame size, so the content is 4 bytes shorter.
                    Length -= 4;
                }

                EncryptionType = 0;
                if(isencrypted)
                {
                    raw = new byte[1];
                    mp3.Read(raw, 0, 1);
                    EncryptionType = raw[0];
                    Length -= 1;
                }


            }

            // The frame header is 6 bytes (3 ID + 3 size) or 10 bytes (4 ID + 4 size + 2 flags),
            // plus the size and method bytes read above. For example, 100 bytes of content gives a
            // FrameLength of 110.
            if (tagLblSize == 3)
                FrameLength = (Length + 6);
            else
                FrameLength = (Length + 10 + (IsCompressed ? 4 : 0) + (isencrypted ? 1 : 0));

            // Rejects sizes that are zero or larger than what remains in the file, which also
            // catches garbage read past the last frame.
            if (Length < 1 || Length > mp3.Length - mp3.Position)
                throw new Exception("Cannot read tag content");

            RawContent = new byte[Length];
            if (mp3.Read(RawContent, 0, (int)Length) != Length)
                //throw an exception
                throw new Exception("Cannot read tag content");

            // A leading zero byte, usually the text-encoding byte, becomes a space, so Trim
            // removes it from the text.
            if (rawContent[0] == 0x00)
                rawContent[0] = 0x20;

            // becarefull not to allow null to stay in....
            // bad things tend to happen
            Content = xlate(RawContent);
            // Any other NULs, such as separators, become spaces before the trim.
            Content = Content.Replace((char)0, ' ').Trim();

            // can I make things nicer?
            decipher();

            //tell user of new position in file
            return mp3.Position;
        }

        
        #endregion

        #region Tag Decoding
        private void decipher()
        {
            // see what the frame is about
            fe = clsMP3Frame.getFrame(tag);

            // Frame IDs not known to clsMP3Frame are left undecoded, and Decoded stays null.
            if (fe == null) return;

            if (fe.mustDecode)
            {
                decodeFrame();
            }
            else
            {
                //a string...no processing
                decodedValue = new string[1];
                decodedValue[0] = Content;
                isdecoded = true;
            }
        }

        private void decodeFrame()
        {
            // These multi-value text frames hold values separated by /.
            if(fe.tagName == "TCOM" || fe.tagName == "TEXT")
            {
                sliceString();

            }
            else if(fe.tagName == "TCON" || fe.tagName == "TCO")
            {
                decodeGenres();
            }
            else if(fe.tagName == "TLEN")
            {
                domillisecs();
            }
            else if(fe.tagName == "TOLY" || fe.tagName == "TOPE" || fe.tagName == "TPE1" || fe.tagName == "TPOS" || fe.tagName == "TRCK" || fe.tagName == "TP1" || fe.tagName == "TRK")
            {
                sliceString();
            }
            else if(fe.tagName == "APIC")
            {
                doimage();
            }
        }

        /// <summary>
        /// Looks for a MIME type such as "image/jpeg" in the first 40 bytes. The image data is
        /// taken to start at the first byte after it that starts its type, 0x89 for a PNG and 0xFF
        /// (a JPEG start marker) for the others, and the frame's content is cut down to just that
        /// data.
        /// </summary>
        private void doimage()
        {
            //find first occurance of string big enough to hold "image/jpeg" + whatever
            byte[] testbits = new byte[Math.Min(40, rawContent.Length)];

            Array.Copy(rawContent, testbits, testbits.Length);

            string substr = Encoding.ASCII.GetString(testbits);
            substr = substr.ToLower();

            int last = 0;

            int first = substr.IndexOf("image/");
            // The type follows "image/"; a plain "jpg" or "png" found below is the type itself.
            int skip = first == -1 ? 0 : 6;

            // The ASCII text has already been lowercased, so the uppercase "JPG" search below can
            // never match.
            if (first == -1)
                first = substr.IndexOf("jpg");

            if (first == -1)
                first = substr.IndexOf("JPG");

            if (first == -1)
                first = substr.IndexOf("png");

            // When no type is found, or it would run past the scanned text, the frame is treated
            // as a link and isimage stays false.
            if (first == -1 || first + skip + 3 > substr.Length)
            {
                ImageType = "LNK";

            }
            else
            {
                // Takes the three characters after "image/", e.g. "jpe" from "image/jpeg", or the
                // plain type.
                string imtype = substr.Substring(first + skip, 3);
                byte start = (byte)(imtype == "png" ? 0x89 : 0xff);

                last = first + skip + 3;

                while(last < rawContent.Length && rawContent[last] != start)
                    last++;


                ImageLen = rawContent.Length - last;
                if (ImageLen < 1)
                    return;

                testbits = new byte[ImageLen];

                Array.Copy(rawContent, last, testbits, 0, ImageLen);

                rawContent = new byte[ImageLen];

                Array.Copy(testbits, rawContent, ImageLen);

                isimage = true;
                ImageName = "image." + imtype;
                ImageType = imtype;
            }
            

        }

        public bool saveImage(string path)
        {
            try
            {
                // Only extracted images are written; a link frame or a failed write returns false.
                if (isimage & imagetype != "LNK")
                {
                    FileStream fs = new FileStream(path,
                        FileMode.Create, FileAccess.Write);

                    fs.Write(rawContent, 0, (int)ImageLen);

                    fs.Close();
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public int decodedLength()
        {
			// Throws when nothing has been decoded, because decodedValue is still null.
			return decodedValue.GetLength(0);
        }

        /// <summary>
        /// TLEN holds milliseconds, formatted here as [h:]mm:ss. For example, 3723000 ms is 3723 s,
        /// which gives "1:02:03". Text that is not numeric makes int.Parse throw.
        /// </summary>
        private void domillisecs()
        {
            string rStr = "";

            int tmpInt;
            int x = (int.Parse(content)) / 1000;

            if (x >= 3600)
            {
                tmpInt = (int)(Math.Floor(x / 3600.0));
                rStr += tmpInt.ToString();
                x -= (tmpInt * 3600);
                rStr += ":";
            }
            string s;
            if (x >= 60)
            {
                tmpInt = (int)(Math.Floor(x / 60.0));
                s = tmpInt.ToString();
                if (s.Length == 1)
                    s = "0" + s;
                rStr += s;
                x -= (tmpInt * 60);
                rStr += ":";
            }
            else
            {
                rStr += "00:";
            }

            rStr = rStr.Replace((char)0, ' ').Trim();

            string y = x.ToString();

            if (y.Length == 1)
                y = "0" + y;

            rStr += y;
            decodedValue = new string[1];
            decodedValue[0] = rStr;
            isdecoded = true;
        }


        private void decodeGenres()
        {

            // A genre that does not start with "(", or is empty, is kept as free text.
            if (!content.StartsWith("("))
            {
                decodedValue = new string[1];
                decodedValue[0] = Content;
                isdecoded = true;
            }
            else
                sliceGenre();
        }

        /// <summary>
        /// "(17)(20)" splits into "", "17", "", "20", "". Each non-empty piece is mapped through
        /// clsMP3Genre, and the array keeps null slots at the end for the skipped empty pieces.
        /// </summary>
        private void sliceGenre()
        {
            string[] pieces;
            int c = 0;

            // parse the genre
            pieces = content.Split("()".ToCharArray());
            if (pieces.GetLength(0) > 0)
            {
                decodedValue = new string[(pieces.GetLength(0))];


                for (int i = 0; i < pieces.GetLength(0); i++)
                {
                    if (pieces[i] != "")
                        decodedValue[c++] = clsMP3Genre.Genre(pieces[i]);
                }

                isdecoded = true;
            }
            else
            {
                decodedValue[0] = Content;
                isdecoded = true;
            }
        }

        private void sliceString()
        {
            //splits out multi value fields separated with /
            decodedValue = Content.Split("/".ToCharArray());
            isdecoded = true;
        }
        #endregion


        #region byte Translator Functions

        /// <summary>
        /// takes 7 bit numbers up to 32 bit, mixes it in with some horrid bit swapping
        /// and returns a length, which can then be multipled out with the frame header
        /// size to jump to next frame
        /// </summary>
        /// <param name="bfr"></param>
        /// <returns></returns>
        public int syncSafeLength(byte[] bfr)
        {
            byte[] tmpr = new byte[4];
            int rVal = 0;

            tmpr[3] = (byte)(bfr[3] | bfr[2] << 7);
            rVal += tmpr[3];

            tmpr[2] = (byte)(bfr[2] >> 1);
            tmpr[2] |= (byte)(bfr[1] << 6);
            rVal += tmpr[2] * 256;

            tmpr[1] = (byte)(bfr[1] >> 2);
            tmpr[1] |= (byte)(bfr[0] << 5);
            rVal += tmpr[1] * 65536;

            tmpr[0] = (byte)(bfr[0] >> 3);
            rVal += tmpr[0] * 16777216;

            return rVal;
        }

        /// <summary>
        /// A plain big-endian 32-bit value, e.g. 00 00 01 00 gives 256. A top byte of 0x80 or more
        /// overflows int to a negative value.
        /// </summary>
        public int cvtLen(byte[] bfr)
        {
            int rVal = 0;

            rVal += bfr[3];
            rVal += bfr[2] * 256;
            rVal += bfr[1] * 65536;
            rVal += bfr[0] * 16777216;

            return rVal;
        }

        /// <summary>
        /// Turns the ASCII characters into strings
        /// </summary>
        /// <param name="raw"></param>
        /// <returns></returns>
        public string xlate(byte[] raw)
        {
            return (Encoding.ASCII.GetString(raw));
        }

        #endregion
    }
}
