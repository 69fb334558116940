/*
 * Turns one Worker record into a single tab-separated line of 61 text columns for migration into
 * the chronograph format. Each column lives at a fixed slot of the private string array, and every
 * property is only a named view over its slot, so the index constants set the column order.
 * ToString(Worker) resets the array and calls Fill, which copies data from the worker, its
 * documents and the injected stavka, military-registration, stazh and dictionary lookups. It then
 * hands over to the parameterless ToString, which joins the slots. The four service and DAO
 * properties must be set before ToString(Worker) runs, because Fill reads all of them.
 */
using System;
using System.Linq;
using System.Text;
using Contracts.Services;
using DB.Dao.Interfaces;
using DB.Objects;
using Contracts.DTO.WorkerCard;
using Contracts.DTO.Dictionaries;

namespace Server.Services.Export
{
    /// <summary>
    /// Представляет человека в формате, удобном для миграции в хронограф
    /// </summary>
    public class ChronoWorker
    {
        #region константы, индексы всех полей
        // кол-во полей
        private const int valuesCount = 61;
        //таб. №— _tabelNumber
        private const int _tabelNumber = 1;
        //фамилия_— _family
        private const int _family = 2;
        //имя_— _name
        private const int _name = 3;
        //отчество_— _surname
        private const int _surname = 4;
        //дата рождения_— _birthDate
        private const int _birthDate = 5;
        //пол_— _sex
        private const int _sex = 6;
        //инн — _inn
        private const int _inn = 7;
        //код ИМНС — _codeImns
        private const int _codeImns = 8;
        //снилс — _numberPf
        private const int _numberPf = 9;
        //серия полиса кмвп — _seriaOms
        private const int _seriaOms = 10;
        //номер полиса кмвп — _numberOms
        private const int _numberOms = 11;
        //должность — _jobTitle
        private const int _jobTitle = 12;
        //квалификация — _rating
        private const int _rating = 13;
        //пед звание — _pedRating
        private const int _pedRating = 14;
        //категория работников — _jobType
        private const int _jobType = 15;
        //дата начала стажа — _stageTotalBeginDate
        private const int _stageTotalBeginDate = 16;
        //общий стаж (лет) — _stageTotalYears
        private const int _stageTotalYears = 17;
        //общий стаж (мес.) — _stageTotalMonth
        private const int _stageTotalMonth = 18;
        //общий стаж (дней)– _stageTotalDays
        private const int _stageTotalDays = 19;
        //дата начала НепСтажа— _stageUnterruptedBeginDate
        private const int _stageUnterruptedBeginDate = 20;
        //непр. Стаж (лет) — _stageUnterruptedYears
        private const int _stageUnterruptedYears = 21;
        //непр. Стаж (мес.) — _stageUnterruptedMonth
        private const int _stageUnterruptedMonth = 22;
        //непр. Стаж (дней) — _stageUnterruptedDays
        private const int _stageUnterruptedDays = 23;
        //место рождения: город — _birthPlaceCity
        private const int _birthPlaceCity = 24;
        //место рождения: район — _birthPlaceRaion
        private const int _birthPlaceRaion = 25;
        //место рождения: область — _birthPlaceRegion
        private const int _birthPlaceRegion = 26;
        //место рождения: страна — _birthPlaceCountry
        private const int _birthPlaceCountry = 27;
        //адрес: индекс — _addressIndex
        private const int _addressIndex = 28;
        //адрес: регион — _addressRegion
        private const int _addressRegion = 29;
        //адрес: район — _addressRaion
        private const int _addressRaion = 30;
        //адрес: город — _addressCity
        private const int _addressCity = 31;
        //адрес: улица — _addressStreet
        private const int _addressStreet = 32;
        //адрес: дом — _addressHouse
        private const int _addressHouse = 33;
        //адрес: корпус — _addressBuilding
        private const int _addressBuilding = 34;
        //адрес: квартира — _addressFlat
        private const int _addressFlat = 35;
        //телефон— _telephone
        private const int _telephone = 36;
        //паспорт: серия— _passportSeria
        private const int _passportSeria = 37;
        //паспорт: номер— _passportNumber
        private const int _passportNumber = 38;
        //паспорт: дата выдачи— _passportGetDate
        private const int _passportGetDate = 39;
        //паспорт: кем выдан— _passportGetBy
        private const int _passportGetBy = 40;
        //военный билет: номер— _militaryRegistrationNumber
        private const int _militaryRegistrationNumber = 41;
        //военный билет: серия— _militaryRegistrationSeria
        private const int _militaryRegistrationSeria = 42;
        //воен. учет: категория запаса — _MilitaryRegistrationCategory
        private const int _MilitaryRegistrationCategory = 43;
        //воен. учет: воинское звание — _militaryRegistrationRank
        private const int _militaryRegistrationRank = 44;
        //воен. учет: воинская категория — _militaryRegistrationProfile
        private const int _militaryRegistrationProfile = 45;
        //воен. учет: код ВУС — _militaryRegistrationVusCode
        private const int _militaryRegistrationVusCode = 46;
        //воен. учет: категория по здоровью — _militaryRegistrationHealhCategory
        private const int _militaryRegistrationHealhCategory = 47;
        //воен. учет: в каком военкомате состоит— _militaryRegistrationVoenkomat
        private const int _militaryRegistrationVoenkomat = 48;
        //воен. учет: команда — _militaryRegistrationPartyNumber
        private const int _militaryRegistrationPartyNumber = 49;
        //Учебное заведение: уровень образования — _educationType
        private const int _educationType = 50;
        //Учебное заведение: название учебного заведения — _nameSchool
        private const int _nameSchool = 51;
        //Учебное заведение: вид документа — _nameEducationDoc
        private const int _nameEducationDoc = 52;
        //Учебное заведение: серия документа о образовании — _seriaEducationDoc
        private const int _seriaEducationDoc = 53;
        //Учебное заведение: номер документа о образовании — _numberEducationDoc
        private const int _numberEducationDoc = 54;
        //Учебное заведение: год окончания— _graduateYear
        private const int _graduateYear = 55;
        //Учебное заведение: квалификация— _qualification
        private const int _qualification = 56;
        //Учебное заведение: специальность— _specialization
        private const int _specialization = 57;
        //Гражданский статус — _maritalStatus
        private const int _maritalStatus = 58;
        //Мед. книжка — _medicalBook
        private const int _medicalBook = 59;
        //Номер мед. книжки — _numberMedicalBook
        private const int _numberMedicalBook = 60;

