/*
 * Builds a Z report for a given date.
 */
using CalneRel.Models.Database;

namespace CalneRel.Services;
public interface IZReportService
{
    Task<ZReport> BuildAsync(DateTime forDate);
}
