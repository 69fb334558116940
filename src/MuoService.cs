/*
 * Reads and writes Muo passports and their per-study-year properties through setter-injected DAOs,
 * and turns them into DTOs for the client. It also builds the property folder tree and the Muo, OU
 * and filial hierarchy, records which OU is a filial of which, and copies properties from the
 * previous study year. ContextService supplies the current Muo id, study year, app server and
 * server type, so results depend on the calling context. Attributes on each method set the
 * required privilege and the transaction mode. Most write methods also record an audit event.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Spring.Transaction.Interceptor;
using Server.Security;
using Spring.Validation;
using Contracts;
using Contracts.Attributes;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Muo;
using Contracts.Exceptions;
using Contracts.Services;
using Contracts.Utils;
using DB.Dao.Interfaces;
using DB.Objects;
using DB.Dao.Objects;
using DB.Services.Interfaces;
using DB.Objects.Extentions;
using Server.Services.Replication;
using Contracts.DTO.FilialHierarchy;

namespace Server.Services
{
    public class MuoService: BaseService, IMuoService, IServerService
    {
        /// <summary>
        /// Static, so every instance in the process shares it: concurrent copy runs take turns over
        /// the delete-and-copy step in CopyProperies.
        /// </summary>
        private static object copyPropertiesLock = new object();

        /// <summary>
        /// Dependencies are assigned through public setters; the private getters keep reads inside
        /// this class, and every one must be set before any method runs.
        /// </summary>
        public IMuoPassportDao MuoPassportDao { private get; set; }
        public IMuoPropertyDao MuoPropertyDao { private get; set; }
        public IDictionaryService DictionaryService { private get; set; }
        public IStudyYearDao StudyYearDao { private get; set; }
        public IContextService ContextService { private get; set; }
        public IDictionaryDao DictionaryDao { private get; set; }
        public IApplicationServerDao ApplicationServerDao { private get; set; }
        /// <summary>
        /// Дао филиалов
        /// </summary>
        public IFilialInfoDao FilialInfoDao { private get; set; }
        /// <summary>
        /// Дао ОУ
        /// </summary>
        public IOuDao OuDao { private get; set; }
        /// <summary>
        /// Конвертер
        /// </summary>
        public IConverterService ConverterService { private get; set; }

        public IAuditService AuditService { private get; set; }

        public IAddressDao AddressDao { private get; set; }

        #region IMuoService Members

        [RequireAnyPrivilege("", (Privilege) Privileges.MuoEdit)]
        [Transaction(ReadOnly = true)]
        public IList<DtoMuoProperty> GetPropertiesForFolder(long muoPassportId, DtoMuoPropertyFolder folder, long studyYearId)
        {
            // folder.Folder is dereferenced, so a null folder throws NullReferenceException; each
            // entity is converted with the requested passport id.
            return MuoPropertyDao.GetForFolder(muoPassportId, folder.Folder, studyYearId).Select(t => t.ToDto(muoPassportId)).ToList();
        }

        [Audit("Сохранить характеристики МУО")]
        [RequireAnyPrivilege("", Privilege.MuoPropertiesEdit)]
        [Transaction]
        public void SaveProperties(IList<DtoMuoProperty> properties)
        {
            // Properties are collected here and written in one call after the loop, so nothing is
            // saved until every DTO has been processed.
            var muoProperties = new List<MuoProperty>();
            var propertyTypes = DictionaryService.GetEnum<MuoPropertyType, MuoPropertyTypeEx>();
            // The current study year is only given to newly created properties; existing ones keep
            // their own StudyYear.
            var studyYear = StudyYearDao.Get(ContextService.StudyYearId);
            
            foreach (DtoMuoProperty propertyDto in properties)
            {
                var propertyErrors = new ValidationErrors();
                if (!propertyDto.Validate())
                    propertyErrors.AddError("not_used",
                                         new ErrorMessage(
                                             "Ou_Property_Not_Valid",
                                             propertyTypes[propertyDto.MuoPropertyType],
                                             propertyDto.DbType.ValidText()
                                             )
                                         );
                // Errors are handed to ProcessErrors one DTO at a time, before that DTO is looked
                // up or changed.
                ProcessErrors(propertyErrors);
                var muoProperty = MuoPropertyDao.Get(propertyDto.MuoPropertyId);
                // An id that matches no stored property creates a new one for the DTO's passport
                // and property type.
                if (muoProperty == null)
                    muoProperty = new MuoProperty(MuoPassportDao.Get(propertyDto.MuoPassportId), propertyDto.MuoPropertyType)
                                      {
                                          StudyYear = studyYear
                                      };

                // The audit text holds year, type, old data (an empty string when null) and new
                // data; it must run before Data is overwritten below, or the old value is lost.
                AuditService.Save(
                    AuditEventType.ModifyMuoProperty,
                    string.Format("{0} {1} {2} {3}",
                        muoProperty.StudyYear,
                        propertyTypes[propertyDto.MuoPropertyType].Text,
                        muoProperty.Data ?? "",
                        propertyDto.Data)
                );
                
                muoProperty.Data = propertyDto.Data;
                muoProperties.Add(muoProperty);
            }

            MuoPropertyDao.SaveAll(muoProperties);
        }

        [RequireAnyPrivilege("", (Privilege) Privileges.MuoEdit)]
        [Transaction(ReadOnly = true)]
        public DtoMuoPropertyFolder GetRootPropertyFolder()
        {
            // Only the root comes from here; GetChildren then fills the tree below it.
            var folder = DictionaryService.GetRootMuoFolder();
            return new DtoMuoPropertyFolder(folder.Key)
                       {
                           Text = folder.Text,
                           Children = GetChildren(folder)
                       };
        }

        [RequireAnyPrivilege("", (Privilege)Privileges.MuoEdit)]
        [Transaction(ReadOnly = true)]
        public DtoMuoPassport GetPassport(long muoPassportId)
        {
            var passport = MuoPassportDao.Get(muoPassportId);
            // An unknown id gives null rather than an exception.
            if (passport == null)
                return null;

            return passport.ToDto();
        }

        [Audit("Сохранить паспорт МУО")]
        [RequireAnyPrivilege("", (Privilege)Privileges.MuoPassport)]
        [Transaction]
        public long SavePassport(DtoMuoPassport dto)
        {
            if (dto == null)
                throw new NoNullAllowedException("Попытка сохранить null");

            var passport = MuoPassportDao.Get(dto.MuoPassportId);

            if (passport == null)
                throw new ObjectDeletedException("Паспорт МУО был удален за время редактирования");

            // Optimistic concurrency: with dto.Version 5 and a stored Version 6, someone saved in
            // between and the save is refused.
            if (passport.Version != dto.Version)
                throw new ObjectVersionException("Паспорт МУО был изменен за время редактирования");

            passport.UpdateFromDto(dto.Main);
            // The address is saved before the passport that refers to it.
            AddressDao.Save(passport.Address);
            MuoPassportDao.Save(passport);

            AuditService.Save(AuditEventType.ModifyMuoPassport, passport.ApplicationServer.Code);

            // The client keeps this Version and sends it back, where it is compared on the next
            // save.
            return passport.Version;
        }

        [Transaction(ReadOnly = false)]
        public IList<MuoPropertyTypeEx> GetPropertyTypesForFolder(MuoPropertyFolder folder)
        {
            return DictionaryDao.GetMuoPropertyTypes(folder);
        }

        [Transaction(ReadOnly = true)]
        public DtoFilialsHierarchy GetFilialsHierarchy()
        {
            // The tree has three levels: the Muo root, the OUs of the current app server, and the
            // filials under their parent OU.
            var rootMuo = MuoPassportDao.Get(ContextService.MuoId);
            var rootOus = ApplicationServerDao.GetChildOus(ContextService.GetAppServerId());
            var filialsList = new List<FilialInfo>();

            var rootNode = new DtoFilialsHierarchy
            {
                Id = rootMuo.Id,
                Type = OuFilialHierarchyType.MuoNode,
                ShortText = rootMuo.MuoName,
                Text = rootMuo.MuoName,
                Ous = new List<DtoFilialsHierarchy>()
            };

            //На первом уровне захардкоженых ОУ быть не может
            foreach (var ou in rootOus)
            {
                // OUs that are filials are held back until every top-level OU node exists, so
                // their parent can be found.
                var filial = FilialInfoDao.GetForOu(ou.Id);
                if (filial != null)
                {
                    filialsList.Add(filial);
                    continue;
                }

                rootNode.Ous.Add(new DtoFilialsHierarchy
                {
                    Id = ou.Id,
                    Type = OuFilialHierarchyType.OuNode,
                    ShortText = ou.OuShortName,
                    Text = ou.OuName,
                    Ous = new List<DtoFilialsHierarchy>()
                });
            }

            foreach (var filialInfo in filialsList)
            {
                // Single throws when the parent OU is not one top-level node, for example when the
                // parent is itself a filial. With OUs A, B and C, where C is a filial of A, the
                // root holds A and B, and A holds C.
                var parent = rootNode.Ous.Single(t => t.Id == filialInfo.ParentOu.Id);
                var child = filialInfo.ChildOu;
                parent.Ous.Add(new DtoFilialsHierarchy
                {
                    Id = child.Id,
                    Type = OuFilialHierarchyType.FilialNode,
                    ShortText = child.OuShortName,
                    Text = child.OuName,
                    Ous = new List<DtoFilialsHierarchy>()
                });
            }
            return rootNode;
        }

        [RequireAnyPrivilege("", (Privilege)Privileges.MuoFilialEdit)]        
        [Transaction(ReadOnly = false)]
        public void MakeOuFromFilial(long filialId)
        {
            var filialInfo = FilialInfoDao.GetForOu(filialId);
            // The audit below reads names from the already deleted link object that is still held
            // in memory.
            FilialInfoDao.Delete(filialInfo);
            AuditService.Save(AuditEventType.DeleteFilial, String.Format("{0} {1}", filialInfo.ChildOu.OuName, filialInfo.ParentOu.OuName));
        }

        [RequireAnyPrivilege("", (Privilege)Privileges.MuoFilialEdit)]
        [Transaction(ReadOnly = false)]
        public void MakeFilialFromOu(long filialOuId, long ouId, DtoOuDocument filialDocument)
        {
            // filialOuId becomes the child and ouId the parent; the document fields are copied
            // into a new OuDocument.
            var filial = new FilialInfo
            {
                ChildOu = OuDao.Get(filialOuId),
                ParentOu = OuDao.Get(ouId),
                Document = new OuDocument
                {
                    DocumentType = filialDocument.DocumentType,
                    Seria = filialDocument.Seria,
                    Number = filialDocument.Number,
                    WhoGaveIt = filialDocument.WhoGaveIt,
                    BeginDate = filialDocument.BeginDate,
                    EndDate = filialDocument.EndDate
                }
            };

            AuditService.Save(AuditEventType.CreateFilial, String.Format("{0} {1}", filial.ChildOu.OuName, filial.ParentOu.OuName));
            FilialInfoDao.Save(filial);
        }

        [RequireAnyPrivilege("", (Privilege)Privileges.MuoFilialEdit)]
        [Transaction(ReadOnly = false)]
        public void MoveFilialToOtherOu(long filialId, long ouId)
        {
            var filialInfo = FilialInfoDao.GetForOu(filialId);
            // Only the parent changes; the filial's document stays as it was.
            filialInfo.ParentOu = OuDao.Get(ouId);
            FilialInfoDao.Save(filialInfo);
        }

        [Transaction(ReadOnly = true)]
        public DtoOuDocument GetFilialDocument(long ouId)
        {
            return ConverterService.ToDto(FilialInfoDao.GetForOu(ouId));
        }

        [Transaction(ReadOnly = false)]
        public void SaveFilialDocument(DtoOuDocument doc)
        {
            // The lookup is by doc.Id through Get, whereas GetFilialDocument finds the record by
            // OU id, so doc.Id must hold the filial record's id.
            FilialInfo filial = FilialInfoDao.Get(doc.Id);
            filial.Document.UpdateFromDto(doc);
            FilialInfoDao.Save(filial);
        }

        [Transaction(ReadOnly = true)]
        public DtoMuo GetCurrent()
        {
            return ConverterService.ToDto(MuoPassportDao.Get(ContextService.MuoId));
        }

        [Transaction(ReadOnly = true)]
        public IList<DtoMuo> GetAll()
        {
            return MuoPassportDao.GetAll().Select(t => ConverterService.ToDto(t)).ToList();
        }

        [Transaction(ReadOnly = true)]
        public DtoMuo GetOwner()
        {
            // Returns the passport of the application server that owns the database.
            return ConverterService.ToDto(MuoPassportDao.GetByAppServerId(ApplicationServerDao.GetDbOwner().Id));
        }


        #region IMuoService Members

        public IList<DtoOu> GetOuList(long muoId)
        {
            // Unlike the other methods, this one has no privilege or transaction attribute.
            return OuDao.GetRegionOus(muoId);
        }

        [Transaction]
        public void TempMethod_CopyProperties()
        {
            // Runs only when the current study year's Number is 2009. With checkExist false, any
            // properties already in the current year are replaced.
            KAssert.IsTrue(ContextService.StudyYear.Number == 2009);
            
            //копирование доп свойств  2009 для всех
            CopyProperies(ContextService.MuoId, ContextService.StudyYearId, false);
        }

        [Transaction]
        public void CopyProperties()
        {
            // With checkExist true, a year that already has properties is left untouched.
            CopyProperies(ContextService.MuoId, ContextService.StudyYearId, true);
        }

        private void CopyProperies(long muoId, long studyYearId, bool checkExist)
        {
            // Copying happens only on a server of type Muo; anywhere else the call does nothing.
            if (ContextService.ServerType != ApplicationServerType.Muo)
                return;
            //Копирование даннных их годоа в год
            //Смотрим, является ли год последним год
            var year = StudyYearDao.Get(studyYearId);
            var lastExistingYear = StudyYearDao.GetLastExistingYear();

            // Only the last existing study year receives copies; copying into an older year is
            // skipped.
            if (year.Id != lastExistingYear.Id)
                return;

            //Берем предыдущий
            var prevYear = StudyYearDao.GetYearForNumber(year.YearNumber - 1);

            // The source year is found by YearNumber minus one, so with YearNumber 10 the
            // properties come from year 9; if that year is missing, nothing happens.
            if (prevYear == null)
                return;

            //Проверем, не скопирован ли уже год
            if (checkExist && MuoPropertyDao.IsPropertiesExists(muoId, studyYearId))
                return;

            lock(copyPropertiesLock)
            {
                // Without the existence check, the current year's properties are deleted first, so
                // the copy does not add a second set beside them.
                if (!checkExist)
                {
                    var cryrentProperties = MuoPropertyDao.GetAll(muoId, studyYearId);
                    foreach (var muoProperty in cryrentProperties)
                        MuoPropertyDao.Delete(muoProperty);
                }

                //Берем все значения из прошлого года
                var previousProperties = MuoPropertyDao.GetAll(muoId, prevYear.Id);

                //Копируем в текущий год
                var copyedProperties = previousProperties.Select(t => new MuoProperty { Data = t.Data, MuoPassport = t.MuoPassport, MuoPropertyType = t.MuoPropertyType, StudyYear = year });

                // The Select is lazy and is enumerated by SaveAll inside the lock. Each copy keeps
                // Data, passport and type but gets the target year.
                MuoPropertyDao.SaveAll(copyedProperties);
            }
        }
        #endregion

        #endregion

        /// <summary>
        /// Depth-first recursion: each folder's children are loaded from the dictionary, and a leaf
        /// returns an empty list.
        /// </summary>
        private IList<DtoMuoPropertyFolder> GetChildren(MuoPropertyFolderEx propertyFolder)
        {
            var folders = new List<DtoMuoPropertyFolder>();
            var propFolders = DictionaryService.GetChildrenFolders(propertyFolder.Key);
            foreach (var folder in propFolders)
            {
                var dtoFolder = new DtoMuoPropertyFolder(folder.Key)
                                    {
                                        Children = GetChildren(folder),
                                        Text = folder.Text
                                    };
                folders.Add(dtoFolder);
            }

            return folders;
        }

        #region IServerService Members

        /// <summary>
        /// Startup hook from IServerService; this service does no work in it.
        /// </summary>
        public void OnStart()
        {
        }

        #endregion
    }
}
