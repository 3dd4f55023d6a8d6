/*
 * Maps ID3 frame codes to the database column that each frame's payload is stored in, and to a
 * flag saying whether the payload must be decoded before it is stored. The static constructor
 * fills one shared sorted dictionary once, before the class is first used, and getFrame is the
 * only way to read that dictionary. Both four-letter codes and several three-letter codes are
 * keys, and some of them share a column, so TT2 and TIT2 both resolve to Song.
 */
using System;
using System.Collections.Generic;

#region notes
/*
 This class supports a sorted list of class entries to access specific frame definitions. 
 we encapsulate frame code, e.g. TIT1 with a defintion in clas frameEntryand assign that
 to an element in the dictionary. the key is the frame code, and frameEntry 
 tells what object type we should expect for the payload  within 
*/
#endregion

namespace BinaryLib
{
/// <summary>
/// Describes one kind of frame: the tag text, the target column name and whether decoding is
/// needed. Its fields are public and writable, and getFrame returns the instance kept in the table,
/// so a change a caller makes is seen by every later lookup of that code.
/// </summary>
public class frameEntry
    {
  public string   tagName;
  public string   dbColumnName;
  /// <summary>
  /// Stays false unless the three-argument constructor is used, so an entry built with the
  /// two-argument form is stored without decoding.
  /// </summary>
  public Boolean  mustDecode = false;

  public frameEntry(string tag,string col,Boolean dc)
  {
    tagName = tag;
    dbColumnName = col;
    mustDecode = dc;    
  }
  public frameEntry(string tag,string col)
  {
    tagName = tag;
    dbColumnName = col;
  }
}
  public static class clsMP3Frame
  {
    /// <summary>
    /// Keyed by frame code with the default string comparer, so lookups are case-sensitive and
    /// "tit2" does not find TIT2.
    /// </summary>
    static SortedDictionary<string,frameEntry> frames;

