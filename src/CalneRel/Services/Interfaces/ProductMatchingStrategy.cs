/*
 * Six product-matching strategies by code, name, both, or fuzzily, numbered zero through five.
 */
namespace CalneRel.Services.Interfaces;

public enum ProductMatchingStrategy
{
    ByCodeOnly = 0,
    ByNameOnly = 1,
    ByCodeThenName = 2,
    ByNameThenCode = 3,
    ByCodeAndName = 4,
    Fuzzy = 5
}
