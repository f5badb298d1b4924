using System.Collections.Generic;

namespace Tekla.Technology.Proto.SimplifiedBimModel
{
    /// <summary>
    /// How entities are shown; an entity with no filtering is shown as it is.
    /// </summary>
    public class Presentation
    {
        public Presentation()
        {
            Filterings = new Dictionary<ValnotecEntity, Filtering>();
        }

        public Dictionary<ValnotecEntity, Filtering> Filterings { get; private set; }
    }
}
