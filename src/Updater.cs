/*
 * Plain data holders for release metadata and an access-revoked error. ReleaseInfo starts with an
 * empty History list, so entries can be added without a null check. AccessRevokedException derives
 * from InvalidOperationException, so handlers for that base type also catch it.
 */
using System;

namespace VelsaFen
{
    public sealed class ReleaseHistoryEntry
    {
        public string version;
        public string notes;
        public long published;
    }

    public sealed class ReleaseInfo
    {
        public string Version;
        public string Path;
        public string Hash;
        public string Notes;
        public System.Collections.Generic.List<ReleaseHistoryEntry> History = new System.Collections.Generic.List<ReleaseHistoryEntry>();
        public string Signature;
        public long Size;
    }

    public sealed class AccessRevokedException : InvalidOperationException
    {
        public AccessRevokedException()
            : base("Доступ к приложению отключён. Обратитесь к владельцу сервиса.") { }

        public AccessRevokedException(string message)
            : base(message) { }
    }
}
