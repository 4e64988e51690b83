/*
 * Persists one remembered session to a file, encrypted with DPAPI for the current user and the
 * Purpose bytes as extra entropy. Every operation runs inside Access under a named mutex in the
 * Local namespace, shared with other processes in the same logon session. A timeout, or an I/O,
 * access, crypto or security failure, returns a fallback value instead of throwing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

internal sealed class SessionStore {
    /// <summary>
    /// Changing these bytes makes existing files fail to decrypt, so they read as null.
    /// </summary>
    private static readonly byte[] Purpose = Encoding.UTF8.GetBytes("TeamPlanner remembered session v1");
    private readonly string path;

    public SessionStore(string path) {
        this.path = path;
    }

    public RememberedSession Read(DateTime nowUtc) {
        return Access(() => {
            RememberedSession session = ReadFile();
            // An expiry equal to nowUtc counts as expired, and the file is removed.
            if (session != null && session.ExpiresUtc <= nowUtc) {
                File.Delete(path);
                return null;
            }
            return session;
        }, null);
    }

    public bool Save(RememberedSession session) {
        if (session == null) return false;
        return Access(() => {
        string directory = Path.GetDirectoryName(path);
        Directory.CreateDirectory(directory);
        // Staging in the same directory keeps File.Replace and File.Move on one volume; afterwards
        // the finally clause deletes only a leftover.
        string staging = Path.Combine(directory, ".session-" + Guid.NewGuid().ToString("N") + ".tmp");
        try {
            byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(session.Encode()), Purpose, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(staging, encrypted);
            if (File.Exists(path)) File.Replace(staging, path, null);
            else File.Move(staging, path);
        } finally {
            File.Delete(staging);
        }
        return true;
        }, false);
    }

    public bool Forget(RememberedSession expected) {
        if (expected == null) return true;
        return Access(() => {
        // Deleting only on a matching server and token keeps a newer session that another process
        // saved.
        if (expected.Matches(ReadFile())) File.Delete(path);
        return true;
        }, false);
    }

    private RememberedSession ReadFile() {
        // Files over 16 KiB are ignored.
        if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024) return null;
        byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Purpose, DataProtectionScope.CurrentUser);
        return RememberedSession.Decode(Encoding.UTF8.GetString(plain));
    }

    private static T Access<T>(Func<T> operation, T unavailable) {
        try {
            using (Mutex mutex = new Mutex(false, @"Local\TeamPlanner.RememberedSession")) {
                try { if (!mutex.WaitOne(1000)) return unavailable; }
                catch (AbandonedMutexException) { }
                try { return operation(); }
                finally { mutex.ReleaseMutex(); }
            }
        } catch (IOException) {
            return unavailable;
        } catch (UnauthorizedAccessException) {
            return unavailable;
        } catch (CryptographicException) {
            return unavailable;
        } catch (System.Security.SecurityException) {
            return unavailable;
        }
    }
}