        #endregion

        #region свойства
        /// <summary>
        /// "Таб. №"
        /// </summary>
        public string TabelNumber { get { return values[_tabelNumber]; } set { values[_tabelNumber] = value; } }

        /// <summary>
        /// "Фамилия"
        /// </summary>
        public string Family { get { return values[_family]; } set { values[_family] = value; } }

        /// <summary>
        /// "Имя"
        /// </summary>
        public string Name { get { return values[_name]; } set { values[_name] = value; } }

        /// <summary>
        /// "Отчество"
        /// </summary>
        public string Surname { get { return values[_surname]; } set { values[_surname] = value; } }

        /// <summary>
        /// "Дата рождения"
        /// </summary>
        public string BirthDate { get { return values[_birthDate]; } set { values[_birthDate] = value; } }

        /// <summary>
        /// "Пол"
        /// </summary>
        public string Sex { get { return values[_sex]; } set { values[_sex] = value; } }

        /// <summary>
        /// "ИНН"
        /// </summary>
        public string Inn { get { return values[_inn]; } set { values[_inn] = value; } }

        /// <summary>
        /// "Код ИМНС"
        /// </summary>
        public string CodeIMNS { get { return values[_codeImns]; } set { values[_codeImns] = value; } }

        /// <summary>
        /// "СНИЛС"
        /// </summary>
        public string NumberPF { get { return values[_numberPf]; } set { values[_numberPf] = value; } }

