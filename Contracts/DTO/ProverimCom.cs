using System;
using System.Collections.Generic;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;

namespace Contracts.DTO.ProverimCom
{
    /// <summary>Обучающийся из файла Проверим: Id (-1 - не задан), параллель, буква класса, ФИО.</summary>
    [Serializable]
    public class Student
    {
        public Student()
        {
            Id = -1;
        }

        public long Id { get; set; }
        public ClassType ClassType { get; set; }
        public string SchoolClassLetter { get; set; }
        public Fio Fio { get; set; }
    }

    /// <summary>Обучающийся базы, подходящий для загрузки.</summary>
    [Serializable]
    public class StudentVariant : Student
    {
    }

    /// <summary>Занятие: Id (-1 - не задан), дисциплина и группа.</summary>
    [Serializable]
    public class LessonVariant
    {
        public LessonVariant()
        {
            Id = -1;
        }

        public long Id { get; set; }
        public string Subject { get; set; }
        public string Group { get; set; }
    }

    /// <summary>Стандартный вид оценки и его названия.</summary>
    [Serializable]
    public class MarkType
    {
        public StandardMarkType Key { get; set; }
        public string Text { get; set; }
        public string ShortText { get; set; }
    }

    /// <summary>Оценка и пропуски обучающегося по занятию из файла Проверим.</summary>
    [Serializable]
    public class LessonMark
    {
        public MarkValue Mark { get; set; }
        public MarkType MarkType { get; set; }
        public int AbsenceSickness { get; set; }
        public int AbsenceWithoutReason { get; set; }
        public int AbsenceWithReason { get; set; }
    }

    /// <summary>Занятие из файла: найденное (Solution) или причина (Conflict) и варианты; Ignore - не загружать.</summary>
    [Serializable]
    public class ConflictingLesson
    {
        public ConflictingLesson()
        {
            Marks = new List<LessonMark>();
        }

        public LessonVariant Lesson { get; set; }
        public LessonVariant Solution { get; set; }
        public string Conflict { get; set; }
        public IList<LessonVariant> Variants { get; set; }
        public bool Ignore { get; set; }
        public IList<LessonMark> Marks { get; set; }
    }

    /// <summary>Обучающийся из файла: найденный (Solution) или причина (Conflict) и варианты, его занятия.</summary>
    [Serializable]
    public class ConflictingStudent
    {
        public ConflictingStudent()
        {
            Lessons = new List<ConflictingLesson>();
        }

        public Student Student { get; set; }
        public Student Solution { get; set; }
        public string Conflict { get; set; }
        public IList<StudentVariant> Variants { get; set; }
        public IList<ConflictingLesson> Lessons { get; set; }
    }

    /// <summary>Загружаемая оценка, отличная от уже выставленной (Id - её StudentMark); Checked - заменить.</summary>
    [Serializable]
    public class ConflictingStudentMark
    {
        public long Id { get; set; }
        public ConflictingStudent Student { get; set; }
        public LessonMark MarkValue { get; set; }
        public string Subject { get; set; }
        public MarkValue OldMarkValue { get; set; }
        public string Teacher { get; set; }
        public bool Checked { get; set; }
    }
}

namespace Contracts.DTO.Dictionaries
{
    public enum Sex { Мужской = 1, Женский = 2 }

    /// <summary>Вид контакта; Cell - другое имя мобильного.</summary>
    public enum ContactType { Home = 1, Mobile = 2, Cell = Mobile, Work = 3, Email = 4 }

    public enum ParentType { Father = 1, Mother = 2, Representtive = 3 }

    public enum EducationType { Среднее = 1, СреднееПрофессиональное = 2, НеполноеВысшее = 3, Высшее = 4 }

    [Serializable] public class SexEx : DtoEnumItem<Sex> { }
    [Serializable] public class ContactTypeEx : DtoEnumItem<ContactType> { }
    [Serializable] public class EducationTypeEx : DtoEnumItem<EducationType> { }
}
