/*
 * Keeps one running instance per Windows user through a named mutex in the Global namespace whose
 * name ends with the user's SID. The constructor only opens or creates the mutex without owning
 * it; TryAcquire takes ownership without waiting, and Dispose releases it if owned and closes the
 * handle. ReleaseMutex needs the thread that acquired the mutex, so acquiring and disposing belong
 * on one thread.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace QuickStartGadget {
    internal sealed class SingleInstanceGuard : IDisposable {
        private readonly Mutex mutex;
        private bool ownsMutex;

        public SingleInstanceGuard(string name, SecurityIdentifier user) {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A mutex name is required.", "name");
            if (user == null) throw new ArgumentNullException("user");
            MutexSecurity security = new MutexSecurity();
            security.AddAccessRule(new MutexAccessRule(user, MutexRights.FullControl, AccessControlType.Allow));
            bool createdNew;
            // initiallyOwned is false, so ownership comes only from TryAcquire; the access rule
            // grants the given user full control.
            mutex = new Mutex(false, name, out createdNew, security);
        }

        public static SingleInstanceGuard CreateForCurrentUser() {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            SecurityIdentifier user;
            // Mono does not implement User; there the Unix user id (Token) stands in for the SID.
            try { user = identity.User; }
            catch (NotImplementedException) { user = new SecurityIdentifier("S-1-22-1-" + identity.Token); }
            if (user == null) throw new InvalidOperationException("The current Windows user could not be identified.");
            return new SingleInstanceGuard(NameForUser(user.Value), user);
        }

        internal static string NameForUser(string sid) {
            if (string.IsNullOrWhiteSpace(sid)) throw new ArgumentException("A Windows user SID is required.", "sid");
            return @"Global\QuickStartGadget.Instance." + sid.Trim();
        }

        public bool TryAcquire() {
            if (ownsMutex) return true;
            // A zero timeout makes this a non-blocking test; an abandoned mutex, left by an owner
            // that exited without releasing it, still passes ownership to this thread.
            try { ownsMutex = mutex.WaitOne(0, false); }
            catch (AbandonedMutexException) { ownsMutex = true; }
            return ownsMutex;
        }

        public void Dispose() {
            if (ownsMutex) { mutex.ReleaseMutex(); ownsMutex = false; }
            mutex.Dispose();
        }
    }
}