        /// <summary>
        /// "Серия полиса ОМС"
        /// </summary>
        public string SeriaOMS { get { return values[_seriaOms]; } set { values[_seriaOms] = value; } }

        /// <summary>
        /// "Номер полиса OMC"
        /// </summary>
        public string NumberOMS { get { return values[_numberOms]; } set { values[_numberOms] = value; } }

        /// <summary>
        /// "Должность"
        /// </summary>
        public string JobTitle { get { return values[_jobTitle]; } set { values[_jobTitle] = value; } }

        /// <summary>
        /// "Квалификация"
        /// </summary>
        public string Rating { get { return values[_rating]; } set { values[_rating] = value; } }

        /// <summary>
        /// "Ученое звание"
        /// </summary>
        public string PedRating { get { return values[_pedRating]; } set { values[_pedRating] = value; } }

        /// <summary>
        /// "Категория работников"
        /// </summary>
        public string JobType { get { return values[_jobType]; } set { values[_jobType] = value; } }

        /// <summary>
        /// "Дата начала стажа"
        /// </summary>
        public string StageTotalBeginDate { get { return values[_stageTotalBeginDate]; } set { values[_stageTotalBeginDate] = value; } }

        /// <summary>
        /// "Общий стаж (лет)"
        /// </summary>
        public string StageTotalYears { get { return values[_stageTotalYears]; } set { values[_stageTotalYears] = value; } }

        /// <summary>
        /// "Общий стаж (месяцев)"
        /// </summary>
        public string StageTotalMonth { get { return values[_stageTotalMonth]; } set { values[_stageTotalMonth] = value; } }

        /// <summary>
        /// "Общий стаж (дней)"
        /// </summary>
        public string StageTotalDays { get { return values[_stageTotalDays]; } set { values[_stageTotalDays] = value; } }

        /// <summary>
        /// "Дата начала обязательного непрерывного стажа"
        /// </summary>
        public string StageUnterruptedBeginDate { get { return values[_stageUnterruptedBeginDate]; } set { values[_stageUnterruptedBeginDate] = value; } }

        /// <summary>
        /// "Общий непрерывный стаж (лет)"
        /// </summary>
        public string StageUnterruptedTotalYears { get { return values[_stageUnterruptedYears]; } set { values[_stageUnterruptedYears] = value; } }

        /// <summary>
        /// "Общий непрерывный стаж (месяцев)"
        /// </summary>
        public string StageUnterruptedMonth { get { return values[_stageUnterruptedMonth]; } set { values[_stageUnterruptedMonth] = value; } }

        /// <summary>
        /// "Общий непрерывный стаж (дней)"
        /// </summary>
        public string StageUnterruptedDays { get { return values[_stageUnterruptedDays]; } set { values[_stageUnterruptedDays] = value; } }

        /// <summary>
        /// "Место рождения: населенный пункт"
        /// </summary>
        public string BirthPlaceCity { get { return values[_birthPlaceCity]; } set { values[_birthPlaceCity] = value; } }

        /// <summary>
        /// "Место рождения: район"
        /// </summary>
        public string BirthPlaceRaion { get { return values[_birthPlaceRaion]; } set { values[_birthPlaceRaion] = value; } }

        /// <summary>
        /// "Место рождения: регион"
        /// </summary>
        public string BirthPlaceRegion { get { return values[_birthPlaceRegion]; } set { values[_birthPlaceRegion] = value; } }

        /// <summary>
        /// "Место рождения: страна"
        /// </summary>
        public string BirthPlaceCountry { get { return values[_birthPlaceCountry]; } set { values[_birthPlaceCountry] = value; } }

        /// <summary>
        /// "Адрес: Индекс"
        /// </summary>
        public string AddressIndex { get { return values[_addressIndex]; } set { values[_addressIndex] = value; } }

        /// <summary>
        /// "Адрес: Регион"
        /// </summary>
        public string AddressRegion { get { return values[_addressRegion]; } set { values[_addressRegion] = value; } }

