using System;
using System.IO;
using System.Linq;
using System.Text;
using BinaryLib;

namespace BinaryLib.Example
{
    /// <summary>
    /// BinaryLib as a caller uses it: a user, a collection with its top path, the collections
    /// listed, then the ID3v2 frames of an MP3 file.
    /// Usage: Example MYSQL_CONNECTION_STRING FILE.mp3
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            pptGlobal.userConnect = args[0];

            clsUsers user = new clsUsers { User = "example", Admin = 'N', DbUser = "example_db" };
            int uid = user.Add();
            clsMyCollection added = new clsMyCollection { Uid = uid, TypeId = 1 };
            uint defId = added.Add("Example collection", "D:", "/music/example");
            Console.WriteLine("User {0} added, with collection {1}", uid, defId);

            foreach (clsMyCollection listed in new clsMyCollection().Get())
            {
                clsMyCollection coll = new clsMyCollection();
                coll.Get(listed.DefId);
                Console.WriteLine("Collection {0} '{1}' of user {2} on {3}: {4}", coll.DefId, coll.CollectionName, coll.Uid, coll.DiskDrive, coll.PathToTopDir);
            }

            PrintFrames(args[1]);
        }

        /// <summary>
        /// The 10-byte "ID3" header gives the version (2: three-letter ids and sizes, no flags)
        /// and the tag's size; then frame after frame up to the tag's end.
        /// </summary>
        static void PrintFrames(string file)
        {
            FileStream mp3 = new FileStream(file, FileMode.Open, FileAccess.Read);
            try
            {
                byte[] header = new byte[10];
                if (mp3.Read(header, 0, 10) != 10 || Encoding.ASCII.GetString(header, 0, 3) != "ID3")
                {
                    Console.WriteLine("{0} has no ID3v2 tag", file);
                    return;
                }
                int idSize = header[3] == 2 ? 3 : 4;
                long end = 10 + new clsMP3v2Tag().syncSafeLength(header.Skip(6).ToArray());
                while (mp3.Position < end)
                {
                    clsMP3v2Tag frame = new clsMP3v2Tag(ref mp3, idSize, idSize == 3 ? 0 : 2);
                    try
                    {
                        frame.getTag();
                    }
                    catch (Exception e) when (e.Message == "No more tags")
                    {
                        break;
                    }
                    if (frame.IsImage)
                    {
                        string picture = Path.ChangeExtension(file, frame.ImageType);
                        Console.WriteLine("{0}: picture {1}", frame.Tag, frame.saveImage(picture) ? "saved as " + picture : "not saved");
                    }
                    else
                    {
                        string decoded = frame.IsDecoded ? string.Join(" | ", frame.Decoded.Where(d => d != null)) : "";
                        Console.WriteLine("{0}: {1} => {2}", frame.Tag, frame.Content, decoded);
                    }
                }
            }
            finally
            {
                mp3.Close();
            }
        }
    }
}
