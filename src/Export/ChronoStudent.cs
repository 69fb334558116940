/*
 * Flattens one student record into a fixed row of 64 text cells and renders it as a tab-separated
 * line. The constructor fills every cell at once through Fill, which reads the student's person
 * data, latest physical data, contacts, insurance, parents, documents and addresses. Some of these
 * values are looked up through the dictionary and student services. Each named property reads or
 * writes one slot of the shared values array, chosen by an index constant. ToString then writes
 * the slots in index order, so the index constants fix the column order of the output.
 */
using System;
using System.Text;
using Contracts.DTO.Dictionaries;
using Contracts.Services;
using DB.Objects;
using Person = DB.Objects.Person;
using Student = DB.Objects.Student;

namespace Server.Services.Export
{
    /// <summary>
    /// Holds one exported student row: the string properties are views onto the values array, and
    /// the row is filled once by the constructor.
    /// </summary>
    public class ChronoStudent
    {
        /// <summary>
        /// Size of the values array. The index constants run from 1 up to 63, so 64 slots hold them
        /// all. Any index at 64 or above would throw IndexOutOfRangeException on access unless this
        /// count is raised too.
        /// </summary>
        private const int valuesCount = 64;

        /// <summary>
        /// Column positions in the exported row. Each constant is the previous one plus one, so
        /// inserting a constant shifts every later column right by one. Index 0 belongs to no
        /// property, so it stays null and becomes an empty first cell in ToString.
        /// </summary>
        private const int _nameclass = 1;
        private const int _personalNumber = _nameclass + 1;
        private const int _family = _personalNumber + 1;
        private const int _name = _family + 1;
        private const int _surname = _name + 1;
        private const int _birthDate = _surname + 1;
        private const int _sex = _birthDate + 1;
        private const int _birthPlace = _sex + 1;
        private const int _nationality = _birthPlace + 1;
        private const int _seriaOms = _nationality + 1;
        private const int _numberOms = _seriaOms + 1;
        private const int _medicalInsurance = _numberOms + 1;
        private const int _birthDocSeria = _medicalInsurance + 1;
        private const int _birthDocNumber = _birthDocSeria + 1;
        private const int _birthDocGivenDate = _birthDocNumber + 1;
        private const int _birthDocGivenBy = _birthDocGivenDate + 1;
        private const int _passportSeria = _birthDocGivenBy + 1;
        private const int _passportNumber = _passportSeria + 1;
        private const int _passportGivenDate = _passportNumber + 1;
        private const int _passportGivenBy = _passportGivenDate + 1;
        private const int _telephone = _passportGivenBy + 1;
        private const int _registrationType = _telephone + 1;
        private const int _registrationAddressIndex = _registrationType + 1;
        private const int _registrationAddressRegion = _registrationAddressIndex + 1;
        private const int _registrationAddressRaion = _registrationAddressRegion + 1;
        private const int _registrationAddressCity = _registrationAddressRaion + 1;
        private const int _registrationAddressStreet = _registrationAddressCity + 1;
        private const int _registrationAddressHouse = _registrationAddressStreet + 1;
        private const int _registrationAddressBuilding = _registrationAddressHouse + 1;
        private const int _registrationAddressFlat = _registrationAddressBuilding + 1;
        private const int _faktAddressIndex = _registrationAddressFlat + 1;
        private const int _faktAddressRegion = _faktAddressIndex + 1;
        private const int _faktAddressRaion = _faktAddressRegion + 1;
        private const int _faktAddressCity = _faktAddressRaion + 1;
        private const int _faktAddressStreet = _faktAddressCity + 1;
        private const int _faktAddressHouse = _faktAddressStreet + 1;
        private const int _faktAddressBuilding = _faktAddressHouse + 1;
        private const int _faktAddressFlat = _faktAddressBuilding + 1;
        /// <summary>
        /// Father, mother and the two trustees each take four consecutive columns, in the order
        /// family name, name, surname, connection.
        /// </summary>
        private const int _fatherFamily = _faktAddressFlat + 1;
        private const int _fatherName = _fatherFamily + 1;
        private const int _fatherSurname = _fatherName + 1;
        private const int _fatherConnect = _fatherSurname + 1;
        private const int _motherFamily = _fatherConnect + 1;
        private const int _motherName = _motherFamily + 1;
        private const int _motherSurname = _motherName + 1;
        private const int _motherConnect = _motherSurname + 1;
        private const int _trustee1Family = _motherConnect + 1;
        private const int _trustee1Name = _trustee1Family + 1;
        private const int _trustee1Surname = _trustee1Name + 1;
        private const int _trustee1Connect = _trustee1Surname + 1;
        private const int _trustee2Family = _trustee1Connect + 1;
        private const int _trustee2Name = _trustee2Family + 1;
        private const int _trustee2Surname = _trustee2Name + 1;
        private const int _trustee2Connect = _trustee2Surname + 1;
        /// <summary>
        /// These are the last columns. _PartaRecomindation works out to 63, the highest index that
        /// fits in valuesCount.
        /// </summary>
        private const int _recieveDate = _trustee2Connect + 1;
        private const int _studyBeforeFirstClass = _recieveDate + 1;
        private const int _healthGroupType = _studyBeforeFirstClass + 1;
        private const int _diagnose = _healthGroupType + 1;
        private const int _ptLessonGroupType = _diagnose + 1;
        private const int _healthDate = _ptLessonGroupType + 1;
        private const int _healthConflict = _healthDate + 1;
        private const int _healthRecomindation = _healthConflict + 1;
        private const int _PartaRecomindation = _healthRecomindation + 1;

