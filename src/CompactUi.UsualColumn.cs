/*
 * SameKey tests whether a program column has the same key as usual[i]; i must be within usual's
 * bounds.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace BrariVo;

public sealed partial class CompactUi
{
    sealed class UsualColumn
    {
        public ProgramColumn[] usual;
        public int i;
        public Func<ProgramColumn, bool> match;

        internal bool SameKey(ProgramColumn c)
        {
            return c.Key == usual[i].Key;
        }
    }
}