    static clsMP3Frame() 
    {
      // Each code may be added only once, because Add throws on a repeated key, and an exception
      // in a static constructor leaves the whole class unusable for the rest of the process.
      frames =  new SortedDictionary<string, frameEntry>();
      frames.Add("AENC",new frameEntry("AENC","AudioEncryption"));      
      // Entries built with true, such as this one, set mustDecode; the others use the two-argument
      // constructor and leave it false.
      frames.Add("APIC",new frameEntry("APIC","Image",true));
      frames.Add("COMM",new frameEntry("COMM","Comments"));
      // Three-letter codes such as COM sit beside their four-letter forms and point to the same
      // column, so either spelling is stored into Comments.
      frames.Add("COM" ,new frameEntry("COM" ,"Comments"));
      frames.Add("COMR",new frameEntry("COMR","Commercial"));
      frames.Add("ENCR",new frameEntry("ENCR","EncryptionMethodReg"));
      frames.Add("EQUA",new frameEntry("EQUA","Equalization"));
      frames.Add("ETCO",new frameEntry("ETCO","EventTimingCodes"));
      frames.Add("GEOB",new frameEntry("GEOB","GeneralObject"));
      frames.Add("GRID",new frameEntry("GRID","GroupID"));
      frames.Add("IPLS",new frameEntry("IPLS","InvolvedPeople"));
      frames.Add("LINK",new frameEntry("LINK","LinkedInformation"));
      frames.Add("MCDI",new frameEntry("MCDI","MusicCDID"));
      frames.Add("MLLT",new frameEntry("MLLT","MPEGLOcationLookup"));
      frames.Add("OWNE",new frameEntry("OWNE","Ownership"));
      frames.Add("PRIV",new frameEntry("PRIV","Private"));
      frames.Add("PCNT",new frameEntry("PCNT","PlayCounter"));
      frames.Add("POPM",new frameEntry("POPM","Popularity"));
      frames.Add("POSS",new frameEntry("POSS","PositionSync"));
      frames.Add("RBUF",new frameEntry("RBUF","RecommendedBuffer",true));
      frames.Add("RVAD",new frameEntry("RVAD","RelativeVolumn"));
      frames.Add("RVRB",new frameEntry("RVRB","Reverb"));
      frames.Add("SYLT",new frameEntry("SYLT","SyncLyrics"));
      frames.Add("SYTC",new frameEntry("SYTC","SyncTempoCodes",true));
      frames.Add("TALB",new frameEntry("TALB","Album"));
      frames.Add("TAL" ,new frameEntry("TAL" ,"Album"));
      frames.Add("TBPM",new frameEntry("TBPM","BeatsPerMinute"));
      frames.Add("TCOM",new frameEntry("TCOM","Composer",true));
      frames.Add("TCON",new frameEntry("TCON","ContentType",true));
      frames.Add("TCO" ,new frameEntry("TCO" ,"ContentType",true));
      frames.Add("TCOP",new frameEntry("TCOP","Copyright"));
      frames.Add("TDAT",new frameEntry("TDAT","Date"));
      frames.Add("TDLY",new frameEntry("TDLY","PlayListDelay"));
      frames.Add("TENC",new frameEntry("TENC","EncodedBy"));
      frames.Add("TEN" ,new frameEntry("TEN" ,"EncodedBy"));
      frames.Add("TEXT",new frameEntry("TEXT","LyricistWriter",true));
      frames.Add("TFLT",new frameEntry("TFLT","FileType"));
      frames.Add("TIME",new frameEntry("TIME","Time"));
      frames.Add("TIT1",new frameEntry("TIT1","ContentGroupDesc"));
      frames.Add("TIT2",new frameEntry("TIT2","Song"));
      frames.Add("TT2" ,new frameEntry("TT2" ,"Song"));
      frames.Add("TIT3",new frameEntry("TIT3","SubtitleDesc"));
      frames.Add("TKEY",new frameEntry("TKEY","InitialKey"));
      frames.Add("TLAN",new frameEntry("TLAN","Language"));
      frames.Add("TLEN",new frameEntry("TLEN","Duration",true));
      frames.Add("TMED",new frameEntry("TMED","MediaType"));
      frames.Add("TOAL",new frameEntry("TOAL","OriginalTitle"));
      frames.Add("TOFN",new frameEntry("TOFN","OriginalFileName"));
      frames.Add("TOLY",new frameEntry("TOLY","OriginalLyricists",true));
      frames.Add("TOPE",new frameEntry("TOPE","OriginalArtists",true));
      frames.Add("TORY",new frameEntry("TORY","OriginalReleaseYear"));
      frames.Add("TOWN",new frameEntry("TOWN","Purchaser"));
      frames.Add("TPE1",new frameEntry("TPE1","LeadPerformer",true));
      frames.Add("TP1" ,new frameEntry("TP1" ,"LeadPerformer",true));
      frames.Add("TPE2",new frameEntry("TPE2","Accompaniment"));
      frames.Add("TPE3",new frameEntry("TPE3","Conductor"));
      frames.Add("TPE4",new frameEntry("TPE4","ModifiedBy"));
      frames.Add("TPOS",new frameEntry("TPOS","PartOfSet",true));
      frames.Add("TPUB",new frameEntry("TPUB","Publisher"));
      frames.Add("TRCK",new frameEntry("TRCK","TrackNumber",true));
      frames.Add("TRK" ,new frameEntry("TRK" ,"TrackNumber",true));
      frames.Add("TRDA",new frameEntry("TRDA","RecordingDates"));
      frames.Add("TRSN",new frameEntry("TRS" ,"InternetRadioStation"));
      frames.Add("TRSO",new frameEntry("TRSO","RadioStationOwner"));
      frames.Add("TSIZ",new frameEntry("TSIZ","Size"));
      frames.Add("TSRC",new frameEntry("TSR" ,"ISRC"));
      frames.Add("TSSE",new frameEntry("TSSE","SoftwareForEncoding"));
      frames.Add("TYER",new frameEntry("TYER","Year"));
      frames.Add("TXXX",new frameEntry("TXXX","UserText"));
      frames.Add("UFID",new frameEntry("UFID","UniqueFileID"));
      frames.Add("USER",new frameEntry("USER","Terms"));
      frames.Add("USLT",new frameEntry("USLT","UnsyncLyrics"));
      frames.Add("WCOM",new frameEntry("WCOM","CommercialInfo"));
      frames.Add("WCOP",new frameEntry("WCOP","CopyrightLegal"));
      frames.Add("WOAF",new frameEntry("WOAF","OfficialAudioWebPage"));
      frames.Add("WOAR",new frameEntry("WOAR","OfficialArtistWebPage"));
      frames.Add("WOAS",new frameEntry("WOAS","OfficialAudioSource"));
      frames.Add("WORS",new frameEntry("WORS","RadioStationWebPage"));
      frames.Add("WPAY",new frameEntry("WPAY","Payment"));
      frames.Add("WPUB",new frameEntry("WPUB","PublishersWebPage"));
      frames.Add("WXXX",new frameEntry("WXXX","UserURL"));
    }

    /// <summary>
    /// Returns the stored entry for the code, or null when the code is not in the table, so callers
    /// must check for null before reading the column; a null code makes TryGetValue throw
    /// ArgumentNullException.
    /// </summary>
    public static frameEntry getFrame(string tg)
    {
      frameEntry tmp;
      if (frames.TryGetValue(tg,out tmp)) return tmp;
      else return null;

    }

  }//End class
}//namesp