        /// <summary>
        /// Backing store for every property. A slot that Fill never assigns stays null and is
        /// written as an empty cell by ToString.
        /// </summary>
        private readonly string[] values = new string[valuesCount];

        /// <summary>
        /// Used in Fill to turn the Sex and ContactType enum values into display text.
        /// </summary>
        private readonly IDictionaryService dictionaryService;
        /// <summary>
        /// Used in Fill only to get the class name for the student's Id.
        /// </summary>
        private readonly IStudentService studentService;

        /// <summary>
        /// Each property is a plain get/set on its own slot of values. Setting one after
        /// construction changes what ToString produces.
        /// </summary>
        public string NameClass { get { return values[_nameclass]; } set { values[_nameclass] = value; } }
        public string PersonalNumber { get { return values[_personalNumber]; } set { values[_personalNumber] = value; } }
        public string Family { get { return values[_family]; } set { values[_family] = value; } }
        public string Name { get { return values[_name]; } set { values[_name] = value; } }
        public string Surname { get { return values[_surname]; } set { values[_surname] = value; } }
        public string BirthDate { get { return values[_birthDate]; } set { values[_birthDate] = value; } }
        public string Sex { get { return values[_sex]; } set { values[_sex] = value; } }
        public string BirthPlace { get { return values[_birthPlace]; } set { values[_birthPlace] = value; } }
        public string Nationality { get { return values[_nationality]; } set { values[_nationality] = value; } }
        public string SeriaOMS { get { return values[_seriaOms]; } set { values[_seriaOms] = value; } }
        public string NumberOMS { get { return values[_numberOms]; } set { values[_numberOms] = value; } }
        public string MedicalInsuranse { get { return values[_medicalInsurance]; } set { values[_medicalInsurance] = value; } }
        public string BirthDocSeria { get { return values[_birthDocSeria]; } set { values[_birthDocSeria] = value; } }
        public string BirthDocNumber { get { return values[_birthDocNumber]; } set { values[_birthDocNumber] = value; } }
        public string BirthDocGivenDate { get { return values[_birthDocGivenDate]; } set { values[_birthDocGivenDate] = value; } }
        public string BirthDocGivenBy { get { return values[_birthDocGivenBy]; } set { values[_birthDocGivenBy] = value; } }
        public string PassportSeria { get { return values[_passportSeria]; } set { values[_passportSeria] = value; } }
        public string PassportNumber { get { return values[_passportNumber]; } set { values[_passportNumber] = value; } }
        public string PassportGivenDate { get { return values[_passportGivenDate]; } set { values[_passportGivenDate] = value; } }
        public string PassportGivenBy { get { return values[_passportGivenBy]; } set { values[_passportGivenBy] = value; } }
        public string Telephone { get { return values[_telephone]; } set { values[_telephone] = value; } }

