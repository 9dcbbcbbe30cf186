using CalneRel.Core.Fiscal.Document;
using CalneRel.Models.Database;

namespace CalneRel.Services.Printing;

/// <summary>
/// The platform-side producer of a <see cref="CouponDocumentLoad"/>: reads the canonical
/// authority VERBATIM, maps it to facts, opens the adapter read transaction and captures the
/// persisted identity. Rendering and transport live in the adapters, after the read closes.
/// </summary>
public interface ICouponDocumentLoader
{
    /// <summary>
    /// Must finish before rendering or transport starts, because the read transaction closes first.
    /// </summary>
    Task<CouponDocumentLoad> LoadAsync(Transaction transaction, bool isReprintCopy);
}
