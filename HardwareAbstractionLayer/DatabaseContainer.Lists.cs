using Microsoft.EntityFrameworkCore;
using PortalWebServer.Api.Data.Entities;

namespace CalsaLin
{
    /// <summary>
    /// The rows the project dialogs offer to choose from (operator, test, run type, run result).
    /// </summary>
    public partial class DatabaseContainer
    {
        public static List<Employee> GetEmployeeList() => Query(ctx => ctx.Employee.AsNoTracking().OrderBy(e => e.FirstName).ThenBy(e => e.LastName).ToList());

        public static List<Test> GetTestList() => Query(ctx => ctx.Test.AsNoTracking().OrderByDescending(t => t.TestId).ToList());

        public static List<RunType> GetRunTypeList() => Query(ctx => ctx.RunType.AsNoTracking().OrderBy(t => t.RunTypeId).ToList());

        public static List<RunResultType> GetRunResultTypeList() => Query(ctx => ctx.RunResultType.AsNoTracking().OrderBy(t => t.RunResultTypeId).ToList());
    }
}
