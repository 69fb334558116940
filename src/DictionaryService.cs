using Contracts.DTO.Dictionaries;
using Contracts.Services;
using DB.Dao.Interfaces;

namespace Server.Services
{
    /// <summary>
    /// Справочники значений перечислений, из таблицы DICTIONARY_ITEM.
    /// </summary>
    public class DictionaryService : IDictionaryService
    {
        public IDictionaryDao DictionaryDao { private get; set; }

        public EnumDict<TEnum, TEx> GetEnum<TEnum, TEx>() where TEx : DtoEnumItem<TEnum>, new()
        {
            return new EnumDict<TEnum, TEx>(DictionaryDao.GetAll<TEnum, TEx>());
        }
    }
}
