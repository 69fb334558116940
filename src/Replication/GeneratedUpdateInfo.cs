/*
 * Mutable holder grouping a GeneratedUpdate with its direction, target ids, this server's id and a
 * start id.
 */
using System.Collections.Generic;
using DB.Objects;

namespace Server.Services.Replication
{
    internal class GeneratedUpdateInfo
    {
        public GeneratedUpdate Update { get; set; }
        public Direction Direction { get; set; }
        public IList<long> Targets { get; set; }
        public long ThisServerId { get; set; }
        public long StartId { get; set; }
    }
}
