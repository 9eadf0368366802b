/*
 * Saves and loads a MatchState as JSON with a .bak fallback, and counts a file as valid only if it
 * parses and restores into a fresh WorldModel for the given map. Write validates the state before
 * touching disk and keeps copies of invalid files before handing the text to AtomicTextFile.
 */
using System;
using System.IO;
using System.Threading;
using UnityEngine;

namespace BraleMex {
 public class SaveLoadResult { public MatchState state; public bool recovered, filesExist; }
 public static class WorldSave {
  // Reads but never mutates or deletes files.
  private static MatchState ReadValid(string path, WorldMap map) { if (!File.Exists(path)) return null; try { var s=JsonUtility.FromJson<MatchState>(File.ReadAllText(path)); new WorldModel(map, null).Restore(s); return s; } catch(Exception){ return null; } }
  /// <summary>
  /// Makes up to five passes, sleeping 15 ms between them, trying the main file and then .bak;
  /// recovered marks a result read from .bak.
  /// </summary>
  public static SaveLoadResult Load(string path, WorldMap map) { var r=new SaveLoadResult(); for (int attempt=0; attempt<5; attempt++){ r.filesExist |= File.Exists(path)||File.Exists(path+".bak")||File.Exists(path+".tmp"); r.state=ReadValid(path,map); if(r.state!=null)return r; r.state=ReadValid(path+".bak",map); if(r.state!=null){r.recovered=true;return r;} if(attempt<4) Thread.Sleep(15); } return r; }
  /// <summary>
  /// A timestamp plus a Guid keeps each preserved name unique, so File.Copy does not collide with
  /// earlier copies.
  /// </summary>
  private static void PreserveDamaged(string path) { File.Copy(path, path+".damaged-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")+".json"); }
  public static void Write(string path, WorldMap map, MatchState state) {
    // Round-trips the JSON through Restore first, so a state that cannot be restored throws before
    // any file changes.
    string incoming=JsonUtility.ToJson(state,true); new WorldModel(map, null).Restore(JsonUtility.FromJson<MatchState>(incoming));
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
    bool damaged=File.Exists(path); bool current=ReadValid(path,map)!=null;
    if(current && File.ReadAllText(path)==incoming) return; // idempotent write; no rotation
    // Durability: a damaged generation containing the last valid backup is never rotated away.
    if(damaged && !current) PreserveDamaged(path);
    if(File.Exists(path+".bak") && ReadValid(path+".bak",map)==null) PreserveDamaged(path+".bak");
    if(!current && ReadValid(path+".bak",map)==null && File.Exists(path+".tmp")) PreserveDamaged(path+".tmp");
    AtomicTextFile.Write(path,incoming,current,null);
  }
 }
}
