/*
 * Keeps one open FileStream per locked path in a static Hashtable, keyed by the path string
 * exactly as passed. Opening the file with FileShare.None holds the lock, and disposing the stream
 * releases it. Every public method runs under the table's SyncRoot, so check-then-open and
 * dispose-then-remove happen as single steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using Renvetec.Core;

namespace SeldaVio {
  /// <summary>
  /// Creates and releases file locks
  /// 
  /// The locks will remain active until the application domain
  /// unloads or the <see cref="ReleaseLocks"/> method is called
  /// </summary>
  public class FileLock {
    private static readonly Hashtable _locks;

    static FileLock() {
      _locks = new Hashtable();
    }

    private FileLock() {

    }

    /// <summary>
    /// Obtains a lock on the file
    /// </summary>
    public static bool ObtainLock(string file) {
      lock (SyncRoot) {
        if (IsLocked(file)) return false;

        try {
          // Creates the file if it is missing. An IOException, such as when the file is already
          // open elsewhere, makes this return false. Other exceptions propagate.
          FileStream stream = File.Open(file, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None);
          _locks[file] = stream;
          return true;
        } catch (IOException) {
        } catch (ArgumentOutOfRangeException) {
        }

        return false;
      }
    }

    public static void ReleaseLock(string file, bool delete=false) {
      lock (SyncRoot) {
        FileStream stream = GetStream(file);
        if (stream == null) return;

        stream.Dispose();
        _locks.Remove(file);
        // Deletion comes after Dispose because the stream's FileShare.None would block it.
        if (delete)   
          File.Delete(file);
      }
    }

    public static void ReleaseLocks() {
      lock (SyncRoot) {
        // Iterates an array built from the keys, so removing entries inside the loop doesn't
        // change the collection being walked.
        foreach (string file in Utilities.ToArray(_locks.Keys, typeof (string))) {
          FileStream stream = GetStream(file);
          if (stream != null)
            stream.Dispose();
          _locks.Remove(file);
        }
      }
    }

    protected static FileStream GetStream(string file) {
      return (FileStream) _locks[file];
    }

    protected static bool IsLocked(string file) {
      return _locks.ContainsKey(file);
    }

    protected static object SyncRoot {
      get { return _locks.SyncRoot; }
    }
  }
}