        /// <summary>
        /// "Адрес: Район"
        /// </summary>
        public string AddressRaion { get { return values[_addressRaion]; } set { values[_addressRaion] = value; } }

        /// <summary>
        /// "Адрес: Населённый пункт"
        /// </summary>
        public string AddressCity { get { return values[_addressCity]; } set { values[_addressCity] = value; } }

        /// <summary>
        /// "Адрес: Улица"
        /// </summary>
        public string AddressStreet { get { return values[_addressStreet]; } set { values[_addressStreet] = value; } }

        /// <summary>
        /// "Адрес: Дом"
        /// </summary>
        public string AddressHouse { get { return values[_addressHouse]; } set { values[_addressHouse] = value; } }

        /// <summary>
        /// "Адрес: Корпус"
        /// </summary>
        public string AddressBuilding { get { return values[_addressBuilding]; } set { values[_addressBuilding] = value; } }

        /// <summary>
        /// "Адрес: Квартира"
        /// </summary>
        public string AddressFlat { get { return values[_addressFlat]; } set { values[_addressFlat] = value; } }

        /// <summary>
        /// "Телефон${тип}"
        /// </summary>
        public string Telephone { get { return values[_telephone]; } set { values[_telephone] = value; } }

        /// <summary>
        /// "Паспорт: Серия"
        /// </summary>
        public string PassportSeria { get { return values[_passportSeria]; } set { values[_passportSeria] = value; } }

        /// <summary>
        /// "Паспорт: Номер"
        /// </summary>
        public string PassportNumber { get { return values[_passportNumber]; } set { values[_passportNumber] = value; } }

        /// <summary>
        /// "Паспорт: Дата выдачи"
        /// </summary>
        public string PassportGivenDate { get { return values[_passportGetDate]; } set { values[_passportGetDate] = value; } }

        /// <summary>
        /// "Паспорт: Кем выдан"
        /// </summary>
        public string PassportGivenBy { get { return values[_passportGetBy]; } set { values[_passportGetBy] = value; } }

        /// <summary>
        /// "Номер воинского учета"
        /// </summary>
        public string MilitaryRegistrationNumber { get { return values[_militaryRegistrationNumber]; } set { values[_militaryRegistrationNumber] = value; } }

        /// <summary>
        /// "Серия воинского учета"
        /// </summary>
        public string MilitaryRegistrationSeria { get { return values[_militaryRegistrationSeria]; } set { values[_militaryRegistrationSeria] = value; } }

        /// <summary>
        /// "Категория запаса"
        /// </summary>
        public string MilitaryRegistrationCategory { get { return values[_MilitaryRegistrationCategory]; } set { values[_MilitaryRegistrationCategory] = value; } }

        /// <summary>
        /// "Воинское звание"
        /// </summary>
        public string MilitaryRegistrationRank { get { return values[_militaryRegistrationRank]; } set { values[_militaryRegistrationRank] = value; } }

        /// <summary>
        /// "Воинская категория"
        /// </summary>
        public string MilitaryRegistrationProfile { get { return values[_militaryRegistrationProfile]; } set { values[_militaryRegistrationProfile] = value; } }

        /// <summary>
        /// "Код ВУС"
        /// </summary>
        public string MilitaryRegistrationVusCode { get { return values[_militaryRegistrationVusCode]; } set { values[_militaryRegistrationVusCode] = value; } }

        /// <summary>
        /// "Категория по здоровью"
        /// </summary>
        public string MilitaryRegistrationHealthCategory { get { return values[_militaryRegistrationHealhCategory]; } set { values[_militaryRegistrationHealhCategory] = value; } }

        /// <summary>
        /// "Стоит в военкомате"
        /// </summary>
        public string MilitaryRegistrationVoenkomat { get { return values[_militaryRegistrationVoenkomat]; } set { values[_militaryRegistrationVoenkomat] = value; } }

        /// <summary>
        /// "Команда"
        /// </summary>
        public string MilitaryRegistrationPartyNumber { get { return values[_militaryRegistrationPartyNumber]; } set { values[_militaryRegistrationPartyNumber] = value; } }