        public string RegistrationType { get { return values[_registrationType]; } set { values[_registrationType] = value; } }
        public string RegistrationAddressIndex { get { return values[_registrationAddressIndex]; } set { values[_registrationAddressIndex] = value; } }
        public string RegistrationAddressRegion { get { return values[_registrationAddressRegion]; } set { values[_registrationAddressRegion] = value; } }
        public string RegistrationAddressRaion { get { return values[_registrationAddressRaion]; } set { values[_registrationAddressRaion] = value; } }
        public string RegistrationAddressCity { get { return values[_registrationAddressCity]; } set { values[_registrationAddressCity] = value; } }
        public string RegistrationAddressStreet { get { return values[_registrationAddressStreet]; } set { values[_registrationAddressStreet] = value; } }
        public string RegistrationAddressHouse { get { return values[_registrationAddressHouse]; } set { values[_registrationAddressHouse] = value; } }
        public string RegistrationAddressBuilding { get { return values[_registrationAddressBuilding]; } set { values[_registrationAddressBuilding] = value; } }
        public string RegistrationAddressFlat { get { return values[_registrationAddressFlat]; } set { values[_registrationAddressFlat] = value; } }

        public string FaktAddressIndex { get { return values[_faktAddressIndex]; } set { values[_faktAddressIndex] = value; } }
        public string FaktAddressRegion { get { return values[_faktAddressRegion]; } set { values[_faktAddressRegion] = value; } }
        public string FaktAddressRaion { get { return values[_faktAddressRaion]; } set { values[_faktAddressRaion] = value; } }
        public string FaktAddressCity { get { return values[_faktAddressCity]; } set { values[_faktAddressCity] = value; } }
        public string FaktAddressStreet { get { return values[_faktAddressStreet]; } set { values[_faktAddressStreet] = value; } }
        public string FaktAddressHouse { get { return values[_faktAddressHouse]; } set { values[_faktAddressHouse] = value; } }
        public string FaktAddressBuilding { get { return values[_faktAddressBuilding]; } set { values[_faktAddressBuilding] = value; } }
        public string FaktAddressFlat { get { return values[_faktAddressFlat]; } set { values[_faktAddressFlat] = value; } }

        public string FatherFamily { get { return values[_fatherFamily]; } set { values[_fatherFamily] = value; } }
        public string FatherName { get { return values[_fatherName]; } set { values[_fatherName] = value; } }
        public string FatherSurname { get { return values[_fatherSurname]; } set { values[_fatherSurname] = value; } }
        public string FatherConnect { get { return values[_fatherConnect]; } set { values[_fatherConnect] = value; } }

        public string MotherFamily { get { return values[_motherFamily]; } set { values[_motherFamily] = value; } }
        public string MotherName { get { return values[_motherName]; } set { values[_motherName] = value; } }
        public string MotherSurname { get { return values[_motherSurname]; } set { values[_motherSurname] = value; } }
        public string MotherConnect { get { return values[_motherConnect]; } set { values[_motherConnect] = value; } }

        public string Trustee1Family { get { return values[_trustee1Family]; } set { values[_trustee1Family] = value; } }
        public string Trustee1Name { get { return values[_trustee1Name]; } set { values[_trustee1Name] = value; } }
        public string Trustee1Surname { get { return values[_trustee1Surname]; } set { values[_trustee1Surname] = value; } }
        public string Trustee1Connect { get { return values[_trustee1Connect]; } set { values[_trustee1Connect] = value; } }

        public string Trustee2Family { get { return values[_trustee2Family]; } set { values[_trustee2Family] = value; } }
        public string Trustee2Name { get { return values[_trustee2Name]; } set { values[_trustee2Name] = value; } }
        public string Trustee2Surname { get { return values[_trustee2Surname]; } set { values[_trustee2Surname] = value; } }
        public string Trustee2Connect { get { return values[_trustee2Connect]; } set { values[_trustee2Connect] = value; } }

        public string RecieveDate { get { return values[_recieveDate]; } set { values[_recieveDate] = value; } }
        public string StudyBeforeFirstClass { get { return values[_studyBeforeFirstClass]; } set { values[_studyBeforeFirstClass] = value; } }
        public string HealthGroupType { get { return values[_healthGroupType]; } set { values[_healthGroupType] = value; } }
        public string Diagnose { get { return values[_diagnose]; } set { values[_diagnose] = value; } }
        public string PTLessonGroupType { get { return values[_ptLessonGroupType]; } set { values[_ptLessonGroupType] = value; } }
        public string HealthDate { get { return values[_healthDate]; } set { values[_healthDate] = value; } }
        public string HealthConflict { get { return values[_healthConflict]; } set { values[_healthConflict] = value; } }
        public string HealthRecomindation { get { return values[_healthRecomindation]; } set { values[_healthRecomindation] = value; } }
        public string PartaRecomindation { get { return values[_PartaRecomindation]; } set { values[_PartaRecomindation] = value; } }

