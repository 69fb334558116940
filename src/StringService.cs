/*
 * Turns domain objects into single-line display text through one entry point, ToString. It returns
 * an empty string for null, unwraps NHibernate proxies to their entity type, and looks enums up in
 * the injected dictionary service by numeric value. It formats order subclasses through their
 * OrderInfo and sends listed types to a per-type formatter from a lazily built map; anything else
 * falls back to object.ToString. Most formatters call ToString again for nested members, so nested
 * enums, dates, periods and addresses follow the same rules. DictionaryService must be set before
 * any enum or OrderInfo value is formatted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.QueryDesigner;
using Contracts.Services;
using DB;
using DB.Objects;
using DB.Objects.Orders;
using DB.Services.Interfaces;
using System.Text;
using NHibernate.Proxy;
using Contracts.Utils;
namespace Server.Services
{
    /// <summary>
    /// Holds the formatter map per instance; the only other state is the injected dictionary
    /// service.
    /// </summary>
    public class StringService : IStringService
    {
        #region IStringService Members
        /// <summary>
        /// Setter-only injection point. Enum and OrderInfo formatting dereference it, so it must be
        /// assigned before either kind of value reaches ToString.
        /// </summary>
        public IDictionaryService DictionaryService { private get; set; }

        /// <summary>
        /// The map lookup matches the exact type only, so a subclass of a listed type is not
        /// covered unless it has its own key, as the three server subclasses do. This method does
        /// not unwrap proxies or check for BaseOrder; ToString does both before calling it.
        /// </summary>
        public bool CanToString(Type type)
        {
            return type != null && (type.IsEnum || TypeToFunc.ContainsKey(type));
        }

        /// <summary>
        /// Dispatch order matters: null, proxy unwrap, enum, order subclass, map, then fallback. A
        /// type that is both listed and derived from BaseOrder is rendered through its OrderInfo.
        /// </summary>
        public string ToString(object obj)
        {
            if (obj == null)
            {
                return String.Empty;
            }

            // Uses the runtime type rather than a declared type, so the formatter is chosen by
            // what the object actually is.
            Type type = obj.GetType();

            // An NHibernate proxy class derives from the mapped entity, so one step up to BaseType
            // gives the entity type the map is keyed on. Without this step, lazily loaded entities
            // would miss the map and fall through to object.ToString.
            if (obj is INHibernateProxy)
            {
                type = type.BaseType;
            }

            if (type.IsEnum)
            {
                // The untyped list holds items with a numeric Value and a display Text. The enum
                // is widened to UInt64 before comparison, so a member whose underlying value is 3
                // matches the item whose Value is 3.
                var list = DictionaryService.GetUntyped(type);
                var enumDict = list.FirstOrDefault(t => t.Value == Convert.ToUInt64(obj));
                // The matching item is required to exist; the assertion runs before Text is read.
                KAssert.IsNotNull(enumDict);
                return enumDict.Text;
            }

            // IsSubclassOf excludes BaseOrder itself and matches any derived order, so order types
            // need no map entries. The order is shown as its OrderInfo, for example order type
            // text, number and date.
            if (type.IsSubclassOf(typeof(BaseOrder)))
            {
                return ToString(((BaseOrder)obj).OrderInfo);
            }
            // Unlisted types use their own ToString, so the text comes from that type's override
            // or from the type name.
            if (!CanToString(type))
            {
                return obj.ToString();
            }

            // By now the type is known to be a key, either the exact runtime type or the base of a
            // proxy.
            return TypeToFunc[type](obj);
        }
        #endregion

        /// <summary>
        /// Backing field for the map. It is null until the first TypeToFunc access and is then
        /// reused for the life of this instance.
        /// </summary>
        private Dictionary<Type, Func<object, string>> type2func;
        /// <summary>
        /// Builds the map on first use. Each value receives the boxed object, casts it to the key
        /// type and returns its text. Several instance formatters call ToString again and so depend
        /// on this same map.
        /// </summary>
        private Dictionary<Type, Func<object, string>> TypeToFunc
        {
            get
            {
                if (type2func == null)
                {
                    // One entry per exact type. ApplicationServer and its three subclasses share a
                    // formatter because subclasses do not match the base key. Address maps to the
                    // person-address form that includes the flat.
                    type2func = new Dictionary<Type, Func<object, string>>
                    {
                         { typeof(bool), o => ((bool)o) ? "да" : "нет" } ,
                         { typeof(Period), PeriodToString }, 
                         { typeof(Person), PersonToString },
                         { typeof(DateTime?), NullableDateTimeToString },
                         { typeof(DateTime), DateTimeToString },
                         { typeof(Address), ToPersonAddressString }, 
                         { typeof(Parent), ParentToString },
                         { typeof(StudentDocument), StudentDocumentToString }, 
                         { typeof(WorkerDocument), WorkerDocumentToString },
                         { typeof(WorkerAward), WorkerAwardToString }, 
                         { typeof(User), UserToString }, 
                         { typeof(StudentInClassGroup), StudentInClassGroupToString }, 
                         { typeof(OuProperty), OuPropertyToString },
                         { typeof(MuoProperty), MuoPropertyToString }, 
                         { typeof(WorkerContact), WorkerContactToString },
                         { typeof(Stazh), StazhToString }, 
                         { typeof(Stavka), StavkaToString }, 
                         { typeof(PostGraduateDocument), PostGraduateDocumentToString }, 
                         { typeof(ApplicationServer), ApplicationServerToString },
                         { typeof(SchoolAppServer), ApplicationServerToString },
                         { typeof(RegionAppServer), ApplicationServerToString },
                         { typeof(CentralAppServer), ApplicationServerToString }, 
                         { typeof(Retraining), RetrainingToString },
                         { typeof(OuPassport), OuPassportToString }, 
                         { typeof(MuoPassport), MuoPassportToString }, 
                         { typeof(Ukp), UkpToString }, 
                         { typeof(QualificationUpgrade), QualificationUpgradeToString }, 
                         { typeof(OuControlForm), OuControlFormToString }, 
                         { typeof(MedicalInsurance), MedicalInsuranceToString }, 
                         { typeof(EducationDocument), EducationDocumentToString }, 
                         { typeof(SchoolClass), SchoolClassToString }, 
                         { typeof(OuDocument), OuDocumentToString }, 
                         { typeof(Orphan), OrphanToString }, 
                         { typeof(Job), JobToString }, 
                         { typeof(StudentMark), StudentMarkToString }, 
                         { typeof(StudentInClass), StudentInClassToString }, 
                         { typeof(SchoolPreparationRepair), SchoolPreparationRepairToString }, 
                         { typeof(Worker), WorkerToString }, 
                         { typeof(Subject), SubjectToString }, 
                         { typeof(StazhRecord), StazhRecordToString },
                         { typeof(SocialPrivilege), SocialPrivilegeToString }, 
                         { typeof(Ou), OuToString }, 
                         { typeof(MilitaryRegistration), MilitaryRegistrationToString }, 
                         { typeof(GroupInFederalPlan), GroupInFederalPlanToString }, 
                         { typeof(Deviation), DeviationToString }, 
                         { typeof(Award), AwardToString }, 
                         { typeof(AreaInFederalPlan), AreaInFederalPlanToString }, 
                         { typeof(Test), TestToString }, 
                         { typeof(StudyYear), StudyYearToString }, 
                         { typeof(OutClassActivity), OutClassActivityToString }, 
                         { typeof(Lesson), LessonToString }, 
                         { typeof(FederalStudyPlan), FederalStudyPlanToString }, 
                         { typeof(FamilyMember), FamilyMemberToString }, 
                         { typeof(ClassTypeInFederalPlan), ClassTypeInFederalPlanToString },
                         { typeof(Attestation), AttestationToString }, 
                         { typeof(CabinetSecurity), CabinetSecurityToString },
                         { typeof(WorkerBonus), WorkerBonusToString }, 
                         { typeof(Vacancy), VacancyToString }, 
                         { typeof(SubjectHours), SubjectHoursToString }, 
                         { typeof(SchoolPreparation), SchoolPreparationToString },
                         { typeof(EgeSubject), EgeSubjectToString }, 
                         { typeof(PhysicalData), PhysicalDataToString }, 
                         { typeof(Achievement), AchievementToString }, 
                         { typeof(StudentInOu),StudentInOuToString }, 
                         { typeof(StudentContact), StudentContactToString },
                         { typeof(LessonsInGroup), LessonsInGroupToString }, 
                         { typeof(ClassComplect), ClassComplectToString }, 
                         { typeof(PartTimeStudying), PartTimeStudyingToString }, 
                         { typeof(AfterSchool), AfterSchoolToString }, 
                         { typeof(TestParticipant), TestParticipantToString }, 
                         { typeof(Vacation), VacationToString }, 
                         { typeof(Family), FamilyToString }, 
                         { typeof(StudentGroup), StudentGroupToString },
                         { typeof(Student), StudentToString },
                         { typeof(OrganizationInOu), OrganizationInOuToString }, 
                         { typeof(ForeignLanguage), ForeignLanguageToString }, 
                         { typeof(StudyPlanForClass), StudyPlanForClassToString }, 
                         { typeof(StudyPlan), StudyPlanToString }, 
                         { typeof(ReasonToPlaceType), ReasonToPlaceTypeToString }, 
                         { typeof(Occupation), OccupationToString }, 
                         { typeof(MarkType), MarkTypeToString }, 
                         { typeof(FilialInfo), FilialInfoToString }, 
                         { typeof(OrderInfo), OrderInfoToString }, 
                         { typeof(EgeStatistic), EgeStatisticToString }, 
                         { typeof(OuStatus), OuStatusToString }, 
                    };
                }
                return type2func;
            }
        }

        /// <summary>
        /// Short date of the change, then the status through composite formatting, not through the
        /// dictionary lookup.
        /// </summary>
        private static string OuStatusToString(object arg)
        {
            var status = (OuStatus)arg;
            return String.Format("{0}, {1}", status.ChangeDate.ToShortDateString(), status.Status);
        }
        /// <summary>
        /// Both parts go through ToString, so ParentType gets its dictionary text if it is an enum,
        /// and Person is rendered by PersonToString as its long name.
        /// </summary>
        private string ParentToString(object parent)
        {
            var parentObj = (Parent) parent;
            return String.Format("{0}: {1}", ToString(parentObj.ParentType), ToString(parentObj.Person));
        }
        /// <summary>
        /// A single-placeholder format, so a null LongFio gives an empty string.
        /// </summary>
        private static string PersonToString(object person)
        {
            var personObj = (Person)person;
            return String.Format("{0}", personObj.LongFio);
        }
        /// <summary>
        /// Document type, series, number, issuer and issue date in a fixed layout. The type and the
        /// date go through ToString, so a null date leaves the slot after the issue-date label
        /// empty.
        /// </summary>
        private string StudentDocumentToString(object studentDocument)
        {
            var document = (StudentDocument)studentDocument;
            return String.Format("{0}: серия {1} № {2} выдан: {3} дата выдачи {4}", ToString(document.DocType), document.Seria, document.Number, document.GivenBy, ToString(document.GivenDate));
        }
        /// <summary>
        /// Uses the same layout as the student document, so both kinds of document read alike.
        /// </summary>
        private string WorkerDocumentToString(object workerDocument)
        {
            var document = (WorkerDocument)workerDocument;
            return String.Format("{0}: серия {1} № {2} выдан: {3} дата выдачи {4}", ToString(document.DocType), document.Seria, document.Number, document.GivenBy, ToString(document.GivenDate));
        }
        /// <summary>
        /// Award type and award date, both resolved through ToString and separated by a comma.
        /// </summary>
        private string WorkerAwardToString(object workerAward)
        {
            var award = (WorkerAward) workerAward;
            return String.Format("{0}, {1}", ToString(award.AwardType), ToString(award.AwardDate));
        }
        /// <summary>
        /// Reads ApplicationServer.Name directly, so the user must have an ApplicationServer. The
        /// user name is wrapped in single quotes between the server name and the description.
        /// </summary>
        private static string UserToString(object user)
        {
            var userObj = (User)user;
            return String.Format("{0} '{1}' - {2}", userObj.ApplicationServer.Name, userObj.Name, userObj.Description);
        }
        /// <summary>
        /// Walks StudentInClass, then Student, then Person for the long name, and takes the group's
        /// Text. Every link in that chain has to be non-null.
        /// </summary>
        private static string StudentInClassGroupToString(object studentInClassGroup)
        {
            var st = (StudentInClassGroup)studentInClassGroup;
            return String.Format("ученик {0} в группе {1}", st.StudentInClass.Student.Person.LongFio, st.Group.Text);
        }
        /// <summary>
        /// Property type through ToString, then the raw data value, separated by a space.
        /// </summary>
        private string OuPropertyToString(object ouProperty)
        {
            var ou = (OuProperty)ouProperty;
            return String.Format("{0} {1}", ToString(ou.OuPropertyType), ou.OuData);
        }
        /// <summary>
        /// Uses the same shape as the OU property formatter, but reads the Data field.
        /// </summary>
        private string MuoPropertyToString(object muoProperty)
        {
            var muo = (MuoProperty)muoProperty;
            return String.Format("{0} {1}", ToString(muo.MuoPropertyType), muo.Data);
        }
        /// <summary>
        /// Layout is type (location): resource (description), with type and location resolved
        /// through ToString.
        /// </summary>
        private string WorkerContactToString(object workerContact)
        {
            var contact = (WorkerContact)workerContact;
            return String.Format("{0} ({1}): {2} ({3})", ToString(contact.ContactType), ToString(contact.ContactLocation), contact.ContactResource, contact.Description);
        }
        /// <summary>
        /// Calls the StazhRecord formatter directly instead of going through ToString, so
        /// TotalStazh is cast straight to StazhRecord.
        /// </summary>
        private static string StazhToString(object stazh)
        {
            var stazhObj = (Stazh)stazh;
            return String.Format("Общий стаж {0}", StazhRecordToString(stazhObj.TotalStazh));
        }
        /// <summary>
        /// Reads Worker.Person directly, so both must be set. The percentage uses F1, which gives
        /// one decimal place: 0.5 prints as 0.5 and 1 as 1.0, with the current culture's separator.
        /// Period is inserted through its own ToString rather than PeriodToString.
        /// </summary>
        private string StavkaToString(object stavka)
        {
            var stavkaObj = (Stavka)stavka;
            return String.Format("{0},{1}, {2} ставки {3}", stavkaObj.Worker.Person.ShortFio, ToString(stavkaObj.Job), stavkaObj.StavkaPercent.ToString("F1"), stavkaObj.Period);
        }
        private string PostGraduateDocumentToString(object postGraduateDocument)
        {
            var post = (PostGraduateDocument)postGraduateDocument;
            return String.Format("{0} {1}", ToString(post.EducationDocumentType), post.Institution);
        }
        /// <summary>
        /// Code and name joined by a slash. It is shared by the base server type and all three
        /// subclasses.
        /// </summary>
        private static string ApplicationServerToString(object applicationServer)
        {
            var appServ = (ApplicationServer)applicationServer;
            return String.Format("{0}/{1}", appServ.Code, appServ.Name);
        }
        /// <summary>
        /// Only the specialization is shown; the other retraining fields are not used.
        /// </summary>
        private static string RetrainingToString(object retraining)
        {
            var retr = (Retraining)retraining;
            return retr.Specialization;
        }
        /// <summary>
        /// Address goes through ToString, which the map sends to ToPersonAddressString, flat
        /// included. Phone and e-mail follow, separated by spaces.
        /// </summary>
        private string OuPassportToString(object ouPassport)
        {
            var ou = (OuPassport)ouPassport;
            return String.Format("{0} {1} {2}", ToString(ou.Address), ou.Phone, ou.EMail);
        }
        private static string MuoPassportToString(object muoPassport)
        {
            var muoPassportObj = (MuoPassport)muoPassport;
            return String.Format("{0}", muoPassportObj.MuoName);
        }
        /// <summary>
        /// The OU is resolved through ToString, which gives its OuName, and the UKP name follows
        /// it.
        /// </summary>
        private string UkpToString(object ukp)
        {
            var ukpObj = (Ukp)ukp;
            return String.Format("{0}, {1}", ToString(ukpObj.Ou), ukpObj.Name);
        }
        /// <summary>
        /// All three fields are inserted through composite formatting, not through this service, so
        /// Period here uses its own ToString.
        /// </summary>
        private static string QualificationUpgradeToString(object qualificationUpgrade)
        {
            var qu = (QualificationUpgrade)qualificationUpgrade;
            return String.Format("{0}, {1} - {2}", qu.Document, qu.Institution, qu.Period);
        }
        /// <summary>
        /// The foundation date goes through ToString; Boss is inserted through its own ToString.
        /// </summary>
        private string OuControlFormToString(object ouControlForm)
        {
            var oucf = (OuControlForm)ouControlForm;
            return String.Format("{0} {1}", ToString(oucf.FoundationDate), oucf.Boss);
        }
        /// <summary>
        /// The format places Company first even though it is argument 2, giving Company: Seria
        /// Number. The issue and expiry parts are appended only when their values are not null, so
        /// a record with neither ends after the number.
        /// </summary>
        private static string MedicalInsuranceToString(object medicalInsurance)
        {
            var med = (MedicalInsurance)medicalInsurance;
            var str = new StringBuilder();
            str.AppendFormat("{2}: {0} {1}", med.Seria, med.Number, med.Company);
            if(med.DateOfIssue!=null)
            {
                str.AppendFormat(" выдан {0}", med.DateOfIssue);
            }
            if (med.ExpiryDate != null)
            {
                str.AppendFormat(" действителен до {0}", med.ExpiryDate);
            }
            return str.ToString();
        }

        /// <summary>
        /// Qualification, place of study and graduation year, separated by commas.
        /// </summary>
        private static string EducationDocumentToString(object educationDocument)
        {
            var educ = (EducationDocument)educationDocument;
            return String.Format("{0}, {1}, {2}", educ.Qualification, educ.StudiedIn, educ.GraduateYear);
        }
        /// <summary>
        /// Uses the class's own Text, such as its display name.
        /// </summary>
        private static string SchoolClassToString(object schoolClass)
        {
            var cls = (SchoolClass)schoolClass;
            return cls.Text;
        }
        /// <summary>
        /// Begin and end dates are joined by a hyphen, followed by the document type, series and
        /// number. All dates and the type go through ToString.
        /// </summary>
        private string OuDocumentToString(object ouDocument)
        {
            var dc = (OuDocument)ouDocument;
            return String.Format("{0}-{1} {2} {3} {4}", ToString(dc.BeginDate), ToString(dc.EndDate), ToString(dc.DocumentType), dc.Seria, dc.Number);
        }
        /// <summary>
        /// Home is cast to BaseDtoDictionaryItem to read its Text, so Home must be a dictionary
        /// item of that type or the cast throws.
        /// </summary>
        private static string OrphanToString(object orphan)
        {
            var o = (Orphan)orphan;
            return ((BaseDtoDictionaryItem)o.Home).Text;
        }
        /// <summary>
        /// Only the position name is shown.
        /// </summary>
        private static string JobToString(object job)
        {
            var j = (Job)job;
            return j.PositionName;
        }
        /// <summary>
        /// The mark, then three absence counts separated by slashes in a fixed order: with reason,
        /// without reason, sickness.
        /// </summary>
        private static string StudentMarkToString(object studentMark)
        {
            var mark = (StudentMark)studentMark;
            return String.Format("{0}, пропусков {1}/{2}/{3}", mark.Mark, mark.AbsenceWithReason, mark.AbsenceWithoutReason, mark.AbsenceSickness);
        }
        /// <summary>
        /// A student-in-class record is shown only as its period, through PeriodToString.
        /// </summary>
        private string StudentInClassToString(object studentInClass)
        {
            var stClass = (StudentInClass)studentInClass;
            return ToString(stClass.Period);
        }
        /// <summary>
        /// Period, preparation name and preparation type; the period and the type go through
        /// ToString.
        /// </summary>
        private string SchoolPreparationRepairToString(object schoolPreparationRepair)
        {
            var rep = (SchoolPreparationRepair)schoolPreparationRepair;
            return String.Format("{0} {1} {2}", ToString(rep.Period), rep.SchoolPreparationName, ToString(rep.SchoolPreparationType));
        }
        /// <summary>
        /// Person resolves to its long name through ToString. PrimaryOccupation is inserted through
        /// its own ToString, not through the Occupation entry in the map.
        /// </summary>
        private string WorkerToString(object worker)
        {
            var w = (Worker)worker;
            return String.Format("{0}, {1}", ToString(w.Person), w.PrimaryOccupation);
        }
        /// <summary>
        /// The escaped backslash prints one backslash between the group subject and the subject
        /// text, for example Group\Subject.
        /// </summary>
        private string SubjectToString(object subject)
        {
            var sub = (Subject)subject;
            return String.Format("{0}\\{1}", ToString(sub.GroupSubject), sub.Text);
        }
        /// <summary>
        /// An empty record prints a fixed placeholder phrase. Otherwise the output is the record
        /// date, a hyphen, then years, months and days separated by commas.
        /// </summary>
        private static string StazhRecordToString(object stazhRecord)
        {
            var rec = (StazhRecord)stazhRecord;
            return rec.IsEmpty ? "не задан" : String.Format("{0} - {1}, {2}, {3}", rec.RecordDate, rec.Years, rec.Months, rec.Days);
        }
        /// <summary>
        /// Shows only the privilege name.
        /// </summary>
        private static string SocialPrivilegeToString(object socialPrivilege)
        {
            var privilege = (SocialPrivilege) socialPrivilege;
            return privilege.Name;
        }
        /// <summary>
        /// Shows only OuName. Ukp and StudyPlan reach it through ToString.
        /// </summary>
        private static string OuToString(object ou)
        {
            var o = (Ou)ou;
            return o.OuName;
        }
        /// <summary>
        /// Military office, health category and rank, all inserted through composite formatting.
        /// </summary>
        private static string MilitaryRegistrationToString(object militaryRegistration)
        {
            var milReg = (MilitaryRegistration)militaryRegistration;
            return String.Format("{0}, {1}, {2}", milReg.Voenkomat, milReg.HealthCategory, milReg.Rank);
        }
        /// <summary>
        /// Area and group subject, each resolved through ToString, so the area expands further into
        /// its subject area and class.
        /// </summary>
        private string GroupInFederalPlanToString(object groupInFederalPlan)
        {
            var gr = (GroupInFederalPlan)groupInFederalPlan;
            return String.Format("{0}, {1}", ToString(gr.AreaInFederalPlan), ToString(gr.GroupSubject));
        }
        /// <summary>
        /// Four space-separated parts, each through ToString. A null part becomes an empty string,
        /// which leaves the spaces around it in place.
        /// </summary>
        private string DeviationToString(object deviation)
        {
            var dev = (Deviation)deviation;
            return String.Format("{0} {1} {2} {3}", ToString(dev.Health), ToString(dev.Invalid), ToString(dev.Behavior), ToString(dev.Development));
        }
        private string AwardToString(object award)
        {
            var awardObj = (Award)award;
            return String.Format("{0}, {1}", awardObj.Name, ToString(awardObj.AwardDate));
        }
        /// <summary>
        /// Subject area and class in the federal plan, both resolved through ToString.
        /// </summary>
        private string AreaInFederalPlanToString(object areaInFederalPlan)
        {
            var area = (AreaInFederalPlan)areaInFederalPlan;
            return String.Format("{0}, {1}", ToString(area.SubjectArea), ToString(area.ClassInFederalPlan));
        }
        /// <summary>
        /// Short text, then the participant type through ToString.
        /// </summary>
        private string TestToString(object test)
        {
            var t = (Test)test;
            return String.Format("{0} {1}", t.ShortText, ToString(t.ParticipantsType));
        }
        /// <summary>
        /// Shows a span of two consecutive years: a YearNumber of N prints as N/N+1.
        /// </summary>
        private static string StudyYearToString(object studyYear)
        {
            var year = (StudyYear)studyYear;
            return String.Format("{0}/{1}", year.YearNumber, year.YearNumber + 1);
        }

        private string OutClassActivityToString(object outClassActivity)
        {
            var activity = (OutClassActivity)outClassActivity;
            return String.Format("{0}, {1}", ToString(activity.Activity), ToString(activity.ActivityDate));
        }
        /// <summary>
        /// Lesson type and subject; the subject expands through SubjectToString into group\subject.
        /// </summary>
        private string LessonToString(object lesson)
        {
            var l = (Lesson)lesson;
            return String.Format("{0} {1}", ToString(l.LessonType), ToString(l.Subject));
        }
        private static string FederalStudyPlanToString(object federalStudyPlan)
        {
            var plan = (FederalStudyPlan)federalStudyPlan;
            return plan.Text;
        }
        /// <summary>
        /// Reads Fio.ShortFio directly, so Fio must be set. Birth year and member type come before
        /// the name.
        /// </summary>
        private string FamilyMemberToString(object familyMember)
        {
            var m = (FamilyMember)familyMember;
            return String.Format("{0} {1} {2}", m.BirthYear, ToString(m.FamilyMemberType), m.Fio.ShortFio);
        }
        /// <summary>
        /// Federal plan and class type, both resolved through ToString.
        /// </summary>
        private string ClassTypeInFederalPlanToString(object classTypeInFederalPlan)
        {
            var type = (ClassTypeInFederalPlan) classTypeInFederalPlan;
            return String.Format("{0}, {1}", ToString(type.FederalPlan), ToString(type.ClassType));
        }
        /// <summary>
        /// Attestation date and rating, both through ToString, inside a fixed sentence frame that
        /// ends with a period.
        /// </summary>
        private string AttestationToString(object attestation)
        {
            var a = (Attestation) attestation;
            return String.Format("{0} на {1} разряд.",ToString(a.AttestationDate), ToString(a.Rating));
        }
        /// <summary>
        /// Total cabinet count, then special cabinet count, separated by a slash.
        /// </summary>
        private static string CabinetSecurityToString(object cabinetSecurity)
        {
            var c = (CabinetSecurity)cabinetSecurity;
            return String.Format("{0}/{1}", c.CabinetQuantity, c.SpecCabinetQuantity);
        }
        /// <summary>
        /// Bonus type through ToString, then the motivation text.
        /// </summary>
        private string WorkerBonusToString(object workerBonus)
        {
            var b = (WorkerBonus)workerBonus;
            return String.Format("{0} {1}", ToString(b.BonusType), b.Motivation);
        }
        /// <summary>
        /// Subject vacancy through ToString, then base hours and additional hours, each with its
        /// own label.
        /// </summary>
        private string VacancyToString(object vacancy)
        {
            var v = (Vacancy)vacancy;
            return String.Format("{0}, основных часов {1}, доп. часов {2}", ToString(v.SubjectVacancy), v.BaseHours, v.AdvHours);
        }
        /// <summary>
        /// Group subject through ToString, then federal, regional and OU hours separated by
        /// slashes, in that order.
        /// </summary>
        private string SubjectHoursToString(object subjectHours)
        {
            var h = (SubjectHours) subjectHours;
            return String.Format("{0}, {1}/{2}/{3}", ToString(h.GroupSubject), h.HoursFederal, h.HoursRegional, h.HoursOu);
        }
        /// <summary>
        /// Study year through ToString, which gives N/N+1, followed by the record date.
        /// </summary>
        private string SchoolPreparationToString(object schoolPreparation)
        {
            var p = (SchoolPreparation)schoolPreparation;
            return String.Format("{0} {1}",ToString(p.StudyYear), ToString(p.DateRecord));
        }
        /// <summary>
        /// Year and subject through ToString, then the free text.
        /// </summary>
        private string EgeSubjectToString(object egeSubject)
        {
            var ege = (EgeSubject) egeSubject;
            return String.Format("{0} {1} {2}", ToString(ege.Year), ToString(ege.Subject), ege.Text);
        }
        /// <summary>
        /// Height and weight with fixed labels; values are printed through their own ToString
        /// without units.
        /// </summary>
        private static string PhysicalDataToString(object physicalData)
        {
            var p = (PhysicalData)physicalData;
            return String.Format("рост {0}, вес {1}", p.Height, p.Weight);
        }
        /// <summary>
        /// Action, result and date, each through ToString and separated by commas.
        /// </summary>
        private string AchievementToString(object achievement)
        {
            var a = (Achievement)achievement;
            return String.Format("{0}, {1}, {2}", ToString(a.Action), ToString(a.Result), ToString(a.ActionDate));
        }
        /// <summary>
        /// Shown only as its period, in the same way as the student-in-class record.
        /// </summary>
        private string StudentInOuToString(object studentInOu)
        {
            var st = (StudentInOu) studentInOu;
            return ToString(st.Period);
        }
        /// <summary>
        /// Uses the same layout as the worker contact: type (location): resource (description).
        /// </summary>
        private string StudentContactToString(object studentContact)
        {
            var s = (StudentContact) studentContact;
            return String.Format("{0} ({1}): {2} ({3})", ToString(s.ContactType), ToString(s.ContactLocation), s.ContactResource, s.Description);
        }
        /// <summary>
        /// Lesson and group are both resolved through ToString, so the lesson expands to its type
        /// and subject.
        /// </summary>
        private string LessonsInGroupToString(object lessonsInGroup)
        {
            var l = (LessonsInGroup) lessonsInGroup;
            return String.Format("Занятие {0} в группе {1}", ToString(l.Lesson), ToString(l.Group));
        }
        /// <summary>
        /// Reads StudyPlan.StudyYear directly, so StudyPlan must be set. The year itself then goes
        /// through ToString.
        /// </summary>
        private string ClassComplectToString(object classComplect)
        {
            var c = (ClassComplect) classComplect;
            return String.Format("{0}, {1} {2}", ToString(c.ClassType), c.Text, ToString(c.StudyPlan.StudyYear));
        }
        /// <summary>
        /// College name and speciality, separated by a comma.
        /// </summary>
        private static string PartTimeStudyingToString(object partTimeStudying)
        {
            var p = (PartTimeStudying) partTimeStudying;
            return String.Format("{0}, {1}", p.CollegeName, p.Speciality);
        }
        /// <summary>
        /// Activity and graduation document, both resolved through ToString.
        /// </summary>
        private string AfterSchoolToString(object afterSchool)
        {
            var a = (AfterSchool) afterSchool;
            return String.Format("{0}, {1}", ToString(a.AfterSchoolActivity), ToString(a.GraduateDocument));
        }
        /// <summary>
        /// The StudentInClass part renders as that record's period. Subject goes through ToString,
        /// and both mark fields follow it.
        /// </summary>
        private string TestParticipantToString(object testParticipant)
        {
            var t = (TestParticipant) testParticipant;
            return String.Format("{0} - {1}, {2}, {3}", ToString(t.StudentInClass), ToString(t.Subject), t.Mark5, t.Mark100);
        }
        /// <summary>
        /// Only the vacation period is shown, through ToString.
        /// </summary>
        private string VacationToString(object vacation)
        {
            var v = (Vacation) vacation;
            return String.Format("{0}", ToString(v.VacationPeriod));
        }
        /// <summary>
        /// A fixed sentence with the child counts, the two family features and the income. The
        /// features and the income go through ToString.
        /// </summary>
        private string FamilyToString(object family)
        {
            var f = (Family) family;
            return String.Format("Количество детей - {0}, в том числе несовершеннолетних - {1}. Особенности семьи - {2} и {3}, доход - {4}.",
                f.ChildrenCount, f.LittleChildrenCount, ToString(f.FamilyFeature1), ToString(f.FamilyFeature2), ToString(f.Income));
        }
        /// <summary>
        /// Uses the group's own Text.
        /// </summary>
        private static string StudentGroupToString(object studentGroup)
        {
            var g = (StudentGroup) studentGroup;
            return g.Text;
        }
        /// <summary>
        /// Reads Person directly, so a student without a Person cannot be formatted.
        /// </summary>
        private static string StudentToString(object student)
        {
            var s = (Student) student;
            return s.Person.LongFio;
        }
        /// <summary>
        /// Reads BossFio directly, so it must be set. The organization name is followed by the
        /// boss's short name.
        /// </summary>
        private static string OrganizationInOuToString(object organizationInOu)
        {
            var o = (OrganizationInOu) organizationInOu;
            return String.Format("{0} {1}", o.OrganizationName, o.BossFio.ShortFio);
        }
        /// <summary>
        /// Language and knowledge level, both through ToString.
        /// </summary>
        private string ForeignLanguageToString(object foreignLanguage)
        {
            var f = (ForeignLanguage) foreignLanguage;
            return String.Format("{0}, {1}", ToString(f.Language), ToString(f.Knowledge));
        }
        /// <summary>
        /// The study plan expands through StudyPlanToString to year and OU, and the class type
        /// follows it.
        /// </summary>
        private string StudyPlanForClassToString(object studyPlanForClass)
        {
            var p = (StudyPlanForClass) studyPlanForClass;
            return String.Format("{0}, {1}", ToString(p.StudyPlan), ToString(p.ClassType));
        }
        /// <summary>
        /// Year and OU through ToString; a year of N prints as N/N+1.
        /// </summary>
        private string StudyPlanToString(object studyPlan)
        {
            var p = (StudyPlan) studyPlan;
            return String.Format("{0}, {1}", ToString(p.StudyYear), ToString(p.Ou));
        }
        /// <summary>
        /// Leaving reason and leaving place, both through ToString and joined by a hyphen.
        /// </summary>
        private string ReasonToPlaceTypeToString(object reasonToPlaceType)
        {
            var r = (ReasonToPlaceType) reasonToPlaceType;
            return String.Format("{0}-{1}", ToString(r.LeavingReasonType), ToString(r.LeavingPlaceType));
        }
        /// <summary>
        /// Shows only the profession, resolved through ToString.
        /// </summary>
        private string OccupationToString(object occupation)
        {
            var o = (Occupation) occupation;
            return ToString(o.Profession);
        }
        /// <summary>
        /// Shows only the description.
        /// </summary>
        private static string MarkTypeToString(object markType)
        {
            var m = (MarkType) markType;
            return m.Description;
        }
        /// <summary>
        /// A null value gives an empty string. Otherwise the value is unwrapped and sent back
        /// through ToString, which reaches the DateTime entry and prints a short date.
        /// </summary>
        private string NullableDateTimeToString(object date)
        {     //cast to nullabletype
            var d = (DateTime?)date;
            return d == null ? "" : ToString((DateTime)d);
        }
        /// <summary>
        /// Layout is subject text, participant count, passed count and average, each with a label.
        /// Reads EgeSubject.Text directly.
        /// </summary>
        private string EgeStatisticToString(object egeStatistic)
        {
            var e = (EgeStatistic)egeStatistic;
            return e==null?"":String.Format("{0}, участников:{1}, сдавших:{2}, средний бал:{3}", e.EgeSubject.Text, e.Participants, e.Passed, e.Average);
        }
        /// <summary>
        /// Short date pattern of the current culture, with no time part.
        /// </summary>
        private static string DateTimeToString(object date)
        {
            return ((DateTime)date).ToShortDateString();
        }
        /// <summary>
        /// A missing begin date prints as two dots. When IsOpen returns true, the end always prints
        /// as a dash; otherwise a missing end prints as two dots. For example, a period with a
        /// begin date that is open prints the begin date followed by a dash.
        /// </summary>
        private static string PeriodToString(object period)
        {
            var p = (Period)period;
            var bt = p.BeginDate != null ? p.BeginDate.Value.ToShortDateString() : "..";
            string et = "-";

            if (!p.IsOpen())
            {
                et = p.EndDate != null ? p.EndDate.Value.ToShortDateString() : "..";
            }
            return String.Format("c {0} по {1}", bt, et);
        }

        /// <summary>
        /// Shows only the child OU's short name, read through ChildOu, which must be set.
        /// </summary>
        private static string FilialInfoToString(object filialInfo)
        {
            var filial = (FilialInfo) filialInfo;
            return filial.ChildOu.OuShortName;
        }

        /// <summary>
        /// Fetches the order-type enum dictionary on every call and takes the Text of the entry for
        /// this order's type. The number and the date follow, with the date through ToString.
        /// </summary>
        private string OrderInfoToString(object orderInfo)
        {
            var orderInfoObj = (OrderInfo) orderInfo;
            var enumDict = DictionaryService.GetEnum<OrderType, OrderTypeEx>();
            return String.Format("{0} №{1} от {2}",
                                 enumDict[orderInfoObj.OrderType].Text,
                                 orderInfoObj.Number,
                                 ToString(orderInfoObj.OrderDate));
        }
        /// <summary>
        /// Reached from ToString through the Address map entry, which handles null before the map
        /// is consulted, so the null text here appears only on direct calls. When Region equals
        /// District, one region-style part is printed, otherwise the Region, District pair. For
        /// example, Region A and District B give index, A, B, settlement, street, house, flat.
        /// </summary>
        public string ToPersonAddressString(object address)
        {
            if (address == null)
            {
                return "адрес не заполнен";
            }
            var addressObj = (Address)address;
            return String.Format("{0}, {1}, {2} {3}, {4} {5}, д. {6}, кв. {7}", 
                addressObj.PostIndex,
                addressObj.Region==addressObj.District? String.Format("{0} край", addressObj.District) :String.Format("{0}, {1}", addressObj.Region, addressObj.District),
                addressObj.SettlementType, 
                addressObj.Settlement, 
                addressObj.StreetType, 
                addressObj.Street,
                addressObj.House, 
                addressObj.Flat);
        }

        /// <summary>
        /// Uses the same layout as the person address without the flat. It has no map entry, so
        /// ToString never selects it and only direct callers get this form.
        /// </summary>
        public string ToOrgAddressString(object address)
        {
            if (address == null)
            {
                return "адрес не заполнен";
            }
            var addressObj = (Address)address;
            return String.Format("{0}, {1}, {2} {3}, {4} {5}, д. {6}",
                addressObj.PostIndex,
                addressObj.Region == addressObj.District ? String.Format("{0} край", addressObj.District) : String.Format("{0}, {1}", addressObj.Region, addressObj.District),
                addressObj.SettlementType,
                addressObj.Settlement,
                addressObj.StreetType,
                addressObj.Street,
                addressObj.House);
        }
    }
}
