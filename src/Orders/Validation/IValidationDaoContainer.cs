/*
 * Groups DAO interfaces with the dictionary service, context service and server info into one
 * object. Every member has both a getter and a setter, so nothing here fills them. Whoever creates
 * an implementation decides which ones are assigned before any code reads them.
 */
using DB.Dao.Interfaces;
using DB.SeverInfo;
using Contracts.Services;

namespace Server.Services.Orders.Validation
{
	public interface IValidationDaoContainer
	{
		IOuDao OuDao { set; get; }
		IStudentDao StudentDao { get; set; }
		IStudentInOuDao StudentInOuDao { get; set; }
		IWorkerDao WorkerDao { get; set; }
		ILeaveOuOrderDao LeaveOuOrderDao { get; set; }
		IStudentToOrderDao StudentToOrderDao { get; set; }
		IStudentOrderDao StudentOrderDao { get; set; }
		IStudentInClassDao StudentInClassDao { get; set; }
		IOrderDao OrderDao { get; set; }
		ILessonDao LessonDao { get; set; }
		IStavkaDao StavkaDao { get; set; }
		IWorkerToOrderDao WorkerToOrderDao { get; set; }
		IDictionaryDao DictionaryDao { get; set; }
		IDictionaryService DictionaryService { get; set; }
		ISchoolClassDao SchoolClassDao { get; set; }
		IStudyPlanDao StudyPlanDao { get; set; }
		IContextService ContextService { get; set; }
		IApplicationServerDao ApplicationServerDao { get; set; }
		IServerInfo ServerInfo { get; set; }
	}
}
