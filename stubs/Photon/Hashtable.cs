// Stand-in for ExitGames.Client.Photon.Hashtable (Photon's property table; no Photon here): a
// dictionary whose indexer gives null for a missing key, as the project's property reads expect.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable()
        {
        }

        public Hashtable(IDictionary<object, object> other) : base(other)
        {
        }

        public new object this[object key]
        {
            get
            {
                object value;
                return TryGetValue(key, out value) ? value : null;
            }
            set
            {
                base[key] = value;
            }
        }
    }
}
