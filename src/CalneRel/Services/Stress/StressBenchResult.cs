/*
 * Immutable record holding one stress benchmark run's results: product count, full-text search
 * availability, median and maximum load and search timings, ordering checks, and query-plan text.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace CalneRel.Services.Stress;

public sealed record StressBenchResult(
	int ProductCount,
	bool FtsAvailable,
	double InitialLoadMsMedian,
	double LoadMoreMsMedian,
	double LoadMoreMsMax,
	int LoadMorePagesSampled,
	double SearchTokenMsMedian,
	double SearchPrefixMsMedian,
	double SearchBroadMsMedian,
	int SearchBroadMatchCount,
	bool OrderIsDeterministic,
	bool UsesOffset,
	string PlanInitial,
	string PlanCursor,
	string PlanSearch,
	string PlanSearchBroad);
