namespace CalneRel.Services.Support;

/// <summary>
/// The "Podešavanja → Puštanje u rad" form's input, persisted well enough that a support bundle
/// built FROM the WORKING ATK rather than the cashier's one is truthful.
/// It only ever holds note-5 vocabulary, so declining is always possible and never
/// loses fiscal data.
/// </summary>
public interface IOperatorContextStore
{
    /// <summary>
    /// All four fields are free text from the form, each replacing any earlier value.
    /// </summary>
    void Save(string category, string doing, string expected, string happened);

    /// <summary>
    /// Returns the saved context, or an empty one after Clear.
    /// </summary>
    CalneRel.Core.Support.SupportOperatorContext Read();

    /// <summary>
    /// Declining support simply clears this; no fiscal data is held here.
    /// </summary>
    void Clear();
}
