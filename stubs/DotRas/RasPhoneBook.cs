// Stand-in for DotRas.RasPhoneBook and RasEntryCollection (a Windows RAS phone book file, e.g.
// ...\Microsoft\Network\Connections\Pbk\rasphone.pbk, and the entries in it). The stand-in keeps
// each phone book in memory, by path, for the life of the process: a phone book opened again
// under the same path shows the entries written before.
using System;
using System.Collections.Generic;

namespace DotRas
{
    public sealed class RasPhoneBook : IDisposable
    {
        private static readonly Dictionary<string, RasEntryCollection> books = new Dictionary<string, RasEntryCollection>(StringComparer.OrdinalIgnoreCase);
        private string path;
        private RasEntryCollection entries;

        public string Path
        {
            get { return this.path; }
        }

        public RasEntryCollection Entries
        {
            get
            {
                if (this.entries == null)
                {
                    throw new InvalidOperationException("The phone book has not been opened.");
                }
                return this.entries;
            }
        }

        /// <summary>
        /// The path of the per-user or of the all-users phone book.
        /// </summary>
        public static string GetPhoneBookPath(RasPhoneBookType phoneBookType)
        {
            Environment.SpecialFolder folder = phoneBookType == RasPhoneBookType.AllUsers
                ? Environment.SpecialFolder.CommonApplicationData
                : Environment.SpecialFolder.ApplicationData;
            return System.IO.Path.Combine(Environment.GetFolderPath(folder), "Microsoft", "Network", "Connections", "Pbk", "rasphone.pbk");
        }

        public void Open(string phoneBookPath)
        {
            if (string.IsNullOrEmpty(phoneBookPath))
            {
                throw new ArgumentException("A phone book needs a path.", "phoneBookPath");
            }
            lock (books)
            {
                RasEntryCollection collection;
                if (!books.TryGetValue(phoneBookPath, out collection))
                {
                    collection = new RasEntryCollection();
                    books.Add(phoneBookPath, collection);
                }
                this.entries = collection;
            }
            this.path = phoneBookPath;
        }

        public void Dispose()
        {
            this.entries = null;
        }

        /// <summary>
        /// The entry a dial names, or null when the phone book or the entry does not exist.
        /// </summary>
        internal static RasEntry FindEntry(string phoneBookPath, string entryName)
        {
            if (string.IsNullOrEmpty(phoneBookPath) || string.IsNullOrEmpty(entryName))
            {
                return null;
            }
            lock (books)
            {
                RasEntryCollection collection;
                if (!books.TryGetValue(phoneBookPath, out collection) || !collection.Contains(entryName))
                {
                    return null;
                }
                return collection[entryName];
            }
        }
    }

    public sealed class RasEntryCollection
    {
        private readonly Dictionary<string, RasEntry> items = new Dictionary<string, RasEntry>(StringComparer.OrdinalIgnoreCase);

        internal RasEntryCollection()
        {
        }

        public RasEntry this[string name]
        {
            get
            {
                lock (this.items)
                {
                    RasEntry entry;
                    if (!this.items.TryGetValue(name, out entry))
                    {
                        throw new RasException(623, "The system could not find the phone book entry for this connection.");
                    }
                    return entry;
                }
            }
        }

        public bool Contains(string name)
        {
            lock (this.items)
            {
                return name != null && this.items.ContainsKey(name);
            }
        }

        /// <summary>
        /// The entry is kept only in this process's memory and reaches no phone book file, so
        /// Windows never sees it, unlike DotRas, where adding writes the entry to the phone book.
        /// </summary>
        public void Add(RasEntry entry)
        {
            if (entry == null)
            {
                throw new ArgumentNullException("entry");
            }
            lock (this.items)
            {
                if (this.items.ContainsKey(entry.Name))
                {
                    throw new ArgumentException("An entry with this name already exists.", "entry");
                }
                this.items.Add(entry.Name, entry);
                entry.Owner = this;
            }
        }

        public bool Remove(string name)
        {
            lock (this.items)
            {
                RasEntry entry;
                if (name == null || !this.items.TryGetValue(name, out entry))
                {
                    return false;
                }
                this.items.Remove(name);
                entry.Owner = null;
                return true;
            }
        }
    }
}
