/*
 * Extends IContextService with the current application server, its Ou and MuoPassport, plus
 * StudyYear.
 */
using Contracts.Services;
using DB.Objects;

namespace Server.Services.Interfaces {
    public interface IServerContextService : IContextService {
        ApplicationServer GetCurrentAppServer();
        Ou GetOu(ApplicationServer schoolAppServer);
		MuoPassport GetMuo(ApplicationServer appServer);
		StudyYear StudyYear { get; }
    }
}
