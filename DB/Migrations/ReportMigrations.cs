using Contracts.DTO.Dictionaries;
using Migrator.Framework;

namespace Migrations.db.migrations
{
    /// <summary>
    /// Пол человека (учащегося, сотрудника) для отчётов и справочник полов.
    /// </summary>
    [Migration(13)]
    public class ReportMigration : IXMENEXMigration
    {
        public override void Up()
        {
            UpdateSchema();
            AddDictionaryItem(Sex.Мужской, "Мужской");
            AddDictionaryItem(Sex.Женский, "Женский");
        }
    }
}