        /// <summary>
        /// Уровень образования
        /// </summary>
        public string EducationType { get { return values[_educationType]; } set { values[_educationType] = value; } }

        /// <summary>
        /// "Название учебного заведения"
        /// </summary>
        public string NameSchool { get { return values[_nameSchool]; } set { values[_nameSchool] = value; } }

        /// <summary>
        /// "Вид документа о образовании"
        /// </summary>
        public string NameEducationDoc { get { return values[_nameEducationDoc]; } set { values[_nameEducationDoc] = value; } }

        /// <summary>
        /// "Серия документа об образовании"
        /// </summary>
        public string SeriaEducationDoc { get { return values[_seriaEducationDoc]; } set { values[_seriaEducationDoc] = value; } }

        /// <summary>
        /// "Номер документа об образовании"
        /// </summary>
        public string NumberEducationDoc { get { return values[_numberEducationDoc]; } set { values[_numberEducationDoc] = value; } }

        /// <summary>
        /// "Год окончания"
        /// </summary>
        public string GraduateYear { get { return values[_graduateYear]; } set { values[_graduateYear] = value; } }

        /// <summary>
        /// "Квалификация"
        /// </summary>
        public string Qualification { get { return values[_qualification]; } set { values[_qualification] = value; } }

        /// <summary>
        /// "Специальность"
        /// </summary>
        public string Specialization { get { return values[_specialization]; } set { values[_specialization] = value; } }

        /// <summary>
        /// Семейное положение
        /// </summary>
        public string MaritalStatus { get { return values[_maritalStatus]; } set { values[_maritalStatus] = value; } }

        /// <summary>
        /// Сведения о мед. книжке
        /// </summary>
        public string MedicalBook { get { return values[_medicalBook]; } set { values[_medicalBook] = value; } }

        /// <summary>
        /// Номер мед. книжки
        /// </summary>
        public string NumberMedicalBook { get { return values[_numberMedicalBook]; } set { values[_numberMedicalBook] = value; } }
        /// <summary>
        /// DAO для стажей
        /// </summary>
        public IStazhDao StazhDao { private get; set; }
        /// <summary>
        /// DAO для ВУСов
        /// </summary>
        public IMilitaryRegistrationDao MilitaryRegistrationDao { private get; set; }
        /// <summary>
        /// Сервис для работы со справочниками
        /// </summary>
        public IDictionaryService DictionaryService { private get; set; }
        /// <summary>
        /// Сервис для работы с работниками
        /// </summary>
        public IWorkerService WorkerService { private get; set; }
        #endregion

        #region конструкторы
        /// <summary>
        /// конструктор
        /// </summary>
        public ChronoWorker()
        {
            // The field initializer on values runs before this constructor body, even though the
            // declaration sits lower in the class, so the array already has valuesCount slots
            // here. Every slot holds null until a property setter writes it, and ToString prints
            // such a slot as an empty column.
            values.Initialize();
        }
        #endregion

