/*
 * Keeps rrTable definitions in a cache named "TABLE" that is created on first access, and builds
 * blank rrTable instances whose caption, key column and key code fall back to defaults.
 */
using System.IO;

using MELDADEX.APP.Common;

namespace MELDADEX.APP.DB {
  public static class TableSchema {
    public const string KEY = "ID";

    private static MiniCache cache = null;
    /// <summary>
    /// The cache is created on the first Get or Add and reused for every later call.
    /// </summary>
    private static MiniCache _cache { get { if(cache != null) { return cache; } cache = MiniCacheManager.Create("TABLE", 10, 10); return cache; } }

    public static rrTable Get(string key) {
      return _cache.Get(key) as rrTable;
    }
    public static void Add(string key, rrTable table) {
      // A null table is ignored, so Get never hands back a stored null.
      if(table == null) { return; }
      _cache.Add(key, table);
    }

    public static rrTable Blank(string name, string caption, string key, string keycode) {
      return new rrTable(name, caption, key, keycode);
    }
    public static rrTable Blank(string name, string key, string keycode) {
      return new rrTable(name, name, key, keycode);
    }
    public static rrTable Blank(string name, string keycode) {
      // Caption repeats the name and the key column is KEY; the single-argument overload below
      // also leaves keycode null.
      return new rrTable(name, name, TableSchema.KEY, keycode);
    }
    public static rrTable Blank(string name) {
      return new rrTable(name, name, TableSchema.KEY, null);
    }
  }
}
