namespace DB.Objects
{
    /// <summary>Участник испытания по дисциплине: запись ученика в классе и его оценки (пятибалльная и по стобалльной шкале).</summary>
    public class TestParticipant : StuderObject
    {
        public virtual Test Test { get; set; }
        public virtual StudentInClass StudentInClass { get; set; }
        public virtual EgeSubject Subject { get; set; }
        public virtual int? Mark5 { get; set; }
        public virtual int? Mark100 { get; set; }
    }
}