        #region методы
        /// <summary>
        /// Заполняет строку значениями
        /// </summary>
        private void Fill(Worker worker)
        {
            // Only the first education document is exported. FirstOrDefault gives null for an
            // empty collection, and then every education column stays empty.
            var eduDoc = worker.EducationDocuments.FirstOrDefault();
            if (eduDoc != null)
            {
                Qualification = eduDoc.Qualification;
                Specialization = eduDoc.Specialization;
                GraduateYear = eduDoc.GraduateYear.ToString();
                NameSchool = eduDoc.StudiedIn;
                // Series and number need the nested Document. The document-type name also needs
                // EducationDocType, so a document without a type still exports its series and
                // number, with an empty type column.
                if (eduDoc.Document != null)
                {
                    SeriaEducationDoc = eduDoc.Document.DocumentSeria;
                    NumberEducationDoc = eduDoc.Document.DocumentNumber;
                    if (eduDoc.EducationDocType != null)
                        NameEducationDoc = eduDoc.EducationDocType.Text;
                }
            }


            var person = worker.Person;
            // Dates go through DateTimeToString, so a missing birth date becomes an empty column
            // rather than a default date.
            BirthDate = DateTimeToString(person.BirthDate);
            // The single free-text birth place is written into the region slot. The city, district
            // and country-of-birth columns are never filled and always print empty.
            BirthPlaceRegion = person.BirthPlace;
            // Explicit empty strings here and further down print exactly like untouched null
            // slots: both come out as an empty column between two tabs.
            CodeIMNS = "";

            // The dictionary service maps the Education enum value to its display record, and that
            // record's Text becomes the column. With no value, no lookup is attempted and the
            // column is empty.
            EducationType = worker.Education.HasValue
                                    ? DictionaryService.GetEnum<EducationType, EducationTypeEx>()[worker.Education.Value].Text
                                    : "";
            

            Family = person.Fio.Family;
            Inn = worker.INN;

            // Only the first stavka returned for the worker fills the job columns. With none, job
            // title, job type, rating and ped rating stay empty. Inside the block, a missing
            // JobType item or a null Rating each fall back to an empty string.
            var stavki = WorkerService.GetStavka(worker.Id);
            if (stavki.Count > 0)
            {
                var stavka = stavki[0];
                JobTitle = stavka.Job.Position;
                JobType = stavka.JobType != null ? stavka.JobType.Text : "";
                Rating = stavka.Rating ?? "";
                PedRating = "";
            }

            // MaritalStatus is a dictionary item whose Text is exported, or an empty string when
            // it is not set.
            MaritalStatus = worker.MaritalStatus != null ? worker.MaritalStatus.Text : "";
            MedicalBook = "";

            // With no military record, all nine military columns stay empty. With a record,
            // category, health category, voenkomat, profile, rank and VUS code are copied, while
            // party number, registration number and series are written as empty strings.
            var milirec = MilitaryRegistrationDao.GetForWorker(worker.Id);
            if (milirec != null)
            {
                MilitaryRegistrationCategory = milirec.Category;
                MilitaryRegistrationHealthCategory = milirec.HealthCategory;
                MilitaryRegistrationPartyNumber = "";
                MilitaryRegistrationVoenkomat = milirec.Voenkomat;
                MilitaryRegistrationNumber = "";
                MilitaryRegistrationProfile = milirec.Profile;
                MilitaryRegistrationRank = milirec.Rank;
                MilitaryRegistrationSeria = "";
                MilitaryRegistrationVusCode = milirec.VUSCode;
            }
            Name = person.Fio.Name;
            NumberMedicalBook = "";
            NumberOMS = "";
            NumberPF = "";
            // The passport is looked up by the DocumentType.Passport key. ContainsKey guards the
            // dictionary indexer, which would throw on a missing key. The issue date is formatted
            // the same way as the birth date.
            var passport = worker.Documents.ContainsKey(DocumentType.Passport) ? worker.Documents[DocumentType.Passport] : null;
            if (passport != null)
            {
                PassportGivenBy = passport.GivenBy;
                PassportGivenDate = DateTimeToString(passport.GivenDate);
                PassportNumber = passport.Number;
                PassportSeria = passport.Seria;
            }
            SeriaOMS = "";
            Surname = person.Fio.Surname;
            // Sex exports the ShortText of the dictionary record, not its Text, and an empty
            // string when Sex is null.
            Sex = person.Sex != null ? DictionaryService.GetEnum<Sex, SexEx>()[person.Sex.Value].ShortText : "";


            // With no stazh record, every seniority column stays empty. When a record exists, both
            // begin dates are always written empty. The total and uninterrupted spans are each
            // exported as separate years, months and days columns, and only when that span object
            // is present.
            var stazh = StazhDao.GetForWorker(worker.Id);
            if (stazh != null)
            {
                StageTotalBeginDate = "";
                if (stazh.TotalStazh != null)
                {
                    StageTotalDays = stazh.TotalStazh.Days.ToString();
                    StageTotalMonth = stazh.TotalStazh.Months.ToString();
                    StageTotalYears = stazh.TotalStazh.Years.ToString();
                }

                StageUnterruptedBeginDate = "";
                if (stazh.Uninterrupted != null)
                {
                    StageUnterruptedDays = stazh.Uninterrupted.Days.ToString();
                    StageUnterruptedMonth = stazh.Uninterrupted.Months.ToString();
                    StageUnterruptedTotalYears = stazh.Uninterrupted.Years.ToString();
                }
            }

            // RegistryNumber fills the tab number column. That is slot 1, the first filled column
            // after the always-empty slot 0.
            TabelNumber = worker.RegistryNumber;

            // Phones accumulate into one column, and the column is an empty string if no contact
            // matches. Only Mobile and Cell contacts count. The first match uses "{1}({2})", which
            // ignores the still-empty accumulator; later matches use "{0}, {1}({2})" to append to
            // it. Example: two matching contacts A and B, whose types display as M and C, give
            // "A(M)" and then "A(M), B(C)".
            var phones = string.Empty;
            var contactTypes = DictionaryService.GetEnum<ContactType, ContactTypeEx>();
            foreach (var contact in worker.Contacts)
            {
                if (contact.ContactType == ContactType.Mobile || contact.ContactType == ContactType.Cell)
                    phones = string.Format(phones.Length == 0 ? "{1}({2})" : "{0}, {1}({2})", phones, contact.ContactResource, contactTypes[contact.ContactType].Text);
            }
            Telephone = phones;

            // The live address fills the eight address columns, with Settlement going to city and
            // District to raion. When there is no live address, all of them stay empty.
            var liveAddress = worker.LiveAddress;
            if (liveAddress != null)
            {
                AddressCity = liveAddress.Settlement;
                AddressBuilding = liveAddress.Building;
                AddressHouse = liveAddress.House;
                AddressIndex = liveAddress.PostIndex;
                AddressRaion = liveAddress.District;
                AddressRegion = liveAddress.Region;
                AddressFlat = liveAddress.Flat;
                AddressStreet = liveAddress.Street;
            }
        }

