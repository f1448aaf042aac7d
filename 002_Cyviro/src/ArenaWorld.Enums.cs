/*
 * Declares five enums nested in the partial static class ArenaWorld, covering build stage, city,
 * era, projection and roof style, with no logic of their own.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cyviro
{
    public static partial class ArenaWorld
    {
        /// <summary>
        /// Members take the values 0, 1 and 2 in declaration order, so reordering them changes any
        /// stored or compared value.
        /// </summary>
        public enum BuildStage
        {
            Roads,
            Ground,
            Everything,
        }

        public enum City
        {
            /// <summary>
            /// Being first, Other is the value (0) that an unset City field holds.
            /// </summary>
            Other,
            SanFrancisco,
            Paris,
            London,
            Istanbul,
        }

        public enum Era
        {
            City,
            Masonry,
            Postwar,
        }

        public enum Projection
        {
            None,
            Bay,
            Cikma,
            Balconies,
            Slabs,
        }

        public enum RoofStyle
        {
            Flat,
            Parapet,
            Hipped,
            Mansard,
        }
    }
}
