/*
 * Serves enum dictionaries read through IDictionaryDao. GetEnum wraps the typed items in an
 * EnumDict, and the MUO property folder tree is derived from such a dictionary through each key's
 * Parent().
 */
using System.Collections.Generic;
using System.Linq;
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

        public MuoPropertyFolderEx GetRootMuoFolder()
        {
            // Single throws unless exactly one folder has no parent, so an empty dictionary or two
            // roots is an error.
            return GetEnum<MuoPropertyFolder, MuoPropertyFolderEx>().Single(f => f.Key.Parent() == null);
        }

        public IList<MuoPropertyFolderEx> GetChildrenFolders(MuoPropertyFolder folder)
        {
            // Each call reloads the whole folder dictionary from the DAO and filters it in memory.
            return GetEnum<MuoPropertyFolder, MuoPropertyFolderEx>().Where(f => f.Key.Parent() == folder).ToList();
        }

        public IList<DtoEnumDict> GetUntyped(System.Type enumType)
        {
            return DictionaryDao.GetUntyped(enumType);
        }
    }
}
