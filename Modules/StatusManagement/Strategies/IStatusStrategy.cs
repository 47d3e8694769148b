/*
 * Groups status rules behind one interface. Entities arrive as untyped objects, and allowed
 * statuses can be asked for per entity or per eClass string.
 */
using static Oblatec.Core.DataAccess.Model.Datamodel;
using System.Collections.Generic;

namespace Oblatec.Modules.StatusManagement.Strategies
{
    public interface IStatusStrategy
    {
        bool CanChangeStatus(object entity);
        bool CanChangeStatusTo(object entity, string newStatus);
        List<string> GetAllowedStatusesForEntity(object entity);
        List<string> GetAllowedStatusesForEClass(string eClass);
    }
}
