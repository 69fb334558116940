/*
 * Property bag implementing IValidationDaoContainer that gives validation rules their data access
 * objects and services through ValidationContext.DaoContainer. Every property has a public setter
 * and no constructor sets them, so they are filled by assignment, and any left unassigned stay
 * null. The rules here use StudentInClassDao, StudentToOrderDao, StudentOrderDao and WorkerDao.
 */
namespace Server.Services.Orders.Validation
{
    using Contracts.Services;

    using DB.Dao.Interfaces;
    using DB.Dao.Interfaces.Hibernate;
    using DB.SeverInfo;

    public class ValidationDaoContainer : IValidationDaoContainer
    {
        public IDictionaryService DictionaryService { get; set; }
        public IDictionaryDao DictionaryDao { get; set; }
        public ISchoolClassDao SchoolClassDao { get; set; }
   
        public IStudyPlanDao StudyPlanDao { get; set; }
        public IContextService ContextService { get; set; }
        
        public IStavkaDao StavkaDao { get; set; }
        
        public IWorkerToOrderDao WorkerToOrderDao { get; set; }
        
        public IStudentOrderDao StudentOrderDao { get; set; }
        
        public IStudentInClassDao StudentInClassDao { get; set; }
        
        public IOrderDao OrderDao { get; set; }
       
        public ILessonDao LessonDao { get; set; }
        
        public IStudentToOrderDao StudentToOrderDao { get; set; }
        
        public ILeaveOuOrderDao LeaveOuOrderDao { get; set; }
        
        public IStudentDao StudentDao { get; set; }
        
        public IStudentInOuDao StudentInOuDao { get; set; }
       
        public IWorkerDao WorkerDao { get; set; }
    
        public IOuDao OuDao { get; set; }
        
        public IApplicationServerDao ApplicationServerDao { get; set; }

        public IServerInfo ServerInfo { get; set; }
    }
}