        /// <summary>
        /// Holds one slot per column, indices 0 to 60, matching the constants. Slot 0 has no
        /// constant or property, so it always prints as an empty leading column. A new column needs
        /// a constant below valuesCount; otherwise its property throws IndexOutOfRangeException.
        /// </summary>
        private string[] values = new string[valuesCount];
        /// <summary>
        /// Возвратить данные в строке
        /// </summary>
        public string ToString(Worker worker)
        {
            // A fresh array on every call means columns that Fill skips (no passport, no military
            // record, no live address) cannot keep the previous worker's values when one instance
            // exports several workers in turn.
            values = new string[valuesCount];
            values.Initialize();
            // Fill needs the four injected services. The text is then built from the array alone,
            // so calling the parameterless ToString on a new instance yields only empty columns.
            Fill(worker);
            return ToString();
        }

        /// <summary>
        /// Возвратить данные в строке
        /// </summary>
        public override string ToString()
        {
            // Every slot is followed by a tab, including the last one, so each line has exactly 61
            // tabs and starts with the tab of slot 0. Example: if only slots 1 and 2 held "7" and
            // "X", the text would be a tab, "7", a tab, "X", a tab, and then 58 more tabs.
            var builder = new StringBuilder();
            foreach (var value in values)
            {
                // A null slot formats as empty text here, so unset and explicitly emptied columns
                // look the same in the output.
                builder.AppendFormat("{0}\t", value);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns an empty string for null. Otherwise it returns day, month and four-digit year,
        /// so 5 March 1990 gives "05.03.1990". The dots are literal characters in this custom
        /// format string.
        /// </summary>
        private static string DateTimeToString(DateTime? dateTime)
        {
            if (!dateTime.HasValue)
                return "";
            return dateTime.Value.ToString("dd.MM.yyyy");
        }
        #endregion
    }
}
