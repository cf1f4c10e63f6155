using System.Collections.Generic;

namespace HighSeatPlus
{
    /// <summary>
    /// The revisions each object was last received as, and what the game will do with
    /// the next record for an object, without touching it.
    /// </summary>
    internal static class HeldCopies
    {
        /// <summary>
        /// Entries are written only by Settle, after the game has applied a server package.
        /// </summary>
        private static readonly Dictionary<ZDOID, Revisions> Held = new Dictionary<ZDOID, Revisions>();

        public static int Count { get { return Held.Count; } }

        /// <summary>Whether the held copy is the copy these revisions were taken from.</summary>
        public static bool Holds(ZDO zdo, uint data, ushort owner)
        {
            Revisions held;
            // The game's revisions alone are not enough. Only a Settle entry shows the copy came
            // from the server at those revisions.
            return zdo.DataRevision == data && zdo.OwnerRevision == owner
                   && Held.TryGetValue(zdo.m_uid, out held)
                   && held.Data == data && held.Owner == owner;
        }

        /// <summary>
        /// Predicts from revisions alone, before the record is applied. A missing object or newer
        /// data means the data is written. Otherwise a newer owner only raises the owner, and
        /// anything else is skipped.
        /// </summary>
        public static Expect Predict(ZDOMan man, ZDOID id, uint data, ushort owner)
        {
            ZDO zdo = man.GetZDO(id);
            Expect expect = new Expect { Id = id, Data = data, Owner = owner, What = Outcome.Skip };
            if (zdo == null || data > zdo.DataRevision)
            {
                expect.What = Outcome.Data;
            }
            else if (owner > zdo.OwnerRevision)
            {
                expect.What = Outcome.Owner;
                // The local revisions are kept so Settle can tell whether the held entry is still
                // the one this was decided on.
                expect.LocalData = zdo.DataRevision;
                expect.LocalOwner = zdo.OwnerRevision;
            }
            return expect;
        }

        /// <summary>Records the revisions for an object that was just applied.</summary>
        public static void Settle(Expect expect)
        {
            if (expect.What == Outcome.Data)
            {
                Held[expect.Id] = new Revisions { Data = expect.Data, Owner = expect.Owner };
            }
            else if (expect.What == Outcome.Owner)
            {
                // Kept only when the held copy is the one the handling was decided on and
                // the package carries the same data revision. Any other copy is forgotten.
                Revisions held;
                // Example: held 7/3 with a package at data 7, owner 4 keeps 7/4. A package at data
                // 6, owner 4 is forgotten, because the copy's data stays at 7.
                bool applied = Held.TryGetValue(expect.Id, out held)
                               && held.Data == expect.LocalData && held.Owner == expect.LocalOwner
                               && expect.Data == expect.LocalData;
                Forget(expect.Id);
                if (applied)
                    Held[expect.Id] = new Revisions { Data = expect.Data, Owner = expect.Owner };
            }
        }

        public static void Forget(ZDOID id)
        {
            if (Held.Count > 0)
                Held.Remove(id);
        }

        public static void Clear() { Held.Clear(); }

        public enum Outcome : byte
        {
            /// <summary>The game will write the data; what it then holds is this copy.</summary>
            Data,
            /// <summary>Only the owner revision will be raised to this package's.</summary>
            Owner,
            /// <summary>Nothing changes.</summary>
            Skip
        }

        public struct Expect
        {
            public ZDOID Id;
            public uint Data;
            public ushort Owner;
            public Outcome What;
            public uint LocalData;
            public ushort LocalOwner;
        }

        private struct Revisions
        {
            public uint Data;
            public ushort Owner;
        }
    }
}
