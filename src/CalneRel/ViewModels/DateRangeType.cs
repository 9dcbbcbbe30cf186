/*
 * Four date-range presets, from today up to this year, numbered zero through three.
 */
namespace CalneRel.ViewModels;

public enum DateRangeType
{
    Today = 0,
    ThisWeek = 1,
    ThisMonth = 2,
    ThisYear = 3
}
