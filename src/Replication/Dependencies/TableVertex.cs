using System.Collections;
using Server.Services.Replication.Dependencies.QuickGraph;

namespace Server.Services.Replication.Dependencies
{
    /// <summary>
    /// Таблица в графе зависимостей; RemovedConstraints - внешние ключи таблицы, снятые для разрыва циклов.
    /// </summary>
    public class TableVertex : Vertex
    {
        public TableVertex(string name)
        {
            Name = name;
            RemovedConstraints = new ArrayList();
        }

        public string Name { get; set; }

        public IList RemovedConstraints { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