        /// <summary>
        /// The services are stored before Fill runs because Fill calls them. The whole row is built
        /// here, and no other method populates it.
        /// </summary>
        public ChronoStudent(Student student, IDictionaryService dictionaryService, IStudentService studentService)
        {
            this.dictionaryService = dictionaryService;
            this.studentService = studentService;
            values.Initialize();
            Fill(student);
        }

        /// <summary>
        /// Copies student data into the columns. Sections whose source is missing are skipped, and
        /// their columns keep their previous value, normally null. The method reads student.Person,
        /// its Fio, PhysicalData, Contacts, Parents and Documents without null checks.
        /// </summary>
        private void Fill(Student student)
        {
            var person = student.Person;

            // Dates use the dd.MM.yyyy form from DateTimeToString, so 5 March 2010 becomes
            // "05.03.2010".
            BirthDate = DateTimeToString(person.BirthDate);
            BirthPlace = person.BirthPlace;
            Family = person.Fio.Family;
            Name = person.Fio.Name;
            Surname = person.Fio.Surname;
            // A missing Sex gives an empty cell. Otherwise the value indexes the dictionary from
            // GetEnum and the short text is used.
            Sex = person.Sex == null
                      ? ""
                      : dictionaryService.GetEnum<Sex, SexEx>()[person.Sex.Value].ShortText;

            // The class name comes from the student service by student Id, not from the student
            // object itself.
            NameClass = studentService.GetSchoolClassName(student.Id);

            Diagnose = "";

            // Only the last entry of PhysicalData is exported. With an empty list, or a null last
            // entry, the health columns are left unassigned.
            int physDataCount = student.PhysicalData.Count;
            if (physDataCount > 0)
            {
                PhysicalData pd = student.PhysicalData[physDataCount - 1];
                if (pd != null)
                {
                    // HealthConflict and HealthRecomindation are always set to empty here. The
                    // date and group columns come from the entry, and a missing group gives an
                    // empty cell.
                    HealthConflict = "";
                    HealthDate = DateTimeToString(pd.InspectionDate);
                    HealthGroupType = pd.HealthGroup != null ? pd.HealthGroup.Text : "";
                    HealthRecomindation = "";
                    PTLessonGroupType = pd.PTLessonGroup != null ? pd.PTLessonGroup.Text : "";
                   
                }
            }

            // These columns have no source in the student object and are set to empty strings
            // directly.
            Nationality = "";
            RecieveDate = "";
            RegistrationType = "";
            StudyBeforeFirstClass = "";
            PartaRecomindation = "";

            // Collects every Mobile or Home contact into one Telephone cell. Contacts of any other
            // type are ignored.
            String resultContact = String.Empty;
            EnumDict<ContactType, ContactTypeEx> contactType = dictionaryService.GetEnum<ContactType, ContactTypeEx>();
            foreach (var contact in student.Contacts)
            {
                if (contact.ContactType == ContactType.Mobile || contact.ContactType == ContactType.Home)
                {
                    // The first match uses "{1}({2})", which leaves out the still-empty
                    // accumulator. Later matches add ", " and the next entry. For example, a
                    // mobile contact "111" whose type text is "Mob", followed by a home contact
                    // "222" with text "Home", gives "111(Mob), 222(Home)".
                    resultContact =
                        String.Format(resultContact.Length == 0 ? "{1}({2})" : "{0}, {1}({2})", resultContact, contact.ContactResource,
                                      contactType[contact.ContactType].Text);

                }
            }

            // If no Mobile or Home contact exists, Telephone is the empty string rather than null.
            Telephone = resultContact;

            // Without insurance, the company, number and series columns stay unassigned.
            MedicalInsurance medicalInsurance = student.MedicalInsurance;
            if (medicalInsurance != null)
            {
                MedicalInsuranse = medicalInsurance.Company;
                NumberOMS = medicalInsurance.Number;
                SeriaOMS = medicalInsurance.Seria;
            }

            // The parent is looked up with ContainsKey before indexing, so a student without a
            // Father entry skips this block instead of throwing KeyNotFoundException.
            Parent father = student.Parents.ContainsKey(ParentType.Father) ? student.Parents[ParentType.Father] : null;
            if (father != null)
            {
                // Connection columns are always exported empty. Only the three name parts come
                // from the parent's Fio.
                FatherFamily = father.Person.Fio.Family;
                FatherName = father.Person.Fio.Name;
                FatherSurname = father.Person.Fio.Surname;
                FatherConnect = "";
            }

            // Same lookup and copying as for the father, keyed by ParentType.Mother.
            Parent mother = student.Parents.ContainsKey(ParentType.Mother) ? student.Parents[ParentType.Mother] : null;
            if (mother != null)
            {
                MotherFamily = mother.Person.Fio.Family;
                MotherName = mother.Person.Fio.Name;
                MotherSurname = mother.Person.Fio.Surname;
                MotherConnect = "";
            }
            
            // The ParentType.Representtive entry, if present, fills the first trustee's columns.
            Parent representative = student.Parents.ContainsKey(ParentType.Representtive)
                               ? student.Parents[ParentType.Representtive] : null;
            if (representative != null)
            {
                Trustee1Family = representative.Person.Fio.Family;
                Trustee1Name = representative.Person.Fio.Name;
                Trustee1Surname = representative.Person.Fio.Surname;
                Trustee1Connect = "";
            }

            // The identity document, when present, supplies the four passport columns.
            StudentDocument passport =
                student.Documents.ContainsKey(DocumentType.IdentityDocument)
                    ? student.Documents[DocumentType.IdentityDocument]
                    : null;
            if (passport != null)
            {
                PassportGivenBy = passport.GivenBy;
                // GivenDate goes through DateTimeToString, so it becomes dd.MM.yyyy, or an empty
                // cell if it has no value.
                PassportGivenDate = DateTimeToString(passport.GivenDate);
                PassportNumber = passport.Number;
                PassportSeria = passport.Seria;
            }

            // The birth certificate fills the four birth-document columns in the same way as the
            // passport above.
            StudentDocument certificate =
                student.Documents.ContainsKey(DocumentType.BirthCertificate)
                    ? student.Documents[DocumentType.BirthCertificate]
                    : null;
            if (certificate != null)
            {
                BirthDocGivenBy = certificate.GivenBy;
                BirthDocGivenDate = DateTimeToString(certificate.GivenDate);
                BirthDocNumber = certificate.Number;
                BirthDocSeria = certificate.Seria;
            }

            // Both addresses are read before either is copied. The live address feeds the Fakt
            // columns and the registration address feeds the Registration columns, and each block
            // is skipped when its address is null.
            Address live = student.LiveAddress;
            Address reg = student.RegAddress;
            if (live != null)
            {
                // Settlement is written to the City column and District to the Raion column. The
                // other parts map by matching names.
                FaktAddressCity = live.Settlement;
                FaktAddressBuilding = live.Building;
                FaktAddressHouse = live.House;
                FaktAddressIndex = live.PostIndex;
                FaktAddressRaion = live.District;
                FaktAddressRegion = live.Region;
                FaktAddressFlat = live.Flat;
                FaktAddressStreet = live.Street;
            }

            if (reg != null)
            {
                // The registration address uses the same field mapping as the live address.
                RegistrationAddressCity = reg.Settlement;
                RegistrationAddressBuilding = reg.Building;
                RegistrationAddressHouse = reg.House;
                RegistrationAddressIndex = reg.PostIndex;
                RegistrationAddressRaion = reg.District;
                RegistrationAddressRegion = reg.Region;
                RegistrationAddressFlat = reg.Flat;
                RegistrationAddressStreet = reg.Street;
            }
        }

        /// <summary>
        /// Emits all 64 slots in index order, each followed by a tab. The result therefore starts
        /// with a tab for the unused slot 0 and also ends with a tab. Null slots become empty
        /// cells, and no tab or newline inside a value is escaped.
        /// </summary>
        public override string ToString()
        {
            var stringbuilder = new StringBuilder();
            foreach (string value in values)
            {
                // With a null value AppendFormat writes nothing for {0}, so only the tab is added.
                stringbuilder.AppendFormat("{0}\t", value);
            }
            return stringbuilder.ToString();
        }

        /// <summary>
        /// Fixed day.month.year pattern with four-digit years, for example 31 December 2009 as
        /// "31.12.2009". Dots in a custom format string are literal characters.
        /// </summary>
        private static string DateTimeToString(DateTime dateTime)
        {
            return dateTime.ToString("dd.MM.yyyy");
        }

        /// <summary>
        /// Overload for nullable dates. A missing value gives an empty string, and a present value
        /// is formatted like any other date.
        /// </summary>
        private static string DateTimeToString(DateTime? dateTime)
        {
            if (!dateTime.HasValue)
                return "";
            return DateTimeToString(dateTime.Value);
        }
    }
}
