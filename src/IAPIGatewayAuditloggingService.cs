/*
 * Contract for writing token-related audit entries and paging through the recorded history of one
 * object.
 */
using Log.Model;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Log;

public interface IAPIGatewayAuditloggingService
{
    Task<bool> TokenLog(int? clientId, string userId, string actionResult, string responseBody, string requestBody = null);
    IList<ObjectHistoryModel> ObjectHistory(ObjectHistorySearchModel model, int clientId, string userId, Core.Enum.Table.PartTypeEnum partTypeEnum, string[] actionList = null);
}
