/*
 * Checks and builds the object-array payloads that keep monster voice playback in step across
 * peers. TryHeader checks the shared five-field prefix, and TryCommand builds on it for Play and
 * Stop messages in the same 11-field layout that Encode writes. SampleOffset turns a millisecond
 * timestamp gap into a clip sample position. VoiceSequenceTracker drops commands that are not
 * newer than the last one accepted for the same view.
 */
using System;

namespace RussianMemeMonsterSounds {
  internal static class VoiceProtocol {
    internal const byte EventCode = 188; internal const int ProtocolVersion = 1;
    internal const byte Hello = 0, State = 1, Play = 2, Stop = 3; internal const string Marker = "dorlaza.russianmememonstersounds/voice";

    internal static bool IsAuthority(bool inRoom, bool offline, bool master) { return !inRoom || offline || master; }
    /// <summary>
    /// Returns true only on a peer without authority, and only when the sender is the master and
    /// the master id is positive.
    /// </summary>
    internal static bool AuthorizedSender(int sender, int master, bool authority) { return !authority && master > 0 && sender == master; }

    internal static bool TryHeader(object content, out object[] data, out byte kind, out int session, out string pack) {
      data=content as object[]; kind=255; session=0; pack=null;
      if(data==null || data.Length<5 || !(data[0] is string) || (string)data[0]!=Marker || !(data[1] is int) || (int)data[1]!=ProtocolVersion || !(data[2] is byte) || !(data[3] is int) || !(data[4] is string)) return false;
      kind=(byte)data[2]; session=(int)data[3]; pack=(string)data[4];
      // A pack must be exactly 64 characters long. Hello may carry session 0, but any other kind
      // needs a positive session.
      return kind<=Stop && pack.Length==64 && (kind==Hello || session>0);
    }

    internal static object[] Encode(VoiceCommand command, int session, string pack) { return new object[]{Marker,ProtocolVersion,command.Stop?Stop:Play,session,pack,command.ViewId,command.MonsterId,command.Category,command.ClipKey,command.Sequence,command.StartTimestamp}; }

    internal static bool TryCommand(object content, out VoiceCommand command, out int session, out string pack) {
      command=null; object[] data; byte kind;
      if(!TryHeader(content,out data,out kind,out session,out pack) || (kind!=Play && kind!=Stop) || data.Length!=11 || !(data[5] is int) || (int)data[5]<=0 || !(data[6] is string) || !(data[7] is string) || !(data[8] is string) || !(data[9] is int) || (int)data[9]<=0 || !(data[10] is int)) return false;
      var id=(string)data[6]; var category=(string)data[7]; var clip=(string)data[8];
      if(id.Length==0 || id.Length>48) return false;
      // A Play clip must sit under "RussianMemes/<id>/". Stop skips the category and clip checks.
      if(kind==Play && (!(category=="random" || category=="notice" || category=="attack" || category=="hurt") || clip.Length>240 || !clip.StartsWith("RussianMemes/"+id+"/", StringComparison.Ordinal))) return false;
      command=new VoiceCommand{ViewId=(int)data[5],MonsterId=id,Category=category,ClipKey=clip,Sequence=(int)data[9],StartTimestamp=(int)data[10],Stop=kind==Stop}; return true;
    }

    internal static double ElapsedSeconds(int now,int start) { return (now-start)/1000.0; }
    /// <summary>
    /// For example, now 2500, start 1000 and frequency 44100 give 1.5 s and so 66150. A negative
    /// elapsed time becomes 0, and the result is capped at samples.
    /// </summary>
    internal static int SampleOffset(int now,int start,int frequency,int samples) { var raw=Math.Max(0.0,ElapsedSeconds(now,start))*frequency; return raw>=samples?samples:(int)raw; }
  }

  internal sealed class VoiceSequenceTracker {
    readonly System.Collections.Generic.Dictionary<int,int> received=new System.Collections.Generic.Dictionary<int,int>();
    /// <summary>
    /// Sequences must rise strictly for each view, so an equal or lower value is rejected. The
    /// first positive value sets the baseline.
    /// </summary>
    internal bool Accept(int viewId,int sequence){ int old; if(viewId<=0 || sequence<=0 || (received.TryGetValue(viewId,out old)&&sequence<=old)) return false; received[viewId]=sequence; return true; }
    internal void Clear(){ received.Clear(); }
  }
}
