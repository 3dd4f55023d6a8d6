/*
 * Maps a genre code to a name through one read-only table, so it keeps no state and its calls need
 * no order. A number picks the table entry at that index, the two letter codes have fixed names,
 * and any other text comes back as given.
 */
using System;

namespace BinaryLib
{
    /// <summary>
    /// Names of the ID3v1 genre numbers (0-191, with the Winamp extensions), as TCON frames
    /// give them in brackets, e.g. "(17)".
    /// </summary>
    public static class clsMP3Genre
    {
        /// <summary>
        /// Each name sits at the index of its genre number, eight to a row, so the 192 entries
        /// cover 0 to 191: 17 gives "Rock" and 191 gives "Psybient". Inserting or removing a name
        /// would shift every number after it.
        /// </summary>
        static readonly string[] genres = {
            "Blues", "Classic Rock", "Country", "Dance", "Disco", "Funk", "Grunge", "Hip-Hop",
            "Jazz", "Metal", "New Age", "Oldies", "Other", "Pop", "R&B", "Rap",
            "Reggae", "Rock", "Techno", "Industrial", "Alternative", "Ska", "Death Metal", "Pranks",
            "Soundtrack", "Euro-Techno", "Ambient", "Trip-Hop", "Vocal", "Jazz+Funk", "Fusion", "Trance",
            "Classical", "Instrumental", "Acid", "House", "Game", "Sound Clip", "Gospel", "Noise",
            "AlternRock", "Bass", "Soul", "Punk", "Space", "Meditative", "Instrumental Pop", "Instrumental Rock",
            "Ethnic", "Gothic", "Darkwave", "Techno-Industrial", "Electronic", "Pop-Folk", "Eurodance", "Dream",
            "Southern Rock", "Comedy", "Cult", "Gangsta", "Top 40", "Christian Rap", "Pop/Funk", "Jungle",
            "Native American", "Cabaret", "New Wave", "Psychadelic", "Rave", "Showtunes", "Trailer", "Lo-Fi",
            "Tribal", "Acid Punk", "Acid Jazz", "Polka", "Retro", "Musical", "Rock & Roll", "Hard Rock",
            "Folk", "Folk-Rock", "National Folk", "Swing", "Fast Fusion", "Bebob", "Latin", "Revival",
            "Celtic", "Bluegrass", "Avantgarde", "Gothic Rock", "Progressive Rock", "Psychedelic Rock", "Symphonic Rock", "Slow Rock",
            "Big Band", "Chorus", "Easy Listening", "Acoustic", "Humour", "Speech", "Chanson", "Opera",
            "Chamber Music", "Sonata", "Symphony", "Booty Bass", "Primus", "Porn Groove", "Satire", "Slow Jam",
            "Club", "Tango", "Samba", "Folklore", "Ballad", "Power Ballad", "Rhythmic Soul", "Freestyle",
            "Duet", "Punk Rock", "Drum Solo", "A capella", "Euro-House", "Dance Hall", "Goa", "Drum & Bass",
            "Club-House", "Hardcore", "Terror", "Indie", "BritPop", "Afro-Punk", "Polsk Punk", "Beat",
            "Christian Gangsta Rap", "Heavy Metal", "Black Metal", "Crossover", "Contemporary Christian", "Christian Rock", "Merengue", "Salsa",
            "Thrash Metal", "Anime", "JPop", "Synthpop", "Abstract", "Art Rock", "Baroque", "Bhangra",
            "Big Beat", "Breakbeat", "Chillout", "Downtempo", "Dub", "EBM", "Eclectic", "Electro",
            "Electroclash", "Emo", "Experimental", "Garage", "Global", "IDM", "Illbient", "Industro-Goth",
            "Jam Band", "Krautrock", "Leftfield", "Lounge", "Math Rock", "New Romantic", "Nu-Breakz", "Post-Punk",
            "Post-Rock", "Psytrance", "Shoegaze", "Space Rock", "Trop Rock", "World Music", "Neoclassical", "Audiobook",
            "Audio Theatre", "Neue Deutsche Welle", "Podcast", "Indie Rock", "G-Funk", "Dubstep", "Garage Rock", "Psybient"
        };

        /// <summary>
        /// A genre number gives its name, "RX" Remix and "CR" Cover; anything else comes back as
        /// given.
        /// </summary>
        public static string Genre(string code)
        {
            int number;
            // The code must come without its brackets: "17" gives "Rock", but "(17)" does not
            // parse and is returned unchanged. TryParse allows surrounding spaces and a sign, so "
            // 17 " also gives "Rock", while "-1" and "192" parse but fail the range check.
            if (int.TryParse(code, out number) && number >= 0 && number < genres.Length) return genres[number];
            if (code == "RX") return "Remix";
            if (code == "CR") return "Cover";
            // A null code fails every test above and comes back as null; a name such as "Rock"
            // comes back unchanged.
            return code;
        }
    }
}
