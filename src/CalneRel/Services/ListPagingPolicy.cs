/*
 * Reports whether a list's loaded count has reached the load cap.
 */
namespace CalneRel.Services;

public static class ListPagingPolicy
{
    public const int MaxLoadedItems = 1000;

    public static bool IsLoadCapReached(int loadedCount, int maxItems = MaxLoadedItems)
        => loadedCount >= maxItems;
}
